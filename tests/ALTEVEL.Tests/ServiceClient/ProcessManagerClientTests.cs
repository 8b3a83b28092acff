using System.IO.Pipes;
using ALTEVEL.Core.Service.Client;

namespace ALTEVEL.Tests.ServiceClient
{
    public class ProcessManagerClientTests
    {
        [Fact]
        public async Task RequestsTravelThroughTheServicePipe()
        {
            // No server yet: the timeout ends the wait.
            Assert.Throws<TimeoutException>(() => ProcessManagerClient.Send("{}", 300));

            var server = ServicePipe.ServeAsync(2, request => request.Exec().AsTask());

            var syncResult = new CommandRequest("echo", "sync").Request();
            var asyncResult = await CommandRequest.ExecAsAdminAsync("echo", "async");
            await server;

            Assert.Equal("sync", syncResult.Stdout!.Trim());
            Assert.Equal("async", asyncResult.Stdout!.Trim());
        }
    }

    /// <summary>
    /// The service's side of its pipe for a test.
    /// </summary>
    internal static class ServicePipe
    {
        /// <summary>
        /// Serves count requests as ProcessManagerService does: one JSON line in, one result line
        /// out, the result given by answer.
        /// </summary>
        public static Task ServeAsync(int count, Func<ActionRequest, Task<ActionResult>> answer)
        {
            return Task.Run(async () =>
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                var token = cts.Token;
                for (var i = 0; i < count; i++)
                {
                    await using var pipe = new NamedPipeServerStream(ProcessManagerClient.PipeName, PipeDirection.InOut, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(token);
                    using var sr = new StreamReader(pipe, leaveOpen: true);
                    var result = await answer(ActionFactory.DeserializeAction(await sr.ReadLineAsync(token) ?? ""));
                    await using var sw = new StreamWriter(pipe, leaveOpen: true);
                    await sw.WriteLineAsync(result.JsonString);
                    await sw.FlushAsync();
                }
            });
        }
    }
}
