/*
 * Keeps the client policy fetched from the portal. The constructor loads the last saved copy from
 * policy.json in the user data folder. UpdateAsync fetches a new policy for a key and Reset
 * replaces it with an empty one. Both go through Apply, which stores the policy in memory, writes
 * the file, copies its options into the user settings and raises OnUpdate, in that order, so
 * handlers see saved state. VerifyPassword checks an owner password against the hash the policy
 * carries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ALTEVEL.Core.Models.Domain.Entity;
using ALTEVEL.Core.Models.Entity.Response;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Core.Service.Client;
using ALTEVEL.Win.Updater;
using NLog;

namespace ALTEVEL.Core.Models.Domain
{
    /// <summary>
    /// クライアントポリシーの管理。ポータルから取得したポリシーを保存し、変更を OnUpdate で通知する。
    /// </summary>
    public class ClientPolicyController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly AocUserHttpClient client;
        private readonly UserSetting setting;
        private readonly string policyPath;

        public ClientPolicy Policy { get; private set; }

        public event Action<PolicyResponse>? OnUpdate;

        public ClientPolicyController(AocUserHttpClient client, IDataPath dataPath, UserSetting setting)
        {
            this.client = client;
            this.setting = setting;
            // A fixed file name under the user data folder; Load and Apply share this path.
            policyPath = Path.Combine(dataPath.UserDataDir.FullName, "policy.json");
            Policy = Load(policyPath);
        }

        /// <summary>
        /// Fetches the policy for the key from the portal, saves it and announces it. Without a key
        /// nothing is fetched. Portal errors (a 401 among them) reach the caller.
        /// </summary>
        public async ValueTask UpdateAsync(IRasKey? key)
        {
            if (key is null)
            {
                logger.Info("No key is selected. Policy is not updated.");
                return;
            }

            // ConfigureAwait(false) lets Apply, and with it the settings changes and OnUpdate
            // handlers, run on a thread-pool thread rather than in the caller's context.
            var response = await client.GetPolicyAsync(key.RasSeq.ToString()).ConfigureAwait(false);
            // The key's RasSeq is stored with the policy as a string, alongside the local time of
            // the update.
            Apply(new ClientPolicy { RasSeq = key.RasSeq.ToString(), Updated = DateTimeOffset.Now, PolicyResponse = response });
        }

        /// <summary>
        /// True only when the policy holds an owner-password hash and the password matches it.
        /// </summary>
        public bool VerifyPassword(string? ownerPassword)
        {
            var hash = Policy.PolicyResponse.OwnerPasswordHash;
            if (ownerPassword is null || string.IsNullOrEmpty(hash))
            {
                return false;
            }

            // ToHexString gives uppercase hex and the comparison ignores case, so a lowercase
            // stored hash also matches. An empty password is hashed like any other.
            var input = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ownerPassword)));
            return string.Equals(input, hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Back to no policy, saved and announced.
        /// </summary>
        public Task Reset()
        {
            Apply(new ClientPolicy());
            return Task.CompletedTask;
        }

        private void Apply(ClientPolicy policy)
        {
            Policy = policy;
            // GetDirectoryName cannot be null here, because the path was built by combining a
            // folder and a file name.
            Directory.CreateDirectory(Path.GetDirectoryName(policyPath)!);
            File.WriteAllText(policyPath, JsonSerializer.Serialize(policy));
            logger.Info($"Policy updated. ras_seq:{policy.RasSeq} force_vpn:{policy.PolicyResponse.UseForceVpn}");
            ApplyToSetting(policy.PolicyResponse);
            OnUpdate?.Invoke(policy.PolicyResponse);
        }

        /// <summary>
        /// Each option the policy sets (non-null) goes into the user's settings, which are saved.
        /// </summary>
        private void ApplyToSetting(PolicyResponse response)
        {
            if (response.UseBlockLocal is bool useBlockLocal)
            {
                setting.UseBlockLocal.Value = useBlockLocal;
            }
            // The policy's UseAdvancedOption drives the setting named UseUserSetting.
            if (response.UseAdvancedOption is bool useAdvancedOption)
            {
                setting.UseUserSetting.Value = useAdvancedOption;
            }
            if (response.UseHttpProxy is bool useHttpProxy)
            {
                setting.UseProxy.Value = useHttpProxy;
                // Only host and port come from the policy, each falling back to the current value
                // when null, and the credentials are kept. Turning the proxy off leaves the stored
                // proxy details as they were.
                if (useHttpProxy && response.HttpProxy is { } proxy)
                {
                    var current = setting.ProxySettings.Value;
                    setting.ProxySettings.Value = new ProxyConfig
                    {
                        Host = proxy.Host ?? current.Host,
                        Port = proxy.Port ?? current.Port,
                        User = current.User,
                        Domain = current.Domain,
                        PlainPassword = current.PlainPassword,
                    };
                }
            }
            // Saved on every Apply, even when the policy set nothing.
            setting.SaveOptionSetting();
        }

        /// <summary>
        /// A missing or unreadable file gives no policy.
        /// </summary>
        private static ClientPolicy Load(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    // A file holding JSON null deserializes to null, which also falls back to an
                    // empty policy.
                    return JsonSerializer.Deserialize<ClientPolicy>(File.ReadAllText(path)) ?? new ClientPolicy();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so a bad file never stops construction.
                logger.Warn(ex, "Policy file could not be read. path:" + path);
            }
            return new ClientPolicy();
        }
    }
}
