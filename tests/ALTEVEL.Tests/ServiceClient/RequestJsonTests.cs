/*
 * Checks the JSON that ActionRequest messages travel in. One request of every ActionType is
 * serialized, rebuilt by ActionFactory.DeserializeAction into the same type with identical JSON,
 * and selected fields are checked by value. It also checks that unknown action numbers and null
 * are rejected, and that OvpnRequest's log text leaves out the proxy password.
 */
using System.Text.Json;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.ServiceClient
{
    public class RequestJsonTests
    {
        [Fact]
        public void EveryRequestKindSurvivesThePipeJson()
        {
            var proxy = new ProxyConfig { Host = "proxy.local", Port = 8080, User = "user", Domain = "dom", PlainPassword = "pw" };
            // The order must follow ActionType's value order, because the next assertion compares
            // sequences. A new ActionType needs a request added here in the matching position.
            ActionRequest[] requests =
            [
                new CommandRequest("cmd", "a", "b") { InputData = ["in"], Timeout = 1234, ReceiveDataAsync = true, LogInputs = false },
                new KillRequest(42),
                new GetOwnerRequest(43),
                new OvpnRequest("openvpn") { ConfPath = "c.ovpn", UseTun = true, VpnAddress = "vpn.local", VpnPort = 1194,
                    Pkcs12Path = "k.p12", TlsAuthPath = "ta.key", Mtu = 1400, BlockLocal = true, Proxy = proxy },
                new AddHostRequest(new Dictionary<string, string> { ["noc.local"] = "127.0.0.1" }),
                new RemoveHostRequest(),
                new AddPkcs12Request("k.p12", [1, 2, 3]),
                new RemovePkcs12Request("k.p12"),
                new RemovePrivateCertsRequest("100"),
                new WgConnectRequest("wg0.conf", 44),
                new WgDisconnectRequest("wg0.conf"),
                new WgGetStatusRequest("wg0.conf"),
                new DoHClientStartRequest("src", "dst", "dnscrypt-proxy", "doh_127.0.0.1.key"),
                new DohErrorFixRequest("src", "dst", "dnscrypt-proxy", "InvalidDns"),
                new PreferIPv4Request(),
            ];
            Assert.Equal(Enum.GetValues<ActionType>(), requests.Select(r => r.Action));

            foreach (var request in requests)
            {
                var json = request.JsonString;
                var back = ActionFactory.DeserializeAction(json);
                Assert.IsType(request.GetType(), back);
                // Re-serializing the rebuilt request must give exactly the same text.
                Assert.Equal(json, back.JsonString);
            }

            // The values themselves must be in the JSON, not only equal on both sides.
            var ovpn = Assert.IsType<OvpnRequest>(ActionFactory.DeserializeAction(requests[3].JsonString));
            Assert.Equal(("vpn.local", 1194, "k.p12", true, 1400), (ovpn.VpnAddress, ovpn.VpnPort, ovpn.Pkcs12Path, ovpn.UseTun, ovpn.Mtu));
            Assert.Equal(("proxy.local", 8080, "user", "dom", "pw"),
                (ovpn.Proxy!.Host, ovpn.Proxy.Port, ovpn.Proxy.User, ovpn.Proxy.Domain, ovpn.Proxy.PlainPassword));
            var command = Assert.IsType<CommandRequest>(ActionFactory.DeserializeAction(requests[0].JsonString));
            Assert.Equal(("cmd", 1234, false), (command.Command, command.Timeout, command.LogInputs));
            Assert.Equal(["a", "b"], command.Args);
            Assert.Equal("127.0.0.1", Assert.IsType<AddHostRequest>(ActionFactory.DeserializeAction(requests[4].JsonString)).Hosts["noc.local"]);
            Assert.Equal([1, 2, 3], Assert.IsType<AddPkcs12Request>(ActionFactory.DeserializeAction(requests[6].JsonString)).Pkcs12);
            Assert.Equal(44, Assert.IsType<WgConnectRequest>(ActionFactory.DeserializeAction(requests[9].JsonString)).UiPid);
            Assert.Equal("InvalidDns", Assert.IsType<DohErrorFixRequest>(ActionFactory.DeserializeAction(requests[13].JsonString)).ErrorStatus);
        }

        [Fact]
        public void UnknownActionAndNullAreRejected()
        {
            // 99 is not a defined ActionType, so ArgumentOutOfRangeException is thrown. The JSON
            // literal null gives ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => ActionFactory.DeserializeAction("{\"Action\":99}"));
            Assert.Throws<ArgumentException>(() => ActionFactory.DeserializeAction("null"));
        }

        [Fact]
        public void OvpnLogTextHidesTheProxyPassword()
        {
            var request = new OvpnRequest("openvpn")
            {
                Proxy = new ProxyConfig { Host = "proxy.local", Port = 8080, User = "user", PlainPassword = "s3cret-pw" }
            };

            // ToString is the text written to logs. It must keep the host but not PlainPassword.
            var log = request.ToString();

            Assert.Contains("proxy.local", log);
            Assert.DoesNotContain("s3cret-pw", log);
        }
    }
}
