/*
 * Opens a login window hosting WebView2, loads startUrl and waits until the browser tries to
 * navigate to a URL beginning with endUrl, then returns that URL, or null if the user closes the
 * window first. Every request carries the version header, and pop-ups are loaded in the same view.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ALTEVEL.Win.Client.Views
{
    public class WebView2Browser : IBrowser
    {
        private readonly string userDataDir;
        private readonly string aeVersion;

        public WebView2Browser(string userDataDir, string aeVersion)
        {
            this.userDataDir = userDataDir;
            this.aeVersion = aeVersion;
        }

        public async Task<string> InvokeAsync(string startUrl, string endUrl)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            var browserView = new WebView2();

            // Starts unreleased so InvokeAsync waits until the end URL is reached or the window
            // closes.
            var signal = new SemaphoreSlim(0, 1);
            string result = null;

            // Navigation to startUrl waits until the core is ready, so the header filter is in
            // place for the first request.
            browserView.CoreWebView2InitializationCompleted += (s, e) =>
            {
                browserView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
                browserView.CoreWebView2.WebResourceRequested += (a, h) =>
                {
                    h.Request.Headers.SetHeader("X-ALTEVEL-Version", aeVersion);
                };
                browserView.Source = new(startUrl);
            };
            browserView.NavigationStarting += (s, e) =>
            {
                if (e.Uri.StartsWith(endUrl))
                {
                    e.Cancel = true;
                    result = e.Uri;
                    signal.Release();
                }
            };

            var window = new Window()
            {
                Width = 700,
                Height = 625,
                Title = "Login",
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = browserView,
            };
            // When the user closes the window, the wait ends with no result, so null is returned.
            window.Closing += (s, e) =>
            {
                signal.Release();
            };
            window.Show();

            var options = new CoreWebView2EnvironmentOptions
            {
                AllowSingleSignOnUsingOSPrimaryAccount = true
            };

            var env = await CoreWebView2Environment.CreateAsync(null, userDataDir, options);
            await browserView.EnsureCoreWebView2Async(env);
            
            // New windows are suppressed and their URL is opened in this view instead.
            browserView.CoreWebView2.NewWindowRequested += (s, e) =>
            {
                e.Handled = true;
                browserView.Source = new(e.Uri);
            };

            browserView.CoreWebView2.Settings.AreDevToolsEnabled = false;

            window.Activate();

            await signal.WaitAsync();

            window.Close();

            return result;
        }
    }
}
