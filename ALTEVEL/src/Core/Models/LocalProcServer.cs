/*
 * Listens on the named pipe that LocalProcClient also names, reading one line per connection on a
 * background task and putting each trimmed, non-blank line on Received. Start launches the loop;
 * Dispose cancels the token, which ends a pending wait or read and so ends the loop.
 */
using System.IO.Pipes;
using System.Reactive.Subjects;
using NLog;

namespace ALTEVEL.Core.Models
{
    /// <summary>
    /// The running client's end of the command-line pipe: one word per connection, each put on
    /// Received. The client app calls Start once.
    /// </summary>
    public class LocalProcServer : IDisposable
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly Subject<ProcRecievedEventArgs> received = new();
        private readonly CancellationTokenSource cts = new();
        private Task? loop;

        public IObservable<ProcRecievedEventArgs> Received => received;

        public void Start()
        {
            // A repeated Start keeps the loop already running rather than starting a second
            // listener on the same name.
            loop ??= Task.Run(ListenAsync);
        }

        private async Task ListenAsync()
        {
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    // A new server stream is made for each connection, with one instance allowed.
                    // It is disposed at the end of each pass, which frees the name for the next
                    // wait.
                    await using var pipe = new NamedPipeServerStream(LocalProcClient.PipeName, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync(cts.Token);
                    using var reader = new StreamReader(pipe);
                    var proc = (await reader.ReadLineAsync(cts.Token))?.Trim();
                    if (!string.IsNullOrEmpty(proc))
                    {
                        logger.Info("Proc received. proc:{0}", proc);
                        received.OnNext(new ProcRecievedEventArgs(proc));
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from Dispose, so the loop stops instead of retrying.
                    break;
                }
                catch (Exception ex)
                {
                    logger.Warn(ex, "LocalProcServer error.");
                    // The pause keeps a failure that repeats from spinning the loop without a
                    // break.
                    await Task.Delay(1000);
                }
            }
        }

        public void Dispose()
        {
            cts.Cancel();
            received.Dispose();
        }
    }
}
