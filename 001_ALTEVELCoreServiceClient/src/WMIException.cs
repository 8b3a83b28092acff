namespace ALTEVEL.Core.Service.Client
{
    /// <summary>
    /// WMI の呼び出しの失敗。RawMessage は WMI クラス名を付けない元のメッセージ。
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
}
