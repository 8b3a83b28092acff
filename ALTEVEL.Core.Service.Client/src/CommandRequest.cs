/*
 * Runs an external command, either here through Exec or through the process manager through
 * Request, and reports the outcome as a CommandResult. Exec fills the shared startInfo, starts the
 * process and writes InputData to its standard input. It then either waits for the exit and
 * collects both output streams, or, when ReceiveDataAsync is set, returns just after the start. In
 * that mode an output handler keeps recent lines in buff and uses them to classify a connection
 * reset into a numbered error.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using NLog;

namespace ALTEVEL.Core.Service.Client;

public class CommandRequest : ActionRequest
{
    public override ActionType Action => ActionType.Command;

    public string Command { get; }

    public IList<string> Args { get; } = new List<string>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IList<string>? InputData { get; set; }

    /// <summary>
    /// Milliseconds Exec waits for the exit before killing the process tree; zero or less waits
    /// with no limit, and the value is not used when ReceiveDataAsync is set.
    /// </summary>
    public int Timeout { get; set; } = 3000;

    /// <summary>
    /// When true, Exec returns right after the start, so Stdout, Stderr and ExitCode stay unset.
    /// </summary>
    public bool ReceiveDataAsync { get; set; }

    /// <summary>
    /// Set to false to keep InputData values out of the log line written before they are sent.
    /// </summary>
    public bool LogInputs { get; set; } = true;


    private readonly ProcessStartInfo startInfo = new()
    {
        CreateNoWindow = true,
        UseShellExecute = false,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        RedirectStandardInput = true
    };

    public CommandRequest(string command, params string[] args)
    {
        Command = command;
        // An empty params array keeps the default empty list.
        if (args.Length > 0) Args = args;
    }

    [JsonConstructor]
    public CommandRequest(string command, IList<string> args)
    {
        Command = command;
        Args = args;
    }


    public override CommandResult Request()
    {
        var response = ProcessManagerClient.Send(JsonString, 3000);
        // A reply that deserializes to null becomes a NotSupportedException.
        return JsonSerializer.Deserialize<CommandResult>(response) ?? throw new NotSupportedException();
    }

    public override async ValueTask<ActionResult> Exec()
    {
        var process = new Process();
        try
        {
            startInfo.FileName = Command;

            foreach (var arg in Args) startInfo.ArgumentList.Add(arg);

            process.StartInfo = startInfo;

            if (ReceiveDataAsync)
            {
                process.OutputDataReceived += (sender, e) =>
                {
                    // A null line marks the end of stdout, so the history is dropped and the
                    // process closed.
                    if (e.Data is null)
                    {
                        buff.Clear();
                        logger.Info("Disconnection Received");
                        process?.Close();
                        return;
                    }

                    if (e.Data.Contains("MANAGEMENT: CMD 'state'"))
                        logger.Debug(e.Data);
                    else
                        logger.Info(e.Data);


                    // Removing a line only when more than 100 are held lets buff reach 101: at 101
                    // lines the next one removes one and adds one, staying at 101.
                    if (buff.Count > 100) buff.Dequeue();
                    buff.Enqueue(e.Data);

                    try
                    {
                        // A completed initialization empties the history, so a later reset is
                        // judged only by lines after that point.
                        if (e.Data.Contains("Initialization Sequence Completed")) buff.Clear();


                        // If no TCP connection was seen the error is sys.124. With TCP but no
                        // proxy CONNECT it is sys.125. With a CONNECT, a proxy reply and an
                        // HTTP/1.x 200 line it is sys.126, and with a CONNECT otherwise it is
                        // sys.127.
                        if (e.Data.Contains("Connection reset"))
                        {
                            if (buff.Any(x => x.Contains("TCP connection established")))
                            {
                                if (buff.Any(x => x.Contains("Send to HTTP proxy: 'CONNECT")))
                                {
                                    if (buff.Any(x => x.Contains("HTTP proxy returned:")) &&
                                        buff.Any(x => httpOkPattern.IsMatch(x)))
                                        throw new Exception("sys.126 VPN Connection error occurred.");
                                    throw new Exception("sys.127 VPN Connection error occurred.");
                                }

                                throw new Exception("sys.125 VPN Connection error occurred.");
                            }

                            throw new Exception("sys.124 VPN Connection error occurred.");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex);
                        buff.Clear();
                        process?.Close();
                    }
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            else
            {
                process.Start();
            }

            // Each input is written as its own line after a 500 ms pause and flushed at once.
            if (InputData?.Count > 0)
            {
                if (LogInputs)
                    logger.Info("CommandProcess started. RedirectStandardInput:{0} {1}",
                        process.StartInfo.RedirectStandardInput, string.Join(',', InputData));
                foreach (var input in InputData)
                {
                    await Task.Delay(500); // 입력 사이의 지연
                    await process.StandardInput.WriteLineAsync(input);
                    await process.StandardInput.FlushAsync();
                }
            }

            var result = new CommandResult();
            result.Pid = process.Id;

            var exit = true;
            if (!ReceiveDataAsync)
            {
                // Both streams are read while the command runs, so output beyond the pipe buffer does not block it.
                var stdout = process.StandardOutput.ReadToEndAsync();
                var stderr = process.StandardError.ReadToEndAsync();
                // Example: with Timeout 3000 and a command that runs 5 s, the token cancels at 3 s
                // and exit becomes false, so the process and its children are killed.
                if (Timeout > 0)
                    using (var cts = new CancellationTokenSource())
                    {
                        cts.CancelAfter(Timeout);
                        try
                        {
                            await process.WaitForExitAsync(cts.Token);
                            exit = true;
                        }
                        catch (OperationCanceledException)
                        {
                            exit = false;
                        }
                    }
                else
                    await process.WaitForExitAsync();

                if (!exit) process.Kill(true);
                // This wait makes ExitCode readable on both the normal and the killed path.
                await process.WaitForExitAsync();
                result.ExitCode = process.ExitCode;
                logger.Info($"CommandProcess exit. {exit} exitcode : {result.ExitCode} , timeout = {Timeout}");
                result.Stdout = await stdout;
                result.Stderr = await stderr;
            }


            logger.Info($"CommandProcess exec successful. command:{process.StartInfo.FileName} " +
                        $"Arguments:{string.Join(' ', process.StartInfo.ArgumentList)} timeout:{Timeout} exit:{exit} pid:{process.Id}\n" +
                        $"stdout:\n{result.Stdout}\n" +
                        $"stderr:\n{result.Stderr}\n" +
                        $"result:\n");
            // In ReceiveDataAsync mode the process stays open, because the output handler still
            // uses it and closes it itself.
            if (!ReceiveDataAsync) process?.Close();
            return result;
        }
        catch (Exception ex)
        {
            // Any failure, including a failed start, is returned as ResultCode 90 with the message
            // and full exception text.
            logger.Error(ex, "CommandRequest.Exec error. {0} {1}", process.StartInfo.FileName, process.StartInfo.Arguments);
            var failResult = new CommandResult { ResultCode = 90, Message = ex.Message, Exception = ex.ToString() };
            process?.Close();
            return failResult;
        }
    }

    private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    private readonly Queue<string> buff = new(100);
    /// <summary>
    /// Matches 'HTTP/1.0 200' or 'HTTP/1.1 200' anywhere in a buffered line.
    /// </summary>
    private static readonly Regex httpOkPattern = new("HTTP/1\\.[01] 200");

    /// <summary>
    /// Hands the request to RequestAsync instead of Exec and throws any non-zero ResultCode as an
    /// Exception carrying the result's Message.
    /// </summary>
    public static async Task<CommandResult> ExecAsAdminAsync(string command, params string[] args)
    {
        var r = new CommandRequest(command, args);
        logger.Info("request:{0}", r);
        var result = await r.RequestAsync<CommandResult>();
        if (result.ResultCode != 0) throw new Exception(result.Message);
        return result;
    }
}
