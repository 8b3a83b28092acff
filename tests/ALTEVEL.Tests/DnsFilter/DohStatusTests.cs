/*
 * Tests how the DoH service's status reaches the home screen. Map turns a status line plus the
 * under-AG flag into a DohStatus. RequestAsync writes one request line to a named pipe and reads
 * two lines back: the status and the flag. A service on the pipe is faked here. RefreshStatusAsync
 * and DiagService are checked with no DNS filter setting and with a failing portal.
 */
using System.IO.Pipes;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Core;
using ALTEVEL.Tests.Updater;
using ALTEVEL.Tests.Portal;

namespace ALTEVEL.Tests.DnsFilter
{
    public class DohStatusTests
    {
        [Theory]
        [InlineData("Active", false, DohStatus.Running)]
        [InlineData("Ready", true, DohStatus.AgDoh)]
        // Under AG an error or a query stays, so that the home screen shows it.
        [InlineData("InvalidNic", true, DohStatus.Error)]
        [InlineData("NotConnected", false, DohStatus.Query)]
        [InlineData("garbage", false, DohStatus.Off)]
        public void EachServiceLineGivesItsHomeScreenValue(string line, bool underAg, DohStatus expected)
        {
            // Map is a pure function, so each row checks one pairing; an unknown line maps to Off.
            Assert.Equal(expected, DohStatusPipeClient.Map(line, underAg));
        }

        [Fact]
        public async Task ThePipeGivesTheServiceStatusAndUnderAg()
        {
            // Pipe names are machine-wide: every connection is answered and its request kept.
            var requests = new List<string?>();
            using var cts = new CancellationTokenSource();
            var server = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    // A server stream serves one client, so a new one is created on each pass; 1
                    // allows a single instance of this pipe name at a time.
                    await using var pipe = new NamedPipeServerStream(DohStatusPipeClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    // leaveOpen keeps the pipe open when the reader is disposed, so the writer
                    // below can still reply on it.
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    lock (requests)
                    {
                        // Only the first line is read; the test expects it to be True when
                        // RequestAsync is called with true.
                        requests.Add(reader.ReadLine());
                    }
                    await using var writer = new StreamWriter(pipe, leaveOpen: true);
                    // The reply is two lines, the status and then the under-AG flag, which
                    // RequestAsync returns as the pair checked below.
                    await writer.WriteLineAsync("InvalidNic");
                    await writer.WriteLineAsync("True");
                    await writer.FlushAsync();
                }
            });

            var answer = await DohStatusPipeClient.RequestAsync(true, 5000);
            // Cancelling ends the fake service, so the later request with no listener gets no
            // answer.
            cts.Cancel();
            try
            {
                await server;
            }
            catch (OperationCanceledException)
            {
                // The server loop may end at its wait or at its loop test.
            }

            Assert.Contains("True", requests);
            Assert.Equal(("InvalidNic", true), answer);
            // No service on the pipe: no answer, which the home screen shows as BackendUnavailable.
            Assert.Null(await DohStatusPipeClient.RequestAsync(false, 500));
        }

        [Fact]
        public async Task WithoutADnsFilterSettingTheStatusIsNotSet()
        {
            using var data = new TempDataPath();
            var service = new DnsFilterSettingService(data, new TestPlatform(), new NotifyService());
            // DnsFilterDirectory is static and not under the temporary data path, so the test only
            // proceeds when that machine-wide folder holds no config.json.
            Assert.False(File.Exists(Path.Combine(DnsFilterSettingService.DnsFilterDirectory, "config.json")));

            await service.RefreshStatusAsync(true);

            // With no setting, the status is NotSet and both flags stay false, even though true
            // was passed to RefreshStatusAsync.
            Assert.Equal(DohStatus.NotSet, service.DnsFilteringStatus.Value);
            Assert.False(service.HasAnyDnsFilteringData.Value);
            Assert.False(service.IsUnderAg.Value);
        }

        [Fact]
        public async Task DiagnosticsReportTheFailedCheckAndTheTotal()
        {
            using var data = new TempDataPath();
            // The fake portal answers every path with 500, so the portal check must fail.
            using var portal = new PortalServer { Handler = (_, _) => (500, "") };
            var diag = new DiagService(new AocUserHttpClient(portal.Setting(data)));
            DiagResult? total = null;
            // Total is captured through a subscription so that the later reset can be seen to push
            // null.
            using var subscription = diag.Total.Subscribe(x => total = x);

            await diag.DiagAsync();

            Assert.False(diag.AOC.Value!.IsSuccess);
            // The portal's host name (here its loopback address) resolves.
            Assert.True(diag.DNS.Value!.IsSuccess);
            Assert.False(total!.IsSuccess);
            // The total carries the failed check's message, so the user sees which check failed.
            Assert.Contains(diag.AOC.Value.Message, total.Message);

            diag.ResetResult();
            Assert.Null(diag.AOC.Value);
            // ResetResult clears each check and also pushes null to the Total subscribers.
            Assert.Null(total);
        }
    }
}
