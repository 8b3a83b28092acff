using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace brabetia
{
    /// <summary>
    /// The network interfaces of this machine, keyed by interface id, and the changes between two
    /// detections. Change notifications come from System.Net.NetworkInformation.NetworkChange.
    /// </summary>
    public class NetworkingInfo
    {
        public enum NicChange
        {
            StatusChange,
            AddrChanged,
            GWChanged,
            Appeared,
            Disappeared,
        }

        public delegate void NetworkChangeCallback(object context, Dictionary<NicChange, List<NIC>> diff);

        public class NIC
        {
            public string id = "";          // a GUID string on Windows
            public string name = "";
            public OperationalStatus status;
            public uint index;              // IPv4 interface index
            public uint indexV6;            // IPv6 interface index
            public IPAddress[] ips = new IPAddress[0];
            public int[] pflens = new int[0];   // prefix length of ips[i]
            public IPAddress[] dnss = new IPAddress[0];
            public IPAddress[] gws = new IPAddress[0];

            public IPAddress? getIPAddress(AddressFamily family)
            {
                return ips.FirstOrDefault(ip => ip.AddressFamily == family);
            }

            public void printLog(string prefix)
            {
                ownLogger.log(String.Format("{0} {1} ({2}) {3}, index {4}/{5}, ips [{6}], gws [{7}], dns [{8}]",
                    prefix, name, id, status, index, indexV6,
                    String.Join(", ", ips.Select((ip, i) => ip + "/" + pflens[i])),
                    String.Join(", ", gws), String.Join(", ", dnss)));
            }
        }

        static Loggable ownLogger = new Loggable();
        Loggable logger;
        Dictionary<string, NIC> interfaces = new Dictionary<string, NIC>();
        NetworkChangeCallback? callback;
        object? context;

        /// <summary>
        /// Logs through the given Loggable, or through an own one when it is null.
        /// </summary>
        public NetworkingInfo(Loggable? logger)
        {
            this.logger = logger ?? ownLogger;
        }

        public void DetectNetworkInterfaces()
        {
            lock (this)
            {
                interfaces = _detect();
            }
        }

        /// <summary>
        /// The interfaces of the last detection. The dictionary is replaced, never changed, by a
        /// new detection, so it can be enumerated while one runs.
        /// </summary>
        public Dictionary<string, NIC> getInterfaces()
        {
            lock (this)
            {
                return interfaces;
            }
        }

        /// <summary>
        /// On enable, cb is called on each network change with what changed since the last
        /// detection, which the change then replaces. Every change kind is a key of the diff.
        /// Disabling drops the callback.
        /// </summary>
        public void RegisterNetworkChangeNotification(bool enable, NetworkChangeCallback? cb, object? context)
        {
            NetworkChange.NetworkAddressChanged -= _networkChanged;
            NetworkChange.NetworkAvailabilityChanged -= _networkChanged;
            lock (this)
            {
                callback = enable ? cb : null;
                this.context = enable ? context : null;
            }
            if (enable)
            {
                NetworkChange.NetworkAddressChanged += _networkChanged;
                NetworkChange.NetworkAvailabilityChanged += _networkChanged;
            }
        }

        /// <summary>
        /// The handler of NetworkChange's events. The callback runs outside the lock, because it
        /// may take its owner's lock, under which the owner calls DetectNetworkInterfaces.
        /// </summary>
        internal void _networkChanged(object? sender, EventArgs e)
        {
            NetworkChangeCallback? cb;
            object? ctx;
            Dictionary<NicChange, List<NIC>> diff;
            lock (this)
            {
                cb = callback;
                ctx = context;
                if (cb == null)
                {
                    return;
                }
                Dictionary<string, NIC> now = _detect();
                diff = _diff(interfaces, now);
                interfaces = now;
            }

            if (diff.Values.Any(l => l.Count != 0))
            {
                cb(ctx!, diff);
            }
        }

        static Dictionary<NicChange, List<NIC>> _diff(Dictionary<string, NIC> before, Dictionary<string, NIC> after)
        {
            var diff = new Dictionary<NicChange, List<NIC>>();
            foreach (NicChange change in Enum.GetValues<NicChange>())
            {
                diff[change] = new List<NIC>();
            }

            foreach (var (id, nic) in after)
            {
                if (!before.TryGetValue(id, out NIC? old))
                {
                    diff[NicChange.Appeared].Add(nic);
                    continue;
                }
                if (old.status != nic.status)
                {
                    diff[NicChange.StatusChange].Add(nic);
                }
                if (!_sameSet(old.ips.Select((ip, i) => ip + "/" + old.pflens[i]), nic.ips.Select((ip, i) => ip + "/" + nic.pflens[i])))
                {
                    diff[NicChange.AddrChanged].Add(nic);
                }
                if (!_sameSet(old.gws.Select(ip => ip.ToString()), nic.gws.Select(ip => ip.ToString())))
                {
                    diff[NicChange.GWChanged].Add(nic);
                }
            }

            foreach (var (id, nic) in before)
            {
                if (!after.ContainsKey(id))
                {
                    diff[NicChange.Disappeared].Add(nic);
                }
            }

            return diff;
        }

        static bool _sameSet(IEnumerable<string> a, IEnumerable<string> b)
        {
            return new HashSet<string>(a).SetEquals(b);
        }

        Dictionary<string, NIC> _detect()
        {
            var found = new Dictionary<string, NIC>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties props = ni.GetIPProperties();
                var unicast = props.UnicastAddresses.ToArray();
                var nic = new NIC
                {
                    id = ni.Id,
                    name = ni.Name,
                    status = ni.OperationalStatus,
                    ips = unicast.Select(u => u.Address).ToArray(),
                    pflens = unicast.Select(u => u.PrefixLength).ToArray(),
                    dnss = props.DnsAddresses.ToArray(),
                    gws = props.GatewayAddresses.Select(g => g.Address).ToArray(),
                };
                if (ni.Supports(NetworkInterfaceComponent.IPv4))
                {
                    nic.index = (uint)props.GetIPv4Properties().Index;
                }
                if (ni.Supports(NetworkInterfaceComponent.IPv6))
                {
                    nic.indexV6 = (uint)props.GetIPv6Properties().Index;
                }
                found[nic.id] = nic;
            }
            logger.log(String.Format("{0} network interfaces detected.", found.Count), LogLevel.Debug);
            return found;
        }
    }
}
