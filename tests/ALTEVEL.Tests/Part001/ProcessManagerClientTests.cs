using System.IO.Pipes;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.Part001
{
    public class ProcessManagerClientTests
    {
        [Fact]
        public async Task RequestsTravelThroughTheServicePipe()
        {
            // No server yet: the timeout ends the wait.
            Assert.Throws<TimeoutException>(() => ProcessManagerClient.Send("{}", 300));

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Serves two requests as ProcessManagerService does: one JSON line in, one result line out.
            var server = Task.Run(async () =>
            {
                for (var i = 0; i < 2; i++)
                {
                    await using var pipe = new NamedPipeServerStream(ProcessManagerClient.PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    using var sr = new StreamReader(pipe, leaveOpen: true);
                    var request = ActionFactory.DeserializeAction(await sr.ReadLineAsync(cts.Token) ?? "");
                    var result = await request.Exec();
                    await using var sw = new StreamWriter(pipe, leaveOpen: true);
                    await sw.WriteLineAsync(result.JsonString);
                    await sw.FlushAsync();
                }
            });

            var syncResult = new CommandRequest("echo", "sync").Request();
            var asyncResult = await CommandRequest.ExecAsAdminAsync("echo", "async");
            await server;

            Assert.Equal("sync", syncResult.Stdout!.Trim());
            Assert.Equal("async", asyncResult.Stdout!.Trim());
        }
    }
}
