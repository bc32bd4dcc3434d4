using System;
using System.Diagnostics;
using CyriLin.Core.Localization;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace CyriLin.Desktop.Views;

/// <summary>
/// Envío por correo de los reportes exportados. Windows no permite fijar un archivo
/// por ruta en el Portapapeles (Ctrl+V en el correo queda vacío) y los clientes de
/// correo sólo soportan "Paste" de IMÁGENES, no de archivos pdf/xlsx/png: por eso no
/// se copia nada al portapapeles. Guarda el archivo, abre el Explorador seleccionado
/// y el cliente de correo con Asunto + instrucción para adjuntar (drag & drop desde
/// el Explorador).
/// </summary>
public static class MailHelper
{
    public static string SaveForMail(IDocument doc, string fileName)
    {
        string dir = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
            "Dravonix Biométrico", "Reportes");
        // Creates both folder levels, and does nothing when they already exist.
        System.IO.Directory.CreateDirectory(dir);
        string path = System.IO.Path.Combine(dir, fileName);
        doc.GeneratePdf(path);
        return path;
    }

    public static void OpenMail(string attachmentPath, string subject)
    {
        // 1) Resaltar el archivo en el Explorador para arrastrarlo al correo.
        try
        {
            // The quotes keep the path whole when folder names contain spaces. Errors are
            // swallowed so the mail draft still opens.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{attachmentPath}\"") { UseShellExecute = true });
        }
        catch { }

        // 2) Borrador nuevo en el cliente de correo predeterminado con Asunto e instrucción.
        string body = L.F("Adjunte el archivo {0} (abierto en el Explorador).",
            System.IO.Path.GetFileName(attachmentPath));
        // The empty recipient leaves the To field for the user. EscapeDataString keeps spaces, &
        // and = in the subject or body from breaking the query.
        string mailto = "mailto:?subject=" + Uri.EscapeDataString(subject)
            + "&body=" + Uri.EscapeDataString(body);
        try
        {
            // Shell execute hands the mailto URI to the default mail handler.
            Process.Start(new ProcessStartInfo(mailto) { UseShellExecute = true });
        }
        catch { }
    }
}
