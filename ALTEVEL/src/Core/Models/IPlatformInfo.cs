namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The platform the client runs on, and its embedded browser.
    /// </summary>
    public interface IPlatformInfo
    {
        string ClientVersion { get; }
        string PlatformName { get; }
        string OsName { get; }
        string OsVersion { get; }

        /// <summary>
        /// Opens startUrl and returns the URL reached that starts with endUrl, or null.
        /// </summary>
        Task<string?> OpenUrlByEmbeddedBrowserAsync(string startUrl, string endUrl);

        /// <summary>
        /// The reason the embedded browser can't be used, or null.
        /// </summary>
        string? GetBrowserWarning();

        string DumpLog()
        {
            return $"ClientVersion:{ClientVersion} Platform:{PlatformName} OS:{OsName} OSVersion:{OsVersion}";
        }
    }
}
