namespace CyriLin.Core.Abstractions;

/// <summary>Error reported by a device or by the conversation with it.</summary>
public class BiometricDeviceException : Exception
{
    public BiometricDeviceException(string message) : base(message) { }

    public BiometricDeviceException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The device accepted the connection but did not finish in time; it is not retried.</summary>
public sealed class DeviceHungException(string message) : BiometricDeviceException(message);
