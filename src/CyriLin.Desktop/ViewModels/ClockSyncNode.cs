using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Entities;
using CyriLin.Core.Localization;
using CyriLin.Data;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una fila de la lista de sincronizadores: uno por proceso o registro que ajusta la hora.</summary>
public sealed partial class ClockSyncNode : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    private ClockSyncState _state;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StateText))]
    private int _count;

    [ObservableProperty]
    private string? _error;

    /// <summary>El estado como se lee en el overlay; el detalle de un error va en el registro por reloj.</summary>
    public string StateText => State switch
    {
        ClockSyncState.Connecting => L.T("Conectando"),
        ClockSyncState.Downloading => L.F("Descargando: {0} marcas", Count),
        ClockSyncState.Done => L.F("Terminado: {0} marcas nuevas", Count),
        ClockSyncState.Error => L.T("Con error"),
        _ => L.T("En espera"),
    };

    public ClockSyncNode(string name)
    {
        Name = name;
        // Since starts at creation time, while State still holds its default value.
        Since = DateTime.UtcNow;
    }

    public string Name { get; }

    /// <summary>Hora (UTC) de la última transición de estado (para "desde cuándo").</summary>
    public DateTime Since { get; private set; }

    /// <summary>
    /// The generated setter calls this only when the value actually changes. Reassigning the same
    /// state, or changing Count or Error, keeps Since.
    /// </summary>
    partial void OnStateChanged(ClockSyncState value) => Since = DateTime.UtcNow;
}

/// <summary>Estado de un reloj en la corrida; el primero ("En espera") es el de partida.</summary>
public enum ClockSyncState { Waiting, Connecting, Downloading, Done, Error }
