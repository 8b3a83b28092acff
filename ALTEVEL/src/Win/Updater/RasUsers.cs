/*
 * Lists local user names paired with their profile directories, using two WMI queries. Enabled
 * accounts in the machine's own domain take their path from the registry ProfileList entry for
 * their SID. Each non-special profile then adds its roaming path when roaming is configured, or
 * otherwise its ProfileList path. Pairs go into a set, so a SID with the same path from both
 * passes appears once, while one with differing paths appears twice. Each SID is finally
 * translated to an account name, keeping only the text after the last backslash; SIDs that fail to
 * translate are logged and skipped.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace ALTEVEL.Win.Updater;

/// <summary>
/// PowerShell の Get-LocalUser が使えない環境で、WMI で一覧を得る。
/// </summary>
[SupportedOSPlatform("windows")]

internal static class RasUsers
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();

    public static IEnumerable<(string userId, string path)> GetUsers()
    {
        _logger.Info("started.");
        var sids = new HashSet<(SecurityIdentifier sid, string path)>();
        using var accountSearcher = new ManagementObjectSearcher("select * from Win32_UserAccount where domain='" + Environment.MachineName + "'");
        using var accounts = accountSearcher.Get();
        foreach(var user in accounts)
        {
            if (Convert.ToBoolean(user["disabled"])) { continue; }
            var sid = new SecurityIdentifier(user["sid"].ToString());

            string keyName = "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid.Value;
            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyName))
            {
                // An account with no ProfileList key is logged and left out of the results.
                if (key == null)
                {
                    _logger.Info("key is null : " + keyName);
                    continue;
                }

                if (key.GetValue("ProfileImagePath") is string path)
                {
                    sids.Add((sid, path));
                }
            }
        }

        using var profileSearcher = new ManagementObjectSearcher("select * from Win32_UserProfile");
        using var profiles = profileSearcher.Get();
        foreach (var userProfile in profiles)
        {
            // Only a value that is a boolean true marks a profile as special; a missing or
            // non-boolean value lets the profile through.
            if (userProfile.GetPropertyValue("Special") is bool special && special) { continue; }
            var sid = new SecurityIdentifier(userProfile["sid"].ToString());
            string? path;
            if (Convert.ToBoolean(userProfile["RoamingConfigured"]))
            {
                path = userProfile["RoamingPath"] as string;
            }
            else
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid.Value);
                path = key?.GetValue("ProfileImagePath") as string;
            }
                

            if (path != null)
            {
                sids.Add((sid, path));
            }            
        }

        var ret = new List<(string userId, string path)>();

        foreach(var (sid, path) in sids)
        {
            NTAccount ntAccount;
            try
            {
                 ntAccount = (NTAccount)sid.Translate(typeof(NTAccount));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex);
                continue;
            }
            // For example, MACHINE\alice becomes alice.
            var username = ntAccount.Value.Split(@"\").Last();
            ret.Add((username, path));
        }

        return ret;
    }

}
