using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CyriLin.Core.Entities;
using CyriLin.Data;

namespace CyriLin.Desktop.ViewModels;

/// <summary>Una fila de la lista de sincronizadores: uno por proceso o registro que ajusta la hora.</summary>
public sealed partial class ClockSyncNode : ObservableObject
{
    [ObservableProperty]
    private ClockSyncState _state;

    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private string? _error;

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
