/*
 * Immutable record holding one device run's outcome; Result and Failed are both derived from Ok.
 */
using Avalonia.Media.Imaging;
using System;
using System.Runtime.CompilerServices;
using CyriLin.Core.Localization;

namespace CyriLin.Desktop.ViewModels {
    public sealed record DeviceRunRow(string Name, bool Ok, int NewPunches, int PunchesRead, int Attempts, string Message, string At, string Memory) {
        /// <summary>
        /// Captured once at construction, whereas Result re-evaluates L.T on every read.
        /// </summary>
        public string Lang { get; init; } = L.Language;
        public string Result => Ok ? L.T("Correcta") : L.T("Con error");
        public bool Failed => !Ok;
    }
}
