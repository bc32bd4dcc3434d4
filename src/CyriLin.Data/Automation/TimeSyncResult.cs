/*
 * Outcome of setting one clock's time, one per active device.
 */
using CyriLin.Core.Entities;

namespace CyriLin.Data.Automation;

/// <summary>
/// When Ok is false, Message holds the innermost exception's message.
/// </summary>
public sealed record TimeSyncResult(int DeviceId, string Name, bool Ok, string Message);
