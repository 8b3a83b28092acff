using System.Reactive.Linq;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Service.Client;
using NLog;
using Reactive.Bindings;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// ヘルプ画面の操作: ログ保存、ドライバの再インストール、IPv4 優先。
    /// </summary>
    public class HelpService
    {
        private const int InstallerTimeoutMs = 300000;
        private const int PipeTimeoutMs = 3000;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly LogArchiver archiver;

        public ReactivePropertySlim<bool> ContainsSystemLogs { get; }

        public ReactivePropertySlim<bool> ContainsSystemInfo { get; }

        /// <summary>
        /// Set when a connect is refused for want of a login; the help screen resets it.
        /// </summary>
        public ReactivePropertySlim<bool> ShouldReconnectWithLogin { get; }

        public HelpService(UserSetting setting, LogArchiver archiver, VpnConnection vpn)
        {
            this.archiver = archiver;
            ContainsSystemLogs = setting.ContainsSystemLogs;
            ContainsSystemInfo = setting.ContainsSystemInfo;
            ShouldReconnectWithLogin = new(false);
            // A connect refused by the NOC for want of a login.
            vpn.NocErrorCode.Where(x => x == NocErrorCode.Auth).Subscribe(_ => ShouldReconnectWithLogin.Value = true);
        }

        public async Task SaveLogsAsync(string folder)
        {
            var zip = await archiver.SaveAsync(folder);
            logger.Info("Logs saved. file:" + zip);
        }

        /// <summary>
        /// Runs the installer of the driver shipped beside the program
        /// (drivers\&lt;tap|tun&gt;\install.cmd) as administrator through the service.
        /// </summary>
        public async Task InstallDriverAsync(DevType devType)
        {
            await RunInstallerAsync(devType.ToString().ToLowerInvariant());
        }

        /// <summary>
        /// The local-breakout filter driver (drivers\lbo\install.cmd).
        /// </summary>
        public async Task InstallFilterDriverAsync()
        {
            await RunInstallerAsync("lbo");
        }

        public async Task PrioritizeIPv4Async()
        {
            var result = await new PreferIPv4Request().RequestAsync<ActionResult>();
            if (result.ResultCode != 0)
            {
                throw new Exception(result.Message);
            }
            logger.Info("IPv4 is preferred.");
        }

        private static async Task RunInstallerAsync(string driver)
        {
            var installer = Path.Combine(AppContext.BaseDirectory, "drivers", driver, "install.cmd");
            var request = new CommandRequest("cmd", "/c", installer) { Timeout = InstallerTimeoutMs };
            // The pipe waits as long as the service lets the installer run.
            var result = await ProcessManagerClient.SendAsync<CommandResult>(request.JsonString, request.Timeout + PipeTimeoutMs);
            if (result.ResultCode != 0)
            {
                throw new Exception(result.Message);
            }
            logger.Info($"Driver installer finished. driver:{driver} exit:{result.ExitCode}");
        }
    }
}
