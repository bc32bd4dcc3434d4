namespace CyriLin.Data.Diagnostics;

/// <summary>Resultado de copiar una tabla entre bases: filas en origen y en
/// destino (deben coincidir).</summary>
public sealed record TableCopy(string Table, int Source, int Target)
{
    /// <summary>
    /// Only counts are compared; differing rows with equal counts still report Ok.
    /// </summary>
    public bool Ok => Source == Target;
}
