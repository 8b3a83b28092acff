using System.IO.Pipes;
using System.Text.Json;

namespace ALTEVEL.Core.Service.Client;

/// <summary>
/// Client side of the service's (ProcessManagerService) pipe. Writes the JSON as one line and
/// reads the result as one line.
/// </summary>
public static class ProcessManagerClient
{
    public const string PipeName = "vclt_processmanager_ipc";

    /// <summary>
    /// timeoutMs covers everything from connecting to receiving the response. Exceeding it
    /// throws TimeoutException.
    /// </summary>
    public static string Send(string json, int timeoutMs)
    {
        return ExchangeAsync(json, timeoutMs).GetAwaiter().GetResult();
    }

    public static async Task<TResult> SendAsync<TResult>(string json, int timeoutMs)
    {
        var retstr = await ExchangeAsync(json, timeoutMs).ConfigureAwait(false);
        return JsonSerializer.Deserialize<TResult>(retstr) ?? throw new InvalidDataException("Response is null.");
    }

    private static async Task<string> ExchangeAsync(string json, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cts.Token).ConfigureAwait(false);

            using (var sw = new StreamWriter(pipe, leaveOpen: true))
            {
                await sw.WriteLineAsync(json.AsMemory(), cts.Token).ConfigureAwait(false);
                await sw.FlushAsync(cts.Token).ConfigureAwait(false);
            }

            using var sr = new StreamReader(pipe, leaveOpen: true);
            return await sr.ReadLineAsync(cts.Token).ConfigureAwait(false)
                ?? throw new InvalidDataException("Response string is empty.");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException($"No response from {PipeName} within {timeoutMs} ms.");
        }
    }
}
