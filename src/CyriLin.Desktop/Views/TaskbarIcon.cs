using Avalonia.Controls;
using Avalonia.Threading;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Pone el ícono de la app en la BARRA DE TAREAS.
///
/// En Windows la barra de tareas toma el ícono de los recursos del .exe.
/// Si el proceso lo aloja otro host, el SO puede mostrar un ícono genérico.
/// Este helper carga el ícono del propio .exe y lo asigna a la ventana
/// con WM_SETICON.
///
/// APLICAR ESTO en cada ventana que el SO vaya a mostrar como tarea propia.
/// Las ventanas secundarias y los diálogos (owned) NO lo necesitan: no se
/// muestran en la barra, y ahí serían un botón extra indeseado.
/// </summary>
internal static class TaskbarIcon
{
    // Las constantes pinvoke Windows pertenecen a este helper, no a la ventana.
    private const uint WM_SETICON = 0x0080;
    private const int ICON_SMALL = 0;
    private const int ICON_BIG = 1;

    /// <summary>
    /// Unicode makes the path marshal as a wide string, so install folders with non-ASCII names
    /// still resolve.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern uint ExtractIconEx(string file, int index, out nint large, out nint small, uint count);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint hWnd, uint msg, nint wParam, nint lParam);

    public static void Apply(Window window)
    {
        // WM_SETICON solo existe en Windows.
        if (!OperatingSystem.IsWindows()) return;

        try
        {
            // If no native window handle is available yet, there is nothing to send WM_SETICON to,
            // so the icon is left as is.
            var handle = window.TryGetPlatformHandle();
            var hwnd = handle?.Handle ?? nint.Zero;
            if (hwnd == nint.Zero) return;

            // Ícono del propio .exe
            string exe = Path.Combine(AppContext.BaseDirectory, "CyriLin.exe");
            // Falls back to the running process's own executable when CyriLin.exe is not next to
            // the app, as when another host runs it.
            if (!File.Exists(exe)) exe = Environment.ProcessPath ?? exe;

            // Asks for one icon at index 0; a return of 0 means none was extracted, so nothing is
            // sent.
            if (ExtractIconEx(exe, 0, out nint hIconBig, out nint hIconSmall, 1) == 0) return;

            // ICON_BIG = grande (barra de tareas / alt-tab)
            // ICON_SMALL = chico (cabecera de la ventana)
            if (hIconBig != nint.Zero) SendMessage(hwnd, WM_SETICON, ICON_BIG, hIconBig);
            if (hIconSmall != nint.Zero) SendMessage(hwnd, WM_SETICON, ICON_SMALL, hIconSmall);
        }
        catch
        {
            // Si algo falla, la app sigue con el ícono por defecto.
        }
    }
}
