using System.IO.Pipes;
using ALTEVEL.Core.Enums;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;
using ALTEVEL.Tests.Part002;
using ALTEVEL.Tests.Portal;

namespace ALTEVEL.Tests.DnsFilter
{
    /// <summary>
    /// Tests that use the service's DoH status pipe name run one after another.
    /// </summary>
    [CollectionDefinition("DohPipe", DisableParallelization = true)]
    public class DohPipeCollection
    {
    }

    [Collection("DohPipe")]
    public class DohStatusTests
    {
        [Theory]
        [InlineData("Active", false, DohStatus.Running)]
        [InlineData("Ready", false, DohStatus.Running)]
        [InlineData("NotConnected", true, DohStatus.AgDoh)]
        [InlineData("DnsSettingInvalid", false, DohStatus.Error)]
        [InlineData("InvalidRemoteAddress", false, DohStatus.Error)]
        [InlineData("InvalidNic", false, DohStatus.Error)]
        [InlineData("FeatureDisabled", false, DohStatus.Query)]
        [InlineData("ServiceUnavailable", false, DohStatus.Query)]
        [InlineData("NotConnected", false, DohStatus.Query)]
        [InlineData("OutOfService", false, DohStatus.Query)]
        [InlineData("TmpDisabled", false, DohStatus.Off)]
        [InlineData("ByOtherClient", false, DohStatus.Off)]
        [InlineData("DohSuspended", false, DohStatus.Off)]
        [InlineData("garbage", false, DohStatus.Off)]
        public void EachServiceLineGivesItsHomeScreenValue(string line, bool underAg, DohStatus expected)
        {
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
                    await using var pipe = new NamedPipeServerStream(DohStatusPipeClient.PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    using var reader = new StreamReader(pipe, leaveOpen: true);
                    lock (requests)
                    {
                        requests.Add(reader.ReadLine());
                    }
                    await using var writer = new StreamWriter(pipe, leaveOpen: true);
                    await writer.WriteLineAsync("InvalidNic");
                    await writer.WriteLineAsync("True");
                    await writer.FlushAsync();
                }
            });

            var answer = await DohStatusPipeClient.RequestAsync(true, 5000);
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
            var service = new DnsFilterSettingService(data, new TestPlatform());
            Assert.False(File.Exists(Path.Combine(DnsFilterSettingService.DnsFilterDirectory, "config.json")));

            await service.RefreshStatusAsync(true);

            Assert.Equal(DohStatus.NotSet, service.DnsFilteringStatus.Value);
            Assert.False(service.HasAnyDnsFilteringData.Value);
            Assert.False(service.IsUnderAg.Value);
        }

        [Fact]
        public async Task DiagnosticsReportTheFailedCheckAndTheTotal()
        {
            using var data = new TempDataPath();
            using var portal = new PortalServer { Handler = (_, _) => (500, "") };
            var diag = new DiagService(new AocUserHttpClient(portal.Setting(data)));
            DiagResult? total = null;
            using var subscription = diag.Total.Subscribe(x => total = x);

            await diag.DiagAsync();

            Assert.False(diag.AOC.Value!.IsSuccess);
            // The portal's host name (here its loopback address) resolves.
            Assert.True(diag.DNS.Value!.IsSuccess);
            Assert.False(total!.IsSuccess);
            Assert.Contains(diag.AOC.Value.Message, total.Message);

            diag.ResetResult();
            Assert.Null(diag.AOC.Value);
            Assert.Null(total);
        }
    }

    internal sealed class TestPlatform : IPlatformInfo
    {
        public string ClientVersion => "1.0.0";
        public string PlatformName => "Test";
        public string OsName => "Test";
        public string OsVersion => "1";
        /// <summary>
        /// Stands for the embedded browser: the end address it reaches, given the start and end.
        /// </summary>
        public Func<string, string, string?> Browser { get; set; } = (_, _) => null;
        public Task<string?> OpenUrlByEmbeddedBrowserAsync(string startUrl, string endUrl) => Task.FromResult(Browser(startUrl, endUrl));
        public string? GetBrowserWarning() => null;
    }
}
