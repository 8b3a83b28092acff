/*
 * Loads the client's options from a JSON file in the user data folder into reactive properties,
 * and writes them back only when SaveOptionSetting is called. A missing or unreadable file gives
 * the defaults of UserOptionSetting, so building this never fails on a bad file. Property changes
 * stay in memory until the next save, which copies every current value into a fresh
 * UserOptionSetting. The password is kept only as a hex SHA-256 hash, from which UsePassword is
 * derived. Turning the sign-in start on or off writes the current user's Run registry key at once,
 * separately from the JSON file.
 */
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Entity;
using ALTEVEL.Core.Service.Client;
using Microsoft.Win32;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The client's option settings. They are read from "usersetting.json" in the user data folder
    /// when this is built, and written there by SaveOptionSetting. The services hand out these
    /// properties as they are.
    /// </summary>
    public class UserSetting : IOptionSetting
    {
        private const string FileName = "usersetting.json";
        /// <summary>
        /// The per-user Run key; SetAutoStartWhenSignIn opens it writable and creates it if it is
        /// absent.
        /// </summary>
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// The same value name is used both to write and to delete the entry, so renaming it would
        /// leave any entry written under the earlier name in place.
        /// </summary>
        private const string RunValueName = "ALTEVEL";

        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// The full file path, fixed in the constructor; both Load and SaveOptionSetting use it.
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Writable only inside this class; only SaveOptionSetting(true) ever sets it, and nothing
        /// sets it back to false.
        /// </summary>
        private readonly ReactivePropertySlim<bool> userSettingExists;
        /// <summary>
        /// Null when no password is set, otherwise 64 uppercase hex characters as produced by Hash.
        /// </summary>
        private readonly ReactivePropertySlim<string?> passwordHash;

        public ReactivePropertySlim<VpnType> VpnType { get; }
        public ReactivePropertySlim<bool> UseProxy { get; }
        public ReactivePropertySlim<ProxyConfig> ProxySettings { get; }
        public ReactivePropertySlim<bool> UseBlockLocal { get; }
        public ReactivePropertySlim<bool> UseUserSetting { get; }
        /// <summary>
        /// True once the options have been saved as the user's own settings.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> UserSettingExists { get; }
        public ReactivePropertySlim<bool> IsAutoStart { get; }
        public ReactivePropertySlim<bool> IsAutoConnect { get; }
        public ReactivePropertySlim<bool> IsAutoConnectWhenSignIn { get; }
        public ReactivePropertySlim<bool> IsVisibleOnTaskbar { get; }
        public ReactivePropertySlim<bool> ContainsSystemInfo { get; }
        public ReactivePropertySlim<bool> ContainsSystemLogs { get; }
        /// <summary>
        /// True while a password is set.
        /// </summary>
        public ReadOnlyReactivePropertySlim<bool> UsePassword { get; }

        /// <summary>
        /// These explicit members read the current Value at each call rather than the value held at
        /// construction.
        /// </summary>
        bool IOptionSetting.ContainsSystemInfo => ContainsSystemInfo.Value;
        bool IOptionSetting.ContainsSystemLogs => ContainsSystemLogs.Value;

        public UserSetting(IDataPath dataPath)
        {
            path = Path.Combine(dataPath.UserDataDir.FullName, FileName);
            // Load never throws, so the constructor always has a UserOptionSetting to copy from.
            var file = Load(path);

            VpnType = new(file.VpnType);
            UseProxy = new(file.UseProxy);
            // The five flat proxy fields of the file are joined into one ProxyConfig here;
            // SaveOptionSetting splits them back out.
            ProxySettings = new(new ProxyConfig
            {
                Host = file.ProxyHost,
                Port = file.ProxyPort,
                User = file.ProxyUser,
                Domain = file.ProxyDomain,
                PlainPassword = file.ProxyPassword,
            });
            UseBlockLocal = new(file.UseBlockLocal);
            UseUserSetting = new(file.UseUserSetting);
            userSettingExists = new(file.UserSettingExists);
            UserSettingExists = userSettingExists.ToReadOnlyReactivePropertySlim();
            IsAutoStart = new(file.AutoStart);
            IsAutoConnect = new(file.AutoConnect);
            IsAutoConnectWhenSignIn = new(file.AutoConnectWhenSignIn);
            IsVisibleOnTaskbar = new(file.VisibleOnTaskbar);
            ContainsSystemInfo = new(file.ContainsSystemInfo);
            ContainsSystemLogs = new(file.ContainsSystemLogs);
            passwordHash = new(file.PasswordHash);
            // Because ReactivePropertySlim hands its current value to a new subscriber,
            // UsePassword starts out right. For example, SetPassword("") stores null, and
            // UsePassword becomes false.
            UsePassword = passwordHash.Select(x => !string.IsNullOrEmpty(x)).ToReadOnlyReactivePropertySlim();
        }

        private static UserOptionSetting Load(string path)
        {
            // With no file, the defaults apply: VpnType Auto, proxy port 8080, visible on taskbar,
            // and every other flag off.
            if (!File.Exists(path))
            {
                return new UserOptionSetting();
            }
            try
            {
                // Any exception from reading or parsing is caught below, and the client then
                // starts with the defaults.
                return BaseSetting.Load<UserOptionSetting>(path);
            }
            catch (Exception ex)
            {
                logger.Warn(ex, "UserSetting load error. file:{0}", path);
                return new UserOptionSetting();
            }
        }

        /// <summary>
        /// Writes the options. With isUserSetting they are also recorded as the user's own
        /// settings (UserSettingExists).
        /// </summary>
        public Task SaveOptionSetting(bool isUserSetting = false)
        {
            // Passing false leaves an earlier true in place, so this flag can only ever be turned
            // on.
            if (isUserSetting)
            {
                userSettingExists.Value = true;
            }
            // All five proxy fields are taken from this single ProxyConfig value.
            var proxy = ProxySettings.Value;
            var file = new UserOptionSetting
            {
                VpnType = VpnType.Value,
                UseProxy = UseProxy.Value,
                ProxyHost = proxy.Host,
                ProxyPort = proxy.Port,
                ProxyUser = proxy.User,
                ProxyDomain = proxy.Domain,
                ProxyPassword = proxy.PlainPassword,
                UseBlockLocal = UseBlockLocal.Value,
                UseUserSetting = UseUserSetting.Value,
                UserSettingExists = userSettingExists.Value,
                AutoStart = IsAutoStart.Value,
                AutoConnect = IsAutoConnect.Value,
                AutoConnectWhenSignIn = IsAutoConnectWhenSignIn.Value,
                VisibleOnTaskbar = IsVisibleOnTaskbar.Value,
                ContainsSystemInfo = ContainsSystemInfo.Value,
                ContainsSystemLogs = ContainsSystemLogs.Value,
                PasswordHash = passwordHash.Value,
            };
            // Creates the user data folder when it is missing. GetDirectoryName cannot return null
            // here, because path is a full file path.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            file.Save(path);
            // The write above is synchronous, so the returned task is already complete.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stores the hex SHA-256 of the password; null or empty clears it. Not saved until
        /// SaveOptionSetting.
        /// </summary>
        public void SetPassword(string? password)
        {
            // For example, "abc" becomes a 64-character hex string, while null and "" both become
            // null, which clears the password.
            passwordHash.Value = string.IsNullOrEmpty(password) ? null : Hash(password);
        }

        /// <summary>
        /// True when the password matches the stored hash. With no password set, nothing matches.
        /// </summary>
        public bool VerifyPassword(string? password)
        {
            // The check is an ordinal string comparison. It matches because Hash always yields the
            // same uppercase form, and a null stored hash never equals any computed hash.
            return password is not null && Hash(password) == passwordHash.Value;
        }

        private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

        /// <summary>
        /// Adds or removes the client in the current user's Run key, started with "connect".
        /// </summary>
        public void SetAutoStartWhenSignIn(bool enable)
        {
            // The using statement releases the registry handle even when SetValue or DeleteValue
            // throws.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, true);
            if (enable)
            {
                // The executable path is quoted so that a path containing spaces still parses as a
                // single command.
                key.SetValue(RunValueName, $"\"{Environment.ProcessPath}\" connect");
            }
            else
            {
                // Passing false means no exception is raised when the value is already absent.
                key.DeleteValue(RunValueName, false);
            }
            // This is set only after the registry write succeeds. Like every other option, it is
            // not written to the JSON file until SaveOptionSetting runs.
            IsAutoConnectWhenSignIn.Value = enable;
        }

        /// <summary>
        /// Turns auto start, auto connect and the sign-in start off.
        /// </summary>
        public void ResetAutoConnectOptions()
        {
            IsAutoStart.Value = false;
            IsAutoConnect.Value = false;
            // The registry is touched only when the sign-in start is on. None of the three changes
            // is saved to the file here.
            if (IsAutoConnectWhenSignIn.Value)
            {
                SetAutoStartWhenSignIn(false);
            }
        }

        /// <summary>
        /// The JSON shape of the file. Its property initializers are also the defaults used when
        /// the file is missing or unreadable.
        /// </summary>
        public class UserOptionSetting : BaseSetting
        {
            [JsonPropertyName("vpn_type")]
            public VpnType VpnType { get; set; } = Enums.VpnType.Auto;

            [JsonPropertyName("use_proxy")]
            public bool UseProxy { get; set; }

            [JsonPropertyName("proxy_host")]
            public string ProxyHost { get; set; } = string.Empty;

            [JsonPropertyName("proxy_port")]
            public int ProxyPort { get; set; } = 8080;

            [JsonPropertyName("proxy_user")]
            public string? ProxyUser { get; set; }

            [JsonPropertyName("proxy_domain")]
            public string? ProxyDomain { get; set; }

            [JsonPropertyName("proxy_password")]
            public string ProxyPassword { get; set; } = string.Empty;

            [JsonPropertyName("block_local")]
            public bool UseBlockLocal { get; set; }

            [JsonPropertyName("use_user_setting")]
            public bool UseUserSetting { get; set; }

            [JsonPropertyName("user_setting_exists")]
            public bool UserSettingExists { get; set; }

            [JsonPropertyName("autostart")]
            public bool AutoStart { get; set; }

            /// <summary>
            /// The JSON name differs from the property name; changing the attribute would make
            /// existing files lose this value on load.
            /// </summary>
            [JsonPropertyName("reconnect")]
            public bool AutoConnect { get; set; }

            [JsonPropertyName("auto_connect_when_signin")]
            public bool AutoConnectWhenSignIn { get; set; }

            [JsonPropertyName("visible_on_taskbar")]
            public bool VisibleOnTaskbar { get; set; } = true;

            [JsonPropertyName("contains_system_info")]
            public bool ContainsSystemInfo { get; set; }

            [JsonPropertyName("contains_system_logs")]
            public bool ContainsSystemLogs { get; set; }

            [JsonPropertyName("password_hash")]
            public string? PasswordHash { get; set; }
        }
    }
}
