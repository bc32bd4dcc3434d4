namespace CyriLin.Enrollment.Import;

/// <summary>Qué se hace con una fila del archivo: alta, actualización (el ID ya existe) o error.</summary>
public enum ImportAction { New, Update, Error }
