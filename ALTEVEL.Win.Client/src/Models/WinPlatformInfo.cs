/*
 * Supplies Windows-specific platform details: client version, platform name, a readable OS name
 * and the OS version. These are all computed once in the constructor and written to the log. The
 * class also opens URLs in an embedded WebView2 browser, and it returns a warning text when the
 * WebView2 runtime cannot be found.
 */
#nullable disable
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Properties;
using ALTEVEL.Win.Client.Views;
using NLog;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ALTEVEL.Win.Client.Models;

public partial class WinPlatformInfo : IPlatformInfo
{
    public WinPlatformInfo(IDataPath dataPath)
    {
        this._logger = LogManager.GetCurrentClassLogger();
        this.dataPath = dataPath;

        // Falls back to "unknown" when the assembly has no version.
        this.ClientVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
        this.PlatformName = "Windows";
        this.OsName = GetOsName();
        this.OsVersion = Environment.OSVersion.Version.ToString();

        _logger.Info(((IPlatformInfo)this).DumpLog());
    }

    /// <summary>
    /// Creates a new browser for each call, using the temp path and client version. Any failure is
    /// logged and turned into a null result, so callers must handle null.
    /// </summary>
    public async Task<string> OpenUrlByEmbeddedBrowserAsync(string startUrl, string endUrl)
    {
        try
        {
            // Browser実装部分
            return await new WebView2Browser(this.dataPath.TempPath, this.ClientVersion).InvokeAsync(startUrl, endUrl);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "URLを開けませんでした。" + startUrl);
        }

        return null;
    }

    /// <summary>
    /// A null result means there is no warning to show.
    /// </summary>
    public string GetBrowserWarning()
    {
        // WebView2判定
        if (!this.IsWebView2Available())
        {
            return Resources.label_login_warn_msg;
        }

        return null;
    }

    /// <summary>
    /// Any exception while reading the runtime version counts as the runtime being absent.
    /// </summary>
    private bool IsWebView2Available()
    {
        try
        {
            // 取得できない場合にはランタイムは未インストール扱い
            string version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            _logger.Info($"WebView2 Version: {version}");

            return true;
        }
        catch (Exception)
        {
            _logger.Info("WebView2 is not installed");

            return false;
        }
    }

    private static string GetOsName()
    {
        string name = string.Empty;

        OperatingSystem os = Environment.OSVersion;
        Version vs = os.Version;

        if (os.Platform == PlatformID.Win32NT)
        {
            // For example, 10.0.22631 gives "11" and 10.0.19045 gives "10". Every 6.x minor above
            // 2 becomes "8.1", and an unlisted major version gives an empty name.
            name =
                vs.Major switch
                {
                    3 => "NT 3.51",
                    4 => "NT 4.0",
                    5 => vs.Minor == 0 ? "2000" : "XP",
                    6 =>
                        vs.Minor switch
                        {
                            0 => "Vista",
                            1 => "7",
                            2 => "8",
                            _ => "8.1",
                        },
                    10 => vs.Build < 22000 ? "10" : "11",
                    _ => string.Empty,
                };
        }

        // An empty name is returned as is; otherwise the name is prefixed, and a non-empty service
        // pack is appended, as in "Windows 7 Service Pack 1".
        if (name != string.Empty)
        {
            name = $"Windows {name}";
            if (os.ServicePack != string.Empty)
            {
                name += " " + os.ServicePack;
            }
        }

        return name;
    }
}
