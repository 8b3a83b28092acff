namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// A failed WMI call. RawMessage is the original message, without the WMI class name.
/// </summary>
public class WMIException : Exception
{
    public string RawMessage { get; }
    public string? Win32Class { get; }

    public WMIException(string win32ClassName, string message) : base($"{win32ClassName}: {message}")
    {
        Win32Class = win32ClassName;
        RawMessage = message;
    }
}
