using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;

namespace brabetia
{
    /// <summary>
    /// Fetches the breakout target list, a JSON object of LboItem by name, from url and hands it
    /// to the callback. download is the timer callback; after stop it does nothing.
    /// </summary>
    public class Downloader : Loggable
    {
        static readonly HttpClient client = new HttpClient();

        readonly string url;
        readonly Action<IReadOnlyCollection<KeyValuePair<string, LboItem>>> callback;
        readonly CancellationTokenSource cts = new CancellationTokenSource();

        public Downloader(string url, Action<IReadOnlyCollection<KeyValuePair<string, LboItem>>> callback)
        {
            this.url = url;
            this.callback = callback;
        }

        /// <summary>
        /// Runs on a timer thread, so every failure is logged here and goes no further.
        /// </summary>
        public void download(object? state)
        {
            try
            {
                if (cts.IsCancellationRequested)
                {
                    return;
                }

                string json = client.GetStringAsync(url, cts.Token).GetAwaiter().GetResult();
                var targets = JsonSerializer.Deserialize<Dictionary<string, LboItem>>(json);
                if (targets == null || cts.IsCancellationRequested)
                {
                    return;
                }

                callback(targets);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                log("Download of breakout targets stopped.");
            }
            catch (Exception e)
            {
                log(String.Format("Download of breakout targets from {0} failed: {1}", url, e), LogLevel.Warn);
            }
        }

        public void stop()
        {
            cts.Cancel();
        }
    }
}
