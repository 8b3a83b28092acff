#nullable disable
using ALTEVEL.Core.Models;
using NLog;

namespace ALTEVEL.Win.Client.Models;

/// <summary>
/// The fields and the platform description that the constructor of WinPlatformInfo fills.
/// </summary>
public partial class WinPlatformInfo
{
    private readonly Logger _logger;

    private readonly IDataPath dataPath;

    public string ClientVersion { get; set; }

    public string PlatformName { get; set; }

    public string OsName { get; set; }

    public string OsVersion { get; set; }
}
