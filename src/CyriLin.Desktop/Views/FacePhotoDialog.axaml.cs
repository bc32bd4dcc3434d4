/*
 * Lets the user choose a face photo from an image file or a camera capture and passes its bytes
 * and a source label to the FacePhotoViewModel in DataContext. Save closes the dialog with true
 * and cancel with false.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using CyriLin.Core.Localization;
using CyriLin.Desktop.Localization;
using CyriLin.Desktop.ViewModels;

namespace CyriLin.Desktop.Views;

public partial class FacePhotoDialog : Window
{
    public FacePhotoDialog()
    {
        InitializeComponent();
    }

    private async void OnLoad(object? sender, RoutedEventArgs e)
    {
        // Without this view model the photo has nowhere to go, so the handler returns quietly.
        if (DataContext is not FacePhotoViewModel vm)
        {
            return;
        }

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Elegir foto del rostro"),
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType(L.T("Imágenes"))
                {
                    Patterns = new[] { "*.jpg", "*.jpeg", "*.png" },
                },
            },
            SuggestedStartLocation = await StorageProvider
                .TryGetWellKnownFolderAsync(WellKnownFolder.Pictures),
        });

        // An empty result means the picker was dismissed.
        if (files.Count == 0)
        {
            return;
        }

        await using var stream = await files[0].OpenReadAsync();
        // The file is copied fully into memory because Load takes a byte array.
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        vm.Load(ms.ToArray(), files[0].Name);
    }

    private async void OnCamera(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not FacePhotoViewModel vm)
        {
            return;
        }

        var cam = new CameraCaptureWindow();
        var ok = await cam.ShowDialog<bool?>(this);
        // ShowDialog yields null when the camera window closes without a result, so only an
        // explicit true with a photo is loaded.
        if (ok == true && cam.Photo != null)
        {
            vm.Load(cam.Photo, L.T("cámara"));
        }
    }

    private void OnSave(object? sender, RoutedEventArgs e) => Close(true);

    private void OnCancel(object? sender, RoutedEventArgs e) => Close(false);
}
