// Stand-in for brabetia's filter-driver control (DeviceControl). The filter driver is a device that
// is not here: each notification is logged and answered with success. The NIC arguments are
// brabetia's NetworkingInfo.NIC, taken as object because brabetia references this project.
using NLog;

namespace brabetia
{
    public static class DeviceControl
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static bool NotifyServiceInitialized(string vpnNicName, object? vpnNic)
        {
            logger.Info("NotifyServiceInitialized: vpnnic {0}, found {1}", vpnNicName, vpnNic != null);
            return true;
        }

        public static bool NotifyBreakoutMode(bool rbo)
        {
            logger.Info("NotifyBreakoutMode: {0}", rbo ? "RBO" : "LBO");
            return true;
        }

        public static bool NotifyServiceEnded()
        {
            logger.Info("NotifyServiceEnded");
            return true;
        }

        public static bool NotifySwitchVPNNIC(string vpnNicName, object? vpnNic)
        {
            logger.Info("NotifySwitchVPNNIC: vpnnic {0}, found {1}", vpnNicName, vpnNic != null);
            return true;
        }

        public static bool NotifyVPNConnected(object gwNic, byte[] gwMac, object? vpnNic)
        {
            logger.Info("NotifyVPNConnected: gw mac {0}, vpn nic found {1}", Convert.ToHexString(gwMac), vpnNic != null);
            return true;
        }

        public static bool NotifyVPNDisconnected()
        {
            logger.Info("NotifyVPNDisconnected");
            return true;
        }

        public static bool NotifyGWChange(object gwNic, byte[] gwMac)
        {
            logger.Info("NotifyGWChange: gw mac {0}", Convert.ToHexString(gwMac));
            return true;
        }

        public static bool NotifyBreakoutTargetIPs(IEnumerable<string> ips)
        {
            logger.Info("NotifyBreakoutTargetIPs: {0}", string.Join(", ", ips));
            return true;
        }

        public static bool NotifyBreakoutTargetDomains(IEnumerable<string> domains)
        {
            logger.Info("NotifyBreakoutTargetDomains: {0}", string.Join(", ", domains));
            return true;
        }
    }
}
