/*
 * Exercises the connect path through the CoreClient fixture. It covers how ApplyNocReply turns a
 * NOC reply into an error state or saved key data, and the order in which ConnectAsync tries NOC
 * ports. It also covers the request list CreateTunnelRequests builds for each VPN type, history
 * written and read back, and a word sent over the local proc pipe reaching the main model. Each
 * test builds and disposes its own CoreClient. Stored data is read back through fresh
 * RasKeySetting or HistoryService instances over client.Data.
 */
using ALTEVEL.Core.Const;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Domain;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.Core
{
    /// <summary>
    /// The connect path on each side of its exchanges: what it does with the NOC's reply, and the
    /// service requests it sends for each VPN type.
    /// </summary>
    public class ConnectionTests
    {
        [Fact]
        public void NocErrorsFailTheConnectionAndASuccessUpdatesTheKey()
        {
            using var client = new CoreClient();
            client.InstallKey();
            // InstallKey leaves a selected key, which the reply tests apply to.
            var key = client.Keys.SelectedRasKey.Value!;

            // Auth is left to the caller (sign in again): no notice, but the code and a history.
            Assert.False(client.Vpn.ApplyNocReply(key, CoreClient.Reply("error_code=Auth\nmessage=denied")));
            Assert.Equal(NocErrorCode.Auth, client.Vpn.NocErrorCode.Value);
            Assert.Equal(ConnectionStatus.Failed, client.Vpn.Status.Value);
            Assert.Contains("denied", Assert.Single(client.History.Histories).Message);
            Assert.Empty(client.Notices);

            // An unrecognized code maps to NocErrorCode.Unknown and, unlike Auth, adds one notice
            // carrying the message.
            Assert.False(client.Vpn.ApplyNocReply(key, CoreClient.Reply("error_code=E42\nmessage=maintenance")));
            Assert.Equal(NocErrorCode.Unknown, client.Vpn.NocErrorCode.Value);
            Assert.Contains("maintenance", Assert.Single(client.Notices).Message);

            // A reply without error_code returns true. con_hash, target_ip, last_con_date and
            // this_con_address are stored as ConHash, VpnAddress, LastConnDate and ThisConAddress,
            // checked through a freshly loaded RasKeySetting.
            Assert.True(client.Vpn.ApplyNocReply(key, CoreClient.Reply("con_hash=hash2\ntarget_ip=10.0.0.1\nlast_con_date=20240506\nthis_con_address=203.0.113.5")));
            var loaded = Assert.Single(new RasKeySetting(client.Data).RasKeys);
            Assert.Equal(("hash2", "10.0.0.1", "20240506", "203.0.113.5"), (loaded.Noc.ConHash, loaded.Noc.VpnAddress, loaded.Noc.LastConnDate, loaded.Noc.ThisConAddress));
        }

        [Fact]
        public async Task ConnectTriesTheNocPortThatAnsweredLastFirstThenTheOtherAndFails()
        {
            using var nocs = new HangUpPorts();
            using var client = new CoreClient();
            // The secondary port answered the key's init.
            client.InstallKey(systemNoc: nocs.SystemNoc);

            await client.Vpn.ConnectAsync(true);

            // Distinct keeps first-seen order, so [1, 0] means port 1 was tried first and port 0
            // only later; repeat attempts on a port collapse.
            Assert.Equal([1, 0], nocs.Order.Distinct());
            // Once both ports fail, the test expects a Failed status, one Failure history, one
            // notice and monitoring switched off.
            Assert.Equal(ConnectionStatus.Failed, client.Vpn.Status.Value);
            Assert.Equal(HistoryEvents.Failure, Assert.Single(client.History.Histories).Event);
            Assert.Single(client.Notices);
            Assert.False(client.Vpn.IsMonitoring.Value);
        }

        [Fact]
        public void EachVpnTypeSendsItsTunnelRequests()
        {
            using var client = new CoreClient();
            client.InstallKey();
            var key = client.Keys.SelectedRasKey.Value!;
            // This address becomes the WireGuard endpoint and the OpenVPN VpnAddress below.
            key.Noc.VpnAddress = "10.0.0.1";
            client.Setting.UseProxy.Value = true;
            client.Setting.ProxySettings.Value = new ProxyConfig { Host = "proxy.local", Port = 3128 };
            client.Setting.UseBlockLocal.Value = true;
            // Reply values are percent-encoded: %2B and %3D decode to + and =, so the config holds
            // SERVERKEY+=.
            var reply = CoreClient.Reply("wg_address=10.8.0.2/32\nwg_server_pubkey=SERVERKEY%2B%3D\nvpn_port=1194");

            // Auto expands to all four types in this order; an explicit type gives only itself.
            Assert.Equal([VpnType.OpenVpn, VpnType.OpenVpnTun, VpnType.WireGuard, VpnType.IKEv2], VpnConnection.TunnelOrder(VpnType.Auto));
            Assert.Equal([VpnType.IKEv2], VpnConnection.TunnelOrder(VpnType.IKEv2));

            var wg = Assert.IsType<WgConnectRequest>(Assert.Single(client.Vpn.CreateTunnelRequests(VpnType.WireGuard, key, reply)));
            var conf = File.ReadAllText(wg.ConfigFilePath);
            Assert.Contains("PrivateKey = " + key.Keypair!.Private, conf);
            Assert.Contains("PublicKey = SERVERKEY+=", conf);
            // The endpoint uses port 51820, not the reply's vpn_port 1194, which goes only to
            // OpenVPN.
            Assert.Contains("Endpoint = 10.0.0.1:51820", conf);

            var ovpn = client.Vpn.CreateTunnelRequests(VpnType.OpenVpn, key, reply);
            // The OpenVPN list starts with adding the PKCS12 file for the key's RasSeq, followed
            // by the OvpnRequest.
            Assert.Equal(client.Vpn.GetPkcs12Path(key.RasSeq), Assert.IsType<AddPkcs12Request>(ovpn[0]).Path);
            var tap = Assert.IsType<OvpnRequest>(ovpn[1]);
            // Plain OpenVpn has UseTun false. The address comes from the key, the port from
            // vpn_port, and block-local and proxy from the settings.
            Assert.Equal((false, "10.0.0.1", 1194, true, "proxy.local"), (tap.UseTun, tap.VpnAddress, tap.VpnPort, tap.BlockLocal, tap.Proxy?.Host));
            Assert.True(File.Exists(tap.ConfPath));
            // OpenVpnTun builds the same list, except that UseTun is true.
            Assert.True(Assert.IsType<OvpnRequest>(client.Vpn.CreateTunnelRequests(VpnType.OpenVpnTun, key, reply)[1]).UseTun);

            var ikev2 = client.Vpn.CreateTunnelRequests(VpnType.IKEv2, key, reply);
            // ^1 is the last request: IKEv2 ends by running rasdial.
            Assert.Equal("rasdial", Assert.IsType<CommandRequest>(ikev2[^1]).Command);
        }

        [Fact]
        public void WrittenHistoryIsListedAgain()
        {
            using var client = new CoreClient();
            var viewed = 0;
            client.History.Histories.CollectionChanged += (_, _) => viewed++;
            client.History.Write("2002", "Osaka office", "接続", "WireGuard");

            // One Write raises exactly one CollectionChanged on the listed histories.
            Assert.Equal(1, viewed);
            // A fresh HistoryService over the same data finds the entry, so it was stored.
            var history = Assert.Single(new HistoryService(client.Data).Histories);
            Assert.Equal(("2002", "Osaka office", "接続", "WireGuard"), (history.RasSeq, history.RasDesc, history.Event, history.Message));
        }

        [Fact]
        public async Task WordSentWithLocalProcClientReachesCliProc()
        {
            using var client = new CoreClient();
            var main = client.Main();
            var keyScreen = new List<string>();
            client.KeyService.LocalProc.Subscribe(x => keyScreen.Add(x!.Proc));
            client.Proc.Start();

            var sent = false;
            // The server may not be listening yet, so sending is retried up to 50 times at 100 ms,
            // about 5 seconds in total.
            for (var i = 0; i < 50 && !sent; i++)
            {
                sent = LocalProcClient.SendProc("connect");
                if (!sent) await Task.Delay(100);
            }
            Assert.True(sent);
            // Delivery is asynchronous, so CLIProc is polled with the same limit.
            for (var i = 0; i < 50 && main.CLIProc.Value is null; i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal("connect", main.CLIProc.Value?.Proc);
            // The same word also reaches the key service's LocalProc subscriber, once.
            Assert.Equal(["connect"], keyScreen);
        }
    }
}
