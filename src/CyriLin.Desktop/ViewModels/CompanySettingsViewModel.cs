/*
 * Loads and saves the company settings row (name, subtitle, logo) through short-lived database
 * contexts. The raw logo bytes live in _logo next to a decoded Bitmap preview, and both are
 * changed together in SetLogo. LoadAsync fills the properties from the first row. LoadLogo checks
 * size and leading bytes before calling SetLogo. SaveAsync validates the name, inserts a row with
 * Id 1 if none exists, then audits and reports status.
 */
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;
using CyriLin.Data.Security;

namespace CyriLin.Desktop.ViewModels;

/// <summary>
/// Datos de la empresa (fila única 1): nombre, subtítulo y logo (PNG/JPEG, ≤512 KB).
/// Se usan en el encabezado de los reportes.
/// </summary>
public partial class CompanySettingsViewModel : ObservableObject
{
    private readonly IDbContextFactory<CyriLinDbContext> _db;
    private readonly StatusViewModel _status;

    /// <summary>
    /// 524,288 bytes; the error message divides by 1024 to show 512 KB.
    /// </summary>
    public const int MaxLogoBytes = 512 * 1024;

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _subtitle;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLogo))]
    private Bitmap? _logoPreview;

    /// <summary>
    /// These bytes, not the preview, are what SaveAsync writes to the row.
    /// </summary>
    private byte[]? _logo;

    public CompanySettingsViewModel(IDbContextFactory<CyriLinDbContext> db, StatusViewModel status)
    {
        _db = db;
        _status = status;
        _name = "";
        _subtitle = "";
    }

    public bool HasLogo => LogoPreview is not null;

    public async Task LoadAsync()
    {
        await using var ctx = await _db.CreateDbContextAsync();
        // No tracking is needed for a read. With no row, the fields become empty and the logo is
        // cleared.
        CompanySettings? c = await ctx.CompanySettings.AsNoTracking().FirstOrDefaultAsync();
        Name = c?.Name ?? "";
        Subtitle = c?.Subtitle ?? "";
        SetLogo(c?.Logo);
    }

    private void SetLogo(byte[]? bytes)
    {
        _logo = bytes;
        // Bytes that fail to decode also clear _logo, so an unreadable image is never saved.
        try
        {
            LogoPreview = bytes is { Length: > 0 }
                ? new Bitmap(new MemoryStream(bytes))
                : null;
        }
        catch
        {
            LogoPreview = null;
            _logo = null;
        }
    }

    /// <summary>Valida un logo (tamaño, PNG/JPEG) y lo carga como vista previa.</summary>
    public void LoadLogo(byte[] bytes)
    {
        if (bytes.Length > MaxLogoBytes)
        {
            _status.Error(L.F("El logo supera {0} KB; use una imagen más pequeña.", MaxLogoBytes / 1024));
            return;
        }
        // Only two signature bytes are compared, with a minimum length for each format.
        bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == 0x50;   // \x89PNG
        bool jpg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;   // JPEG
        if (!png && !jpg)
        {
            _status.Error(L.T("El logo debe ser PNG o JPEG."));
            return;
        }
        SetLogo(bytes);
    }

    [RelayCommand]
    private void RemoveLogo() => SetLogo(null);

    [RelayCommand]
    private Task SaveAsync() => _status.RunAsync(async () =>
    {
        string name = Name.Trim();
        // The length check runs after trimming, e.g. "  Acme  " becomes 4 characters and is
        // accepted, while whitespace-only input becomes 0 and is rejected.
        if (name.Length is 0 or > 150)
        {
            _status.Error(L.T("Escriba el nombre de la empresa (máximo 150 caracteres)."));
            return;
        }

        await using var ctx = await _db.CreateDbContextAsync();
        // This query is tracked, so the assignments below are persisted by SaveChangesAsync.
        var c = await ctx.CompanySettings.FirstOrDefaultAsync();
        if (c is null)
        {
            c = new CompanySettings { Id = 1 };
            ctx.CompanySettings.Add(c);
        }
        c.Name = name;
        // A blank subtitle is stored as null rather than as an empty string.
        c.Subtitle = string.IsNullOrWhiteSpace(Subtitle) ? null : Subtitle.Trim();
        c.Logo = _logo;

        await ctx.SaveChangesAsync();
        await Audit.WriteAsync(ctx, "Company", L.F("Datos de la empresa guardados: {0}.", name));
        _status.Info(L.T("Datos de la empresa guardados. Se usan en los encabezados de los reportes."));
    });
}
