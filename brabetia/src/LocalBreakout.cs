/*
 * Tracks a VPN network interface, found by name, and the lowest-metric IPv4 and IPv6 default
 * gateways on the other interfaces, and reports changes to DeviceControl. init takes an interface
 * snapshot, tells DeviceControl the service has started and which mode is set, detects gateways,
 * and registers for interface-change and route-change callbacks. Those callbacks re-check the VPN
 * interface and re-run _detectDefaultRoute. Breakout IP and domain lists come from a timer-driven
 * Downloader, from init<T> or from updateTargets, and each list reaches DeviceControl only when
 * its contents change as a set. Shared fields are guarded by lock(this), and fin resets them
 * before cancelling the route notification outside the lock.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace brabetia
{
    public class LocalBreakout : Loggable
    {
        /// <summary>
        /// True between a successful init and fin. Callbacks and _detectDefaultRoute check it so
        /// that work arriving after fin is dropped.
        /// </summary>
        bool service_on;
        NetworkingInfo nwinfo;
        string vpnnicname;
        /// <summary>
        /// Interface whose name matched vpnnicname in the latest snapshot. It stays null until that
        /// interface is seen.
        /// </summary>
        NetworkingInfo.NIC vpn_nic;
        /// <summary>
        /// Set only by _notifyVpnConnected after DeviceControl has been told, and cleared by
        /// _notifyVpnDisconnected and _fin. Because both notifiers check it first, repeating either
        /// one does nothing.
        /// </summary>
        bool vpn_connected = false;
        /// <summary>
        /// When true, VPN up/down comes from calls to vpnConnected and vpnDisconnected, and
        /// interface status events do not trigger notifications.
        /// </summary>
        bool vpnStatusGiven = false;
        string vpn_server = "";

        /// <summary>
        /// Chosen IPv4 gateway: its interface, next-hop address and resolved MAC.
        /// _detectDefaultRoute replaces all three together when the address or the interface index
        /// changes.
        /// </summary>
        NetworkingInfo.NIC gw4_nic;
        IPAddress gw4_addr;
        PhysicalAddress gw4_mac;
        /// <summary>
        /// IPv6 counterpart of the gw4 fields, matched on the interface's indexV6 instead of index.
        /// </summary>
        NetworkingInfo.NIC gw6_nic;
        IPAddress gw6_addr;
        PhysicalAddress gw6_mac;

        Downloader downloader;
        System.Threading.Timer dltimer;

        /// <summary>
        /// When true (logged as RBO), the VPN server, the default prefixes below, and the networks
        /// and DNS servers of the VPN and IPv4 gateway interfaces are added to every breakout IP
        /// list sent.
        /// </summary>
        bool breakout_mode;
        /// <summary>
        /// Filled by NotifyRouteChange2. A zero nativeHandle means there is nothing for fin to
        /// cancel.
        /// </summary>
        NotificationHandle routeChangeHandle;
        List<string> breakout_ips = new List<string>();
        List<string> breakout_domains = new List<string>();

        /// <summary>
        /// Limited broadcast, IPv4 link-local, local-network multicast, IPv6 link-local and IPv6
        /// link-local multicast prefixes, appended in RBO mode.
        /// </summary>
        static List<string> rbo_breakout_ips_defaults = new List<string>()
        {
            "255.255.255.255/32",
            "169.254.0.0/16",
            "224.0.0.0/24",
            "fe80::/64",
            "ff02::/16",
        };

        /// <summary>
        /// Six-byte all-zero MAC stored when a gateway address is found but its MAC cannot be
        /// resolved. It keeps gw4_mac non-null, so _notifyVpnConnected can still proceed.
        /// </summary>
        static byte[] zeromac_bytes = new byte[6];
        static PhysicalAddress zeromac = new PhysicalAddress(zeromac_bytes);

        public bool isServiceOn() { return service_on; }
        public bool isVpnConnected() { return vpn_connected; }

        public LocalBreakout()
        {
            // Marks the route-change handle as unregistered until _registerRouteChangeNotification
            // fills it.
            routeChangeHandle.nativeHandle = IntPtr.Zero;
        }

        /// <summary>
        /// Returns false if the service is already on or if DeviceControl rejects either start
        /// notification. A non-null url creates a Downloader whose download the timer first fires
        /// after offset ms and then every interval ms; its results go to _processTargets.
        /// </summary>
        public bool init(bool mode, string vpnserver, string vpnnic, string url, long interval, long offset, bool vpnStatusGiven = false)
        {
            lock (this)
            {
                // A second init before fin is refused, which keeps the existing registrations and
                // timer as the only ones.
                if (service_on)
                {
                    log("init called service on state, ignore", LogLevel.Warn);
                    return false;
                }

                breakout_mode = mode;
                vpn_server = vpnserver;
                log("Breakout Mode set to " + (breakout_mode ? "RBO." : "LBO."));
                {
                    vpnnicname = vpnnic;
                    this.vpnStatusGiven = vpnStatusGiven;

                    // Fresh interface snapshot that _findVPNInterface and _detectDefaultRoute both
                    // read from.
                    nwinfo = new NetworkingInfo(null);
                    nwinfo.DetectNetworkInterfaces();
                    _findVPNInterface();
                    // A missing VPN NIC is not fatal here: the network change callback keeps
                    // looking for it by name.
                    if (vpn_nic == null)
                    {
                        log(String.Format("Given vpnnic {0} not found, waiting for the NIC appears...", vpnnic));
                    }

                    // Returning false here leaves service_on false and registers no callbacks, so
                    // init can be called again.
                    if (!DeviceControl.NotifyServiceInitialized(vpnnic, vpn_nic))
                    {
                        log("DeviceControl.NotifyServiceInitialized failed.", LogLevel.Error);
                        return false;
                    }

                    if (!DeviceControl.NotifyBreakoutMode(breakout_mode))
                    {
                        log("DeviceControl.NotifyBreakoutMode failed.", LogLevel.Error);
                        return false;
                    }

                    // Passing false skips the service_on check, because service_on is not yet true
                    // at this point.
                    _detectDefaultRoute(false);

                    // In automatic mode, a VPN interface that is already up is reported now. In
                    // given mode the caller must call vpnConnected instead.
                    if (vpn_nic != null && vpn_nic.status == OperationalStatus.Up && !vpnStatusGiven)
                    {
                        _notifyVpnConnected();
                    }

                    // Callbacks on other threads block on this lock until init returns, and by
                    // then service_on is true.
                    nwinfo.RegisterNetworkChangeNotification(true, _networkChangeCb, null);
                    _registerRouteChangeNotification();

                    if (url != null)
                    {
                        // Downloaded target lists take the same _processTargets path as
                        // updateTargets.
                        downloader = new Downloader(url, _processTargets<IReadOnlyCollection<KeyValuePair<string, LboItem>>>);
                        dltimer = new System.Threading.Timer(downloader.download, null, offset, interval);
                    }
                    service_on = true;
                }

                return true;
            }
        }

        /// <summary>
        /// Starts without a downloader: url is null, so interval and offset are unused. It then
        /// applies the targets once, and ignores them if the start failed.
        /// </summary>
        public bool init<T>(bool mode, string vpnserver, string vpnnic, T targets, bool vpnStatusGiven = false) where T : IReadOnlyCollection<KeyValuePair<string, LboItem>>
        {
            bool result = init(mode, vpnserver, vpnnic, null, 0, 0, vpnStatusGiven);
            if (result)
            {
                if (targets != null)
                {
                    _processTargets<T>(targets);
                }
            }
            return result;
        }

        /// <summary>
        /// Callable at any time. _processTargets compares the lists and decides whether
        /// DeviceControl is told.
        /// </summary>
        public void updateTargets<T>(T targets) where T: IReadOnlyCollection<KeyValuePair<string, LboItem>>
        {
            if (targets != null)
            {
                _processTargets<T>(targets);
            }
        }

        /// <summary>
        /// Caller must hold the lock. Returns every field to its pre-init state and hands back the
        /// route-change handle so fin can cancel it after releasing the lock.
        /// </summary>
        NotificationHandle _fin()
        {
            DeviceControl.NotifyServiceEnded();

            if (downloader != null)
            {
                downloader.stop();
                downloader = null;
            }

            if (dltimer != null)
            {
                dltimer.Dispose();
                dltimer = null;
            }

            // The handle is copied before the field is zeroed, so the registered value survives
            // for cancellation while the field reads as unregistered.
            NotificationHandle notification = routeChangeHandle;
            routeChangeHandle.nativeHandle = IntPtr.Zero;
            if (nwinfo != null)
            {
                // false unregisters the interface-change callback. Calls already in flight are
                // stopped by the service_on check in _networkChangeCb.
                nwinfo.RegisterNetworkChangeNotification(false, null, null);
            }
            nwinfo = null;

            vpnnicname = null;
            vpn_nic = null;
            vpn_connected = false;
            vpnStatusGiven = false;

            gw4_nic = null;
            gw4_addr = null;
            gw4_mac = null;
            gw6_nic = null;
            gw6_addr = null;
            gw6_mac = null;

            // Empty lists rather than null, so after a restart a _processTargets call with no
            // targets compares equal and sends nothing.
            breakout_ips = new List<string>();
            breakout_domains = new List<string>();
            breakout_mode = false;
            vpn_server = "";

            service_on = false;

            return notification;
        }

        public void fin()
        {
            NotificationHandle notification;
            lock (this)
            {
                if (!service_on)
                {
                    return;
                }

                notification = _fin();
            }

            // CancelNotify runs outside the lock. A route callback that runs meanwhile finds
            // service_on false in _detectDefaultRoute and returns.
            if (notification.nativeHandle != IntPtr.Zero)
            {
                IpHelper.CancelNotify(ref notification);
            }
        }

        /// <summary>
        /// Allowed only while the service is on and the VPN is not connected. Returns
        /// DeviceControl's answer, which is also sent when the named interface is absent.
        /// </summary>
        public bool switchVpnNic(string vpnnic)
        {
            if (vpnnic == null)
                return false;

            lock (this)
            {
                if (!service_on)
                    return false;

                if (vpn_connected)
                {
                    log("Can't switch VPN NIC name while vpn connected.");
                    return false;
                }

                vpnnicname = vpnnic;

                nwinfo.DetectNetworkInterfaces();
                // Cleared first because _findVPNInterface only assigns on a match. Without this,
                // an unknown name would leave vpn_nic pointing at the previous interface.
                vpn_nic = null;
                _findVPNInterface();
                if (vpn_nic == null)
                {
                    log(String.Format("Given vpnnic {0} not found, waiting for the NIC appears...", vpnnic));
                }
                return DeviceControl.NotifySwitchVPNNIC(vpnnicname, vpn_nic);
            }
        }

        /// <summary>
        /// For given mode only. Returns false in automatic mode, when already connected, or when
        /// the VPN NIC is absent. Returns true once the notification is attempted, even if
        /// _notifyVpnConnected then stops because no gateway MAC is known.
        /// </summary>
        public bool vpnConnected()
        {
            lock (this)
            {
                if (!vpnStatusGiven)
                {
                    log("VPN Status automatic detect mode.");
                    return false;
                }

                if (vpn_connected)
                {
                    log("VPN Already connected.");
                    return false;
                }

                nwinfo.DetectNetworkInterfaces();
                _findVPNInterface();
                if (vpn_nic == null)
                {
                    log("vpnConnected: VPN NIC not found!");
                    return false;
                }

                vpn_nic.printLog("VPN NIC status:");
            }

            // fromCB false means any gateway detection triggered here skips the service_on check.
            _notifyVpnConnected(false);
            return true;
        }

        /// <summary>
        /// Given mode only. _notifyVpnDisconnected ignores the call if the VPN is not connected.
        /// </summary>
        public void vpnDisconnected()
        {
            lock (this)
            {
                if (!vpnStatusGiven)
                {
                    log("VPN Status automatic detect mode.");
                    return;
                }
            }
            _notifyVpnDisconnected();
        }

        /// <summary>
        /// Reads gw4_mac under the lock, runs gateway detection without holding the lock if no MAC
        /// is known yet, then relocks to send target IPs (RBO) and NotifyVPNConnected. A zeromac
        /// gateway counts as known. A null MAC means no usable IPv4 gateway: vpn_connected stays
        /// false, so a later event can retry.
        /// </summary>
        void _notifyVpnConnected(bool fromCB = false)
        {
            PhysicalAddress gw4_mac_tmp;
            lock (this)
            {
                if (vpn_connected)
                {
                    return;
                }

                gw4_mac_tmp = gw4_mac;
            }

            if (gw4_mac_tmp == null)
            {
                // fromCB is passed as checkService. Calls from the change callback are dropped
                // after fin, while calls from init and vpnConnected run regardless.
                _detectDefaultRoute(fromCB);
            }

            lock (this)
            {
                if (breakout_mode)
                {
                    // Target IPs are sent before the connection is reported, and even when the
                    // gateway check below then fails.
                    _notifyTargetIps();
                }

                if (gw4_mac == null)
                {
                    log("_notifyVpnConnected: GW MAC address not found. Invalid Status.", LogLevel.Warn);
                    return;
                }
                DeviceControl.NotifyVPNConnected(gw4_nic, gw4_mac.GetAddressBytes(), vpn_nic);
                vpn_connected = true;
            }
        }

        /// <summary>
        /// Notifies DeviceControl only on a connected-to-disconnected transition.
        /// </summary>
        void _notifyVpnDisconnected()
        {
            lock (this)
            {
                if (!vpn_connected)
                    return;
                DeviceControl.NotifyVPNDisconnected();
                vpn_connected = false;
            }
        }

        // Networking Info Callback
        static NetworkingInfo.NIC _findNicInList(string guid, List<NetworkingInfo.NIC> list)
        {
            // A null guid (VPN NIC not found) matches nothing, so every lookup in the callback
            // returns null.
            if (guid == null)
                return null;

            foreach (NetworkingInfo.NIC nic in list)
            {
                if (nic.id == guid)
                    return nic;
            }

            return null;
        }

        /// <summary>
        /// Refreshes vpn_nic by name, then looks for the VPN NIC's id among status changes, then
        /// appearances. In automatic mode it also checks disappearances and address changes, and
        /// the first match decides connect or disconnect. Unless the service is off, it ends with
        /// gateway re-detection outside the lock.
        /// </summary>
        void _networkChangeCb(object context, Dictionary<NetworkingInfo.NicChange, List<NetworkingInfo.NIC>> diff)
        {
            // The diff must hold a list, possibly empty, for each of these five kinds, because
            // indexing a missing key throws KeyNotFoundException.
            var StatusCh = diff[NetworkingInfo.NicChange.StatusChange];
            var AddrChanged = diff[NetworkingInfo.NicChange.AddrChanged];
            var GWCh = diff[NetworkingInfo.NicChange.GWChanged];
            var Appeared = diff[NetworkingInfo.NicChange.Appeared];
            var DisAppeared = diff[NetworkingInfo.NicChange.Disappeared];

            lock (this)
            {
                if (!service_on)
                {
                    log("Network change notified after fin(), ignore.");
                    return;
                }

                // Runs on the existing snapshot and keeps the old vpn_nic when no name matches, so
                // the Disappeared lookup below can still match the old id.
                _findVPNInterface();
                string nicIdTarget = null;
                if (vpn_nic == null)
                {
                    log("networkChangeCb: VPN NIC not found currently...");
                }
                else
                {
                    nicIdTarget = vpn_nic.id;
                    vpn_nic.printLog("VPN NIC status:");
                }

                NetworkingInfo.NIC nic = _findNicInList(nicIdTarget, StatusCh);
                if (nic == null)
                {
                    nic = _findNicInList(nicIdTarget, Appeared);
                }
                if (nic != null)
                {
                    switch (nic.status)
                    {
                        case OperationalStatus.Up:
                            // Up with no addresses is not treated as connected yet. A later
                            // AddrChanged event with addresses while Up connects it.
                            if (!vpnStatusGiven && nic.ips.Length != 0)
                            {
                                _notifyVpnConnected(true);
                            }
                            break;
                        case OperationalStatus.Down:
                            if (!vpnStatusGiven)
                            {
                                _notifyVpnDisconnected();
                            }
                            break;
                        // Dormant leaves the current connection state as it is.
                        case OperationalStatus.Dormant:
                            log(String.Format("NIC {0} is reported as Dormant, but igonore.", vpnnicname));
                            break;
                        // Every other non-Up status counts as disconnected in automatic mode.
                        case OperationalStatus.Unknown:
                        case OperationalStatus.NotPresent:
                        case OperationalStatus.LowerLayerDown:
                        case OperationalStatus.Testing:
                            if (!vpnStatusGiven)
                            {
                                _notifyVpnDisconnected();
                            }
                            break;
                    }
                }
                else if (!vpnStatusGiven)
                {
                    // Checked only when no status or appearance entry matched. A VPN NIC that has
                    // disappeared ends the connection.
                    nic = _findNicInList(nicIdTarget, DisAppeared);
                    if (nic != null)
                    {
                        // If VPN NIC is gone, VPN is DISCONNECTED
                        _notifyVpnDisconnected();
                    }
                    else
                    {
                        nic = _findNicInList(nicIdTarget, AddrChanged);
                        if (nic != null)
                        {
                            // Losing all addresses disconnects, and having addresses while Up
                            // connects. Both notifiers ignore the call if the state already
                            // matches.
                            if (nic.ips.Length == 0)
                            {
                                _notifyVpnDisconnected();
                            }
                            else if (nic.status == OperationalStatus.Up)
                            {
                                _notifyVpnConnected(true);
                            }
                        }
                    }
                }
            }

            // Runs after the lock is released, for every event, because interface changes can also
            // move the default gateway.
            _detectDefaultRoute();
        }

        /// <summary>
        /// Exact, case-sensitive name match that takes the first hit. It never clears vpn_nic, so
        /// on no match the previous value stays and false is returned.
        /// </summary>
        bool _findVPNInterface()
        {
            foreach (var nic in nwinfo.getInterfaces())
            {
                if (nic.Value.name == vpnnicname)
                {
                    vpn_nic = nic.Value;
                    log(String.Format("VPN NIC {0} found, GUID={1}.", vpnnicname, vpn_nic.id));
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// For each address family, picks the default route with the lowest metric whose interface
        /// is known, is not the VPN NIC and is Up. It then resolves the gateway MAC: ARP for IPv4,
        /// neighbour table for IPv6. System queries run without the lock on a snapshot of nwinfo;
        /// results are committed under the lock, and NotifyGWChange is sent if the gateway changed
        /// while connected.
        /// </summary>
        void _detectDefaultRoute(bool checkService = true)
        {
            NetworkingInfo nwinfoLocal = null;
            lock (this)
            {
                if (checkService && !service_on)
                {
                    log("_detectDefaultRoute called after fin(), ignore.");
                    return;
                }

                // Captured under the lock so that fin setting nwinfo to null does not affect this
                // run.
                nwinfoLocal = nwinfo;
            }

            NetworkingInfo.NIC gw4_nic_tmp = null;
            NetworkingInfo.NIC gw6_nic_tmp = null;
            MIB_IPFORWARD_TABLE2 table = new MIB_IPFORWARD_TABLE2();

            int retVal = IpHelper.GetIpForwardTable2(AddressFamily.InterNetwork, ref table);
            IPAddress gw4_addr_tmp = null;
            uint gw4_if_tmp = 0;
            uint lowest_metric = uint.MaxValue;
            if (retVal == 0)
            {
                foreach (MIB_IPFORWARD_ROW2 row in table.Table)
                {
                    // Only default routes (prefix length 0) are considered, in both loops.
                    if (row.DestinationPrefix.PrefixLength != 0)
                        continue;

                    log(String.Format("Gateway: {0}, IF: {1}, Metric: {2}, Origin:{3}",
                        row.NextHop.addr.ToString(), row.InterfaceIndex.ToString(), row.Metric.ToString(), row.Origin.ToString()), LogLevel.Info);

                    // Only a strictly lower metric wins. Example: A at metric 25, the VPN NIC at
                    // 5, B at 25. A is taken and lowest_metric becomes 25; the VPN row is skipped;
                    // B is not lower than 25. Result: A.
                    if (row.Metric < lowest_metric)
                    {
                        NetworkingInfo.NIC nic = null;
                        foreach (var pair in nwinfoLocal.getInterfaces())
                        {
                            // IPv4 rows match on the interface's index. The IPv6 loop matches on
                            // indexV6.
                            if (pair.Value.index == row.InterfaceIndex)
                            {
                                nic = pair.Value;
                                break;
                            }
                        }
                        if (nic == null)
                        {
                            log(String.Format("Network interface for default gateway {0} not found.", row.NextHop.addr.ToString()), LogLevel.Warn);
                            continue;
                        }
                        else if (nic.name == vpnnicname)
                        {
                            continue;   // Ignore VPN Nic
                        }
                        else if (nic.status != OperationalStatus.Up)
                        {
                            continue;
                        }

                        gw4_nic_tmp = nic;
                        gw4_addr_tmp = row.NextHop.addr;
                        gw4_if_tmp = row.InterfaceIndex;
                        lowest_metric = row.Metric;
                    }
                }
            }
            PhysicalAddress gw4_mac_tmp = null;
            if (gw4_addr_tmp != null)
            {
                // ARP needs a local IPv4 source address on the chosen interface. Without one, the
                // gateway is dropped as unusable.
                IPAddress ip = gw4_nic_tmp.getIPAddress(AddressFamily.InterNetwork);
                if (ip != null)
                {
                    gw4_mac_tmp = IpHelper.SendARP(gw4_addr_tmp, ip);
                    if (gw4_mac_tmp == null)
                    {
                        log(String.Format("MAC Address for GW {0} not found, maybe some mobile connection.", gw4_addr_tmp.ToString()), LogLevel.Info);
                        // An unresolved MAC becomes zeromac, so the gateway is still recorded.
                        gw4_mac_tmp = zeromac;
                    }
                }
                else
                {
                    log(String.Format("^GW {0} is valid, but I/F status not valid.", gw4_addr_tmp.ToString()), LogLevel.Error);
                    gw4_addr_tmp = null;
                }
            }

            table = new MIB_IPFORWARD_TABLE2();
            retVal = IpHelper.GetIpForwardTable2(AddressFamily.InterNetworkV6, ref table);
            IPAddress gw6_addr_tmp = null;
            uint gw6_if_tmp = 0;
            // Metric selection restarts for IPv6 and follows the IPv4 rules.
            lowest_metric = uint.MaxValue;
            PhysicalAddress gw6_mac_tmp = null;
            if (retVal == 0)
            {
                foreach (MIB_IPFORWARD_ROW2 row in table.Table)
                {
                    if (row.DestinationPrefix.PrefixLength != 0)
                        continue;

                    log(String.Format("Gateway: {0}, IF: {1}, Metric: {2}, Origin:{3}",
                        row.NextHop.addr.ToString(), row.InterfaceIndex.ToString(), row.Metric.ToString(), row.Origin.ToString()), LogLevel.Info);

                    if (row.Metric < lowest_metric)
                    {
                        NetworkingInfo.NIC nic = null;
                        foreach (var pair in nwinfoLocal.getInterfaces())
                        {
                            if (pair.Value.indexV6 == row.InterfaceIndex)
                            {
                                nic = pair.Value;
                                break;
                            }
                        }
                        if (nic == null)
                        {
                            log(String.Format("Network interface for default gateway {0} not found.", row.NextHop.addr.ToString()), LogLevel.Warn);
                            continue;
                        }
                        else if (nic.name == vpnnicname)
                        {
                            continue;   // Ignore VPN Nic
                        }
                        else if (nic.status != OperationalStatus.Up)
                        {
                            continue;
                        }

                        gw6_nic_tmp = nic;
                        gw6_addr_tmp = row.NextHop.addr;
                        gw6_if_tmp = row.InterfaceIndex;
                        lowest_metric = row.Metric;
                    }
                }
            }
            if (gw6_addr_tmp != null)
            {
                MIB_IPNET_TABLE2 nettable = new MIB_IPNET_TABLE2();
                if (IpHelper.GetIpNetTable2(AddressFamily.InterNetworkV6, ref nettable) == 0)
                {
                    foreach (MIB_IPNET_ROW2 e in nettable.Table)
                    {
                        // Addresses are compared as strings. If several entries match, the last
                        // one wins.
                        if (e.Address.addr.ToString() == gw6_addr_tmp.ToString())
                        {
                            gw6_mac_tmp = e.physaddr;
                        }
                    }
                }

                if (gw6_mac_tmp == null)
                {
                    log(String.Format("MAC Address for GW {0} not found.", gw6_addr_tmp.ToString()), LogLevel.Info);
                    gw6_mac_tmp = zeromac;
                }
            }

            // The comparison only produces a warning. Both gateways are still recorded
            // independently.
            if (gw4_mac_tmp != null && gw6_mac_tmp != null && !gw4_mac_tmp.GetAddressBytes().SequenceEqual(gw6_mac_tmp.GetAddressBytes()))
            {
                log(String.Format("GW for IPv4({0}) and IPv6({1}) are different. Not supported situation.",
                    gw4_mac_tmp.ToString(), gw6_mac_tmp.ToString()), LogLevel.Warn);
            }

            lock (this)
            {
                // Checked again because fin may have run while the lock was released for the
                // queries above.
                if (checkService && !service_on)
                {
                    log("_detectDefaultRoute called after fin(), ignore.");
                }
                else
                {
                    bool gwchanged = false;
                    if (gw4_addr_tmp != null)
                    {
                        // A new next hop or interface index replaces address, MAC and interface
                        // together. The same gateway only fills in a MAC that was missing. When no
                        // usable gateway was found (tmp null), the previous values are kept.
                        if (gw4_addr == null || gw4_addr.ToString() != gw4_addr_tmp.ToString() || gw4_nic.index != gw4_if_tmp)
                        {
                            gw4_addr = gw4_addr_tmp;
                            gw4_mac = gw4_mac_tmp;
                            gw4_nic = gw4_nic_tmp;
                            // Only a change while connected counts, because NotifyVPNConnected
                            // already passed the gateway at connect time.
                            if (vpn_connected && gw4_mac != null)
                            {
                                gwchanged = true;
                            }
                        }
                        else if (gw4_mac == null)
                        {
                            if (gw4_mac_tmp != null)
                            {
                                gw4_mac = gw4_mac_tmp;
                            }
                        }
                    }

                    if (gw6_addr_tmp != null)
                    {
                        if (gw6_addr == null || gw6_addr.ToString() != gw6_addr_tmp.ToString() || gw6_nic.indexV6 != gw6_if_tmp)
                        {
                            gw6_addr = gw6_addr_tmp;
                            gw6_mac = gw6_mac_tmp;
                            gw6_nic = gw6_nic_tmp;
                            if (vpn_connected && gw6_mac != null)
                            {
                                gwchanged = true;
                            }
                        }
                        else if (gw6_mac == null)
                        {
                            if (gw6_mac_tmp != null)
                            {
                                gw6_mac = gw6_mac_tmp;
                            }
                        }
                    }

                    if (gwchanged)
                    {
                        // Only the IPv4 interface and MAC are passed, whichever family changed.
                        DeviceControl.NotifyGWChange(gw4_nic, gw4_mac.GetAddressBytes());
                    }
                }
                log(String.Format("IPv4 GW: {0} ({1}), NIC {2}",
                    gw4_addr != null ? gw4_addr.ToString() : "null",
                    gw4_mac != null ? gw4_mac.ToString() : "null",
                    gw4_nic != null && gw4_nic.name != null ? gw4_nic.name : "null"));
                log(String.Format("IPv6 GW: {0} ({1}), NIC {2}",
                    gw6_addr != null ? gw6_addr.ToString() : "null",
                    gw6_mac != null ? gw6_mac.ToString() : "null",
                    gw6_nic != null && gw6_nic.name != null ? gw6_nic.name : "null"));
            }
        }

        /// <summary>
        /// Any IPv4 route change re-runs the full gateway detection. The row and notification type
        /// are only logged.
        /// </summary>
        private void _routeChangeCB(NotificationHandle context, ref MIB_IPFORWARD_ROW2 row, MIB_NOTIFICATION_TYPE notificationType)
        {
            log(String.Format("*** Route Changed! type = {0} ***", notificationType.ToString()));
            _detectDefaultRoute();
        }

        private bool _registerRouteChangeNotification()
        {
            // Registered for IPv4 routes only. IPv6 gateway changes are picked up when an IPv4
            // route change or an interface change triggers detection.
            int retVal = IpHelper.NotifyRouteChange2(AddressFamily.InterNetwork, new IpForwardChangeCallback(_routeChangeCB), null, 0, ref routeChangeHandle);
            if (retVal != 0)
            {
                log(String.Format("Error, {0}", retVal), LogLevel.Error);
                return false;
            }

            return true;
        }

        IEnumerable<string> append_nic_nw_and_dns(IEnumerable<string> org_targets, NetworkingInfo.NIC nic)
        {
            List<string> n_targets = new List<string>();

            for (int i = 0; i < nic.ips.Length; i++)
            {
                IPAddress ip = nic.ips[i];
                int pflen = nic.pflens[i];
                n_targets.Add(String.Format("{0}/{1}", ip.ToString(), pflen.ToString()));
            }

            foreach (IPAddress dnsadr in nic.dnss)
            {
                n_targets.Add(dnsadr.ToString());
            }
            return org_targets.Concat(n_targets);
        }

        /// <summary>
        /// In LBO mode returns the input unchanged. In RBO mode it appends the VPN server, the
        /// default prefixes, and the networks and DNS servers of the VPN and IPv4 gateway
        /// interfaces. The result is a lazy sequence over the current values.
        /// </summary>
        IEnumerable<string> append_default_targets(IEnumerable<string> org_targets)
        {
            IEnumerable<string> n_targets = org_targets;
            if (breakout_mode)
            {
                n_targets = n_targets.Append(vpn_server);
                n_targets = n_targets.Concat(rbo_breakout_ips_defaults);

                if (vpn_nic != null)
                {
                    n_targets = append_nic_nw_and_dns(n_targets, vpn_nic);
                }

                if (gw4_nic != null)
                {
                    n_targets = append_nic_nw_and_dns(n_targets, gw4_nic);
                }
                log("DEBUG RBO mode: Notifying IPs with default breakout targets." + n_targets.ToString());
            }
            return n_targets;
        }

        void _notifyTargetIps()
        {
            // Callers hold the lock, because this reads breakout_ips, vpn_nic and gw4_nic.
            DeviceControl.NotifyBreakoutTargetIPs(append_default_targets(breakout_ips));
        }

        /// <summary>
        /// Flattens every entry's IPs and Domains; the keys are only logged. The result is compared
        /// as a set with the current lists, so order and duplicates are not changes. Each list is
        /// sent only if it changed, but both stored lists are always replaced.
        /// </summary>
        void _processTargets<T>(T targets) where T: IReadOnlyCollection<KeyValuePair<string, LboItem>>
        {
            List<string> newips = new List<string>(targets.Count);
            List<string> newdomains = new List<string>(targets.Count);

            foreach (var (domain, lboitem) in targets)
            {
                log("Breakout target = " + domain);
                foreach (string ip in lboitem.IPs)
                {
                    log("\tip = " + ip);
                    newips.Add(ip);
                }

                foreach (string dn in lboitem.Domains)
                {
                    log("\tdomain = " + dn);
                    newdomains.Add(dn);
                }
            }

            bool ipListChanged = false;
            bool domainListChanged = false;
            lock (this)
            {
                if (breakout_ips != null)
                {
                    ipListChanged = !new HashSet<string>(breakout_ips).SetEquals(new HashSet<string>(newips));
                }
                else
                {
                    ipListChanged = true;
                }

                if (breakout_domains != null)
                {
                    domainListChanged = !new HashSet<string>(breakout_domains).SetEquals(new HashSet<string>(newdomains));
                }

                breakout_ips = newips;
                breakout_domains = newdomains;

                if (ipListChanged)
                {
                    // In RBO mode the default targets are added again on every send.
                    _notifyTargetIps();
                }
                else
                {
                    log("IP Address list is not modified.");
                }
                if (domainListChanged)
                {
                    DeviceControl.NotifyBreakoutTargetDomains(breakout_domains);
                }
                else
                {
                    log("Domain name list is not modified.");
                }
            }
        }

        /// <summary>
        /// When already running, only the VPN NIC is switched; mode, server and settings are
        /// ignored. Otherwise it starts in automatic mode if a setting is given. A null setting
        /// while stopped does nothing.
        /// </summary>
        public void init<T>(bool mode, string vpnserver, string nic, T lboSetting) where T : IReadOnlyCollection<KeyValuePair<string, LboItem>>
        {
            if (isServiceOn())
            {
                log("LocalBreakout Nic Change " + nic);
                switchVpnNic(nic);
            }
            else if (lboSetting != null)
            {
                log("LocalBreakout Start " + nic);
                init(mode, vpnserver, nic, lboSetting, false);
            }
        }
    }
}
