/*
 * Checks NetworkingInfo's interface detection against the machine's loopback interface, and the
 * change diffs it reports. Diff is the map a registered callback receives, holding one list of
 * NICs per NicChange kind. The second test calls _networkChanged directly four times: with nothing
 * detected, after editing the stored loopback entry and adding a fake one, with nothing changed,
 * and after unregistering. Each step depends on the state the previous call left behind.
 */
using System.Net;
using System.Net.Sockets;
using brabetia;
using Diff = System.Collections.Generic.Dictionary<brabetia.NetworkingInfo.NicChange, System.Collections.Generic.List<brabetia.NetworkingInfo.NIC>>;

namespace ALTEVEL.Tests.Brabetia
{
    public class NetworkingInfoTests
    {
        static NetworkingInfo.NIC Loopback(NetworkingInfo info)
        {
            return info.getInterfaces().Select(p => p.Value).Single(n => n.ips.Contains(IPAddress.Loopback));
        }

        [Fact]
        public void DetectFindsLoopbackWithItsAddressAndPrefix()
        {
            var info = new NetworkingInfo(null);
            info.DetectNetworkInterfaces();

            var lo = Loopback(info);
            Assert.Equal(IPAddress.Loopback, lo.getIPAddress(AddressFamily.InterNetwork));
            Assert.Equal(8, lo.pflens[Array.IndexOf(lo.ips, IPAddress.Loopback)]);
            Assert.NotEqual(0u, lo.index);
            // The map returned by getInterfaces is keyed by each NIC's id.
            Assert.Equal(lo, info.getInterfaces()[lo.id]);
        }

        [Fact]
        public void ChangeReportsEveryKindWithAllKeysAndStopsWhenDisabled()
        {
            var info = new NetworkingInfo(null);
            var diffs = new List<(object Context, Diff Diff)>();
            // The third argument is handed back to the callback as its context object.
            info.RegisterNetworkChangeNotification(true, (ctx, d) => diffs.Add((ctx, d)), "ctx");

            // First change after no detection: every interface has appeared.
            info._networkChanged(null, EventArgs.Empty);
            var (context, first) = Assert.Single(diffs);
            Assert.Equal("ctx", context);
            // Every NicChange value is a key even when its list is empty, so the sorted keys equal
            // all the enum values.
            Assert.Equal(Enum.GetValues<NetworkingInfo.NicChange>(), first.Keys.Order());
            Assert.Contains(first[NetworkingInfo.NicChange.Appeared], n => n.ips.Contains(IPAddress.Loopback));
            Assert.Empty(first[NetworkingInfo.NicChange.Disappeared]);

            // Make the stored snapshot differ from the machine in each way.
            var lo = Loopback(info);
            // Flipping the status makes it differ whatever the machine reports.
            lo.status = lo.status == System.Net.NetworkInformation.OperationalStatus.Up
                ? System.Net.NetworkInformation.OperationalStatus.Down
                : System.Net.NetworkInformation.OperationalStatus.Up;
            lo.ips = new IPAddress[0];
            lo.pflens = new int[0];
            lo.gws = new[] { IPAddress.Parse("127.0.0.2") };
            // An id the machine lacks is reported as Disappeared.
            info.getInterfaces()["gone"] = new NetworkingInfo.NIC { id = "gone", name = "gone" };

            info._networkChanged(null, EventArgs.Empty);
            var second = diffs[1].Diff;
            Assert.Contains(second[NetworkingInfo.NicChange.StatusChange], n => n.id == lo.id);
            Assert.Contains(second[NetworkingInfo.NicChange.AddrChanged], n => n.id == lo.id && n.ips.Contains(IPAddress.Loopback));
            Assert.Contains(second[NetworkingInfo.NicChange.GWChanged], n => n.id == lo.id);
            Assert.Equal("gone", Assert.Single(second[NetworkingInfo.NicChange.Disappeared]).id);
            // Loopback was already stored, so it does not count as Appeared.
            Assert.Empty(second[NetworkingInfo.NicChange.Appeared]);

            // Nothing changed since: no call.
            info._networkChanged(null, EventArgs.Empty);
            // The second call stored the detected state, so the third finds no difference and the
            // callback is not called.
            Assert.Equal(2, diffs.Count);

            // false unregisters; after that, even the real difference from the re-added "gone"
            // entry causes no call.
            info.RegisterNetworkChangeNotification(false, null, null);
            info.getInterfaces()["gone"] = new NetworkingInfo.NIC { id = "gone" };
            info._networkChanged(null, EventArgs.Empty);
            Assert.Equal(2, diffs.Count);
        }
    }
}
