/*
 * Serves a JSON target list from a local HTTP listener and checks that a Downloader hands the
 * parsed entries to its callback. A background task answers each request: it returns the JSON at
 * /lbo.json and 404 at any other path. It also counts requests, so the test can show that stop()
 * prevents later fetches. The steps run in order: a failed fetch, a good fetch, then stop followed
 * by one more download.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using brabetia;

namespace ALTEVEL.Tests.Brabetia
{
    public class DownloaderTests
    {
        const string Targets = "{\"example\": {\"ips\": [\"192.0.2.0/24\"], \"domains\": [\"example.com\"]}}";

        [Fact]
        public void DownloadHandsServedTargetsToCallbackAndNothingAfterStop()
        {
            // Binding to port 0 lets the system choose a free port; the listener is stopped at
            // once so that HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            int requests = 0;
            _ = Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    var c = await http.GetContextAsync();
                    // The count is raised on the server task and read on the test thread, hence
                    // Interlocked.
                    Interlocked.Increment(ref requests);
                    if (c.Request.Url!.AbsolutePath == "/lbo.json")
                    {
                        byte[] body = Encoding.UTF8.GetBytes(Targets);
                        c.Response.ContentType = "application/json";
                        await c.Response.OutputStream.WriteAsync(body);
                    }
                    else
                    {
                        c.Response.StatusCode = 404;
                    }
                    // Closing the response sends it; without this the client would keep waiting.
                    c.Response.Close();
                }
            });

            // Each callback call appends one collection, so got.Count counts the calls.
            var got = new List<IReadOnlyCollection<KeyValuePair<string, LboItem>>>();

            // A failed fetch is logged on the timer thread, hands nothing on and does not throw.
            new Downloader($"http://127.0.0.1:{port}/missing.json", got.Add).download(null);
            Assert.Empty(got);

            var downloader = new Downloader($"http://127.0.0.1:{port}/lbo.json", got.Add);
            downloader.download(null);
            // The outer Single means exactly one call; the inner Single means one name/item pair,
            // deconstructed into key and value.
            var (name, item) = Assert.Single(Assert.Single(got));
            Assert.Equal("example", name);
            Assert.Equal(new[] { "192.0.2.0/24" }, item.IPs);
            Assert.Equal(new[] { "example.com" }, item.Domains);

            downloader.stop();
            downloader.download(null);
            Assert.Single(got);
            // The two requests are the missing fetch and the lbo fetch, so the download after stop
            // sent none.
            Assert.Equal(2, requests);
        }
    }
}
