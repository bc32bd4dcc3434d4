/*
 * Turns a command result code from a clock into readable Spanish text that always keeps the
 * number, so -1003 gets the busy message prefixed with -1003 and an unlisted 7 becomes "código 7".
 */
namespace CyriLin.Service.Push;

/// <summary>Descripción legible de los códigos de error que los relojes devuelven
/// en los resultados de comandos.</summary>
public static class PushCommandErrors
{
    public static string Describe(int code) => code switch
    {
        -1 => $"{code}: parámetros incorrectos",
        -2 => $"{code}: error al guardar en el reloj (memoria llena o dato inválido)",
        -3 => $"{code}: error de acceso",
        -1002 => $"{code}: el reloj no soporta este comando",
        -1003 => $"{code}: el reloj está ocupado (se puede reintentar)",
        -1004 => $"{code}: el usuario no existe en el reloj",
        _ => $"código {code}",
    };
}
