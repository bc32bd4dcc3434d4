using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Localization;
using CyriLin.Enrollment.Photos;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Rostro desde foto: el usuario carga una fotografía de frente (JPG o PNG)
/// y la app la prepara como JPEG para enviarla al reloj.
/// </summary>
public partial class FacePhotoViewModel : ObservableObject
{
    string _name;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPhoto))]
    FacePhotoResult? _result;
    [ObservableProperty]
    Bitmap? _preview;
    [ObservableProperty]
    string _info;
    [ObservableProperty]
    bool _isError;

    public FacePhotoViewModel(string userId, string name)
    {
        _name = name;
        UserId = userId;
        Warnings = new System.Collections.ObjectModel.ObservableCollection<string>();
        _info = L.T("Cargue una foto JPG o PNG de frente, con fondo claro.");
    }

    public string UserId { get; }
    public string Title => L.F("Rostro desde foto — {0} {1}", UserId, _name);
    public System.Collections.ObjectModel.ObservableCollection<string> Warnings { get; }
    public bool HasPhoto => Result != null;

    /// <summary>
    /// Prepara la foto recibida para el reloj y muestra la vista previa con
    /// sus datos y advertencias; si no se puede preparar, muestra el error.
    /// </summary>
    public void Load(byte[] bytes, string fileName)
    {
        // Cleared before the try so warnings from an earlier photo never stay on screen after a
        // failed load.
        Warnings.Clear();
        try
        {
            // Any failure while preparing lands in the catch below, which clears the result and
            // preview.
            var result = FacePhoto.Prepare(bytes);
            Result  = result;
            // The preview decodes the prepared JPEG rather than the file's original bytes, so it
            // shows exactly what would go to the clock.
            Preview = new Bitmap(new MemoryStream(result.Jpeg));
            Info    = L.F(
                "{0}: lista para el reloj — {1}×{2}, {3} KB, calidad {4}.",
                Path.GetFileName(fileName), result.Width, result.Height, result.KiloBytes, result.Quality);
            IsError = false;
            foreach (var w in result.Warnings) Warnings.Add(w);
        }
        catch (Exception ex)
        {
            // Setting Result to null also raises HasPhoto through NotifyPropertyChangedFor.
            Result  = null;
            Preview = null;
            // The innermost exception's message is shown, not a wrapper's.
            Info    = ex.GetBaseException().Message;
            IsError = true;
        }
    }
}
