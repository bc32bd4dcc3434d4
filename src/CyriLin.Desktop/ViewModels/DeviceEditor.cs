using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Abstractions;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels;

public partial class DeviceEditor : ObservableObject
{
    [ObservableProperty] private int _id;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NameError), nameof(HasNameError))]
    private string _name = "";
    [ObservableProperty] private IBiometricDriver? _driver;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HostError), nameof(HasHostError))]
    private string _host = "";
    private bool _touched;
    [ObservableProperty] private decimal? _port = 4370;
    [ObservableProperty] private decimal? _commKey = 0;
    [ObservableProperty] private string? _location;
    [ObservableProperty] private bool _isActive = true;

    /// <summary>Error to show under the name field, or <c>null</c> while it looks right.</summary>
    public string? NameError => _touched && Name.Trim().Length == 0 ? L.T("Escriba el nombre del reloj.") : null;

    /// <summary>True once <see cref="Name"/> holds something unusable.</summary>
    public bool HasNameError => NameError != null;

    /// <summary>
    /// Error to show under the address field, or <c>null</c> while it looks right. Hostnames are
    /// checked too: a typo in a computer's name would otherwise surface later as a connection
    /// timeout, far from the place it was made.
    /// </summary>
    public string? HostError
        => Host.Trim().Length > 0 && Uri.CheckHostName(Host.Trim()) == UriHostNameType.Unknown
            ? L.T("Dirección no válida: use una IP como 192.168.1.201 o un nombre de equipo.")
            : null;

    /// <summary>True once <see cref="Host"/> holds something unusable as a network address.</summary>
    public bool HasHostError => HostError != null;

    /// <summary>
    /// Any assignment counts, loading a saved name too; the flag never resets.
    /// </summary>
    partial void OnNameChanged(string value) => _touched = true;

    /// <summary>Picking a driver fills its default port in, unless the user typed one already.</summary>
    partial void OnDriverChanged(IBiometricDriver? oldValue, IBiometricDriver? newValue)
    {
        // Clearing the selection restores the previous driver; that nested change has no old
        // driver, so Port stays unless empty.
        if (newValue == null) { Driver = oldValue; return; }
        // A port still equal to the old driver's default counts as not chosen. On the first pick
        // there is no old default, so the starting 4370 stays unless emptied.
        if (Port is null || Port == oldValue?.DefaultPort)
            Port = newValue.DefaultPort;
    }
}
