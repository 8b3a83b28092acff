/*
 * The constructor picks a free loopback port, starts the listener and launches a background loop
 * that serves requests until Dispose. Dispose stops the listener, which makes the pending
 * GetContextAsync throw and ends the loop. Handler can be replaced at any time, and the next
 * request uses the new one.
 */
using System.Net;
using System.Net.Sockets;
using ALTEVEL.Core.Models;
using ALTEVEL.Core.Models.Infrastructure;

namespace ALTEVEL.Tests.Portal
{
    /// <summary>
    /// The portal on loopback for a test: each request is answered by Handler with a status and a
    /// JSON body. Setting() writes the client's settings file pointing at it.
    /// </summary>
    public sealed class PortalServer : IDisposable
    {
        private readonly HttpListener listener = new();

        public string BaseAddress { get; }

        /// <summary>
        /// Until a test sets Handler, every request gets 404 with an empty body.
        /// </summary>
        public Func<HttpListenerRequest, string, (int Status, string Body)> Handler { get; set; } = (_, _) => (404, "");

        public PortalServer()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            _ = Task.Run(LoopAsync);
        }

        public AocSetting Setting(IDataPath dataPath)
        {
            var path = Path.Combine(dataPath.UserDataDir.FullName, AocSetting.FileName);
            // Only base_address is written, into AocSetting.FileName in the user data folder.
            File.WriteAllText(path, $"{{\"base_address\": \"{BaseAddress}\"}}");
            return AocSetting.Load(path);
        }

        private async Task LoopAsync()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // This throws once Dispose stops the listener, and the loop returns.
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                using var reader = new StreamReader(context.Request.InputStream);
                // The whole body is read as text before Handler runs, so handlers can match on
                // request contents.
                var (status, body) = Handler(context.Request, await reader.ReadToEndAsync());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = System.Text.Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                // Close sends the response to the client.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
