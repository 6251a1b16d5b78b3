/*
 * Runs a one-shot HTTP listener on a loopback port that receives the browser's OAuth redirect and
 * hands back the raw query string. The constructor picks a free loopback port and registers
 * RedirectUri as the listener prefix. WaitForCallbackAsync then starts the listener and waits for
 * one request, giving up on timeout or caller cancellation. It answers the browser with a success
 * or failure page and stops the listener again. Dispose closes the listener for good.
 * OAuthBrowserResult is a settable holder for the values IOAuthBrowserResult exposes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GmailBackupTool.Common.Helpers;

namespace GmailBackupTool.OAuth
{
    /// <summary>
    /// Plain mutable implementation of IOAuthBrowserResult; it does no validation, so any
    /// combination of values can be set.
    /// </summary>
    public sealed class OAuthBrowserResult : IOAuthBrowserResult
    {
        public bool Success { get; set; }
        public string Code { get; set; }
        public string RedirectUrl { get; set; }
        public string ErrorMessage { get; set; }
        public bool FallbackToSystemBrowser { get; set; }
    }

    internal sealed class LocalCallbackServer : IDisposable
    {
        private readonly HttpListener _listener;
        private bool _disposed;

        public int Port { get; }
        public string RedirectUri => $"http://127.0.0.1:{Port}/";

        public LocalCallbackServer()
        {
            Port      = FindFreePort();
            _listener = new HttpListener();
            _listener.Prefixes.Add(RedirectUri);
        }

        /// <summary>
        /// Returns the request's query string including its leading '?', for example
        /// "?code=abc&amp;scope=x", or an empty string if the request had none.
        /// </summary>
        public async Task<string> WaitForCallbackAsync(int timeoutSeconds = 300, CancellationToken token = default)
        {
            _listener.Start();

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                // The linked source fires on whichever comes first: the caller's token or the
                // timeout, which defaults to 300 seconds (five minutes).
                cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                var ct = cts.Token;

                try
                {
                    var contextTask = _listener.GetContextAsync();
                    // An infinite delay tied to the linked token acts as a task that completes
                    // only when cancellation or the timeout fires, so WhenAny can race it against
                    // the incoming request.
                    var cancelTask  = Task.Delay(Timeout.Infinite, ct);

                    var completed = await Task.WhenAny(contextTask, cancelTask)
                                              .ConfigureAwait(false);

                    if (completed == cancelTask)
                    {
                        // If the caller cancelled, this throws OperationCanceledException; only
                        // when the caller's token is still live is the cause taken to be the
                        // timeout.
                        token.ThrowIfCancellationRequested();
                        throw new TimeoutException(
                            $"Google sign-in timed out after {timeoutSeconds} seconds. " +
                            "Please try again.");
                    }

                    var context = await contextTask.ConfigureAwait(false);
                    var query   = context.Request.Url?.Query ?? string.Empty;

                    // The browser is answered before the query is returned, so the user sees a
                    // result page even though the caller has not yet parsed the query.
                    await SendBrowserResponseAsync(context, query).ConfigureAwait(false);

                    return query;
                }
                finally
                {
                    // Stopping in finally ensures no further requests are accepted after one
                    // callback, a timeout or a cancellation; errors from Stop are ignored so they
                    // cannot hide the result or the original exception.
                    try { _listener.Stop(); } catch { }
                }
            }
        }

        private static async Task SendBrowserResponseAsync(
            HttpListenerContext context, string query)
        {
            // The page is chosen by a plain substring test: "?code=abc" gets the success page,
            // while "?error=access_denied" gets the failure page.
            string html = query.Contains("code=")
                ? SuccessHtml()
                : ErrorHtml();

            var bytes = Encoding.UTF8.GetBytes(html);
            // Write failures, such as the browser tab closing early, are swallowed so the
            // already-received query is still returned to the caller.
            try
            {
                context.Response.ContentType     = "text/html; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.StatusCode      = 200;
                await context.Response.OutputStream
                             .WriteAsync(bytes, 0, bytes.Length)
                             .ConfigureAwait(false);
            }
            catch { }
            finally
            {
                // Closing the output stream completes the HTTP response, so the browser stops
                // waiting.
                try { context.Response.OutputStream.Close(); } catch { }
            }
        }

        /// <summary>
        /// Static page shown in the browser tab once a code has arrived; it tells the user to
        /// return to the app.
        /// </summary>
        private static string SuccessHtml() =>
            "<!DOCTYPE html>\n" +
            "<html>\n" +
            "<head>\n" +
            "  <meta charset='utf-8'/>\n" +
            "  <title>Sign-in successful — GmailBackupTool</title>\n" +
            "  <style>\n" +
            "    * { box-sizing: border-box; margin: 0; padding: 0; }\n" +
            "    body {\n" +
            "      font-family: Arial, Helvetica, sans-serif;\n" +
            "      background: #f0f4f9;\n" +
            "      display: flex; align-items: center; justify-content: center;\n" +
            "      min-height: 100vh;\n" +
            "    }\n" +
            "    .card {\n" +
            "      background: #fff;\n" +
            "      border-radius: 16px;\n" +
            "      padding: 48px 56px;\n" +
            "      text-align: center;\n" +
            "      box-shadow: 0 4px 32px rgba(0,0,0,.10);\n" +
            "      max-width: 420px; width: 100%;\n" +
            "    }\n" +
            "    .icon  { font-size: 56px; margin-bottom: 20px; }\n" +
            "    h1     { color: #1a2e45; font-size: 22px; font-weight: 700; margin-bottom: 10px; }\n" +
            "    p      { color: #5f7a99; font-size: 14px; line-height: 1.6; }\n" +
            "  </style>\n" +
            "</head>\n" +
            "<body>\n" +
            "  <div class='card'>\n" +
            "    <div class='icon'>✅</div>\n" +
            "    <h1>Sign-in successful!</h1>\n" +
            "    <p>You can close this browser tab and return to GmailBackupTool.</p>\n" +
            "  </div>\n" +
            "</body>\n" +
            "</html>";

        /// <summary>
        /// Same layout as the success page, but with a red heading, a cross icon and a retry
        /// message.
        /// </summary>
        private static string ErrorHtml() =>
            "<!DOCTYPE html>\n" +
            "<html>\n" +
            "<head>\n" +
            "  <meta charset='utf-8'/>\n" +
            "  <title>Sign-in failed — GmailBackupTool</title>\n" +
            "  <style>\n" +
            "    * { box-sizing: border-box; margin: 0; padding: 0; }\n" +
            "    body {\n" +
            "      font-family: Arial, Helvetica, sans-serif;\n" +
            "      background: #f0f4f9;\n" +
            "      display: flex; align-items: center; justify-content: center;\n" +
            "      min-height: 100vh;\n" +
            "    }\n" +
            "    .card {\n" +
            "      background: #fff;\n" +
            "      border-radius: 16px;\n" +
            "      padding: 48px 56px;\n" +
            "      text-align: center;\n" +
            "      box-shadow: 0 4px 32px rgba(0,0,0,.10);\n" +
            "      max-width: 420px; width: 100%;\n" +
            "    }\n" +
            "    .icon  { font-size: 56px; margin-bottom: 20px; }\n" +
            "    h1     { color: #c0392b; font-size: 22px; font-weight: 700; margin-bottom: 10px; }\n" +
            "    p      { color: #5f7a99; font-size: 14px; line-height: 1.6; }\n" +
            "  </style>\n" +
            "</head>\n" +
            "<body>\n" +
            "  <div class='card'>\n" +
            "    <div class='icon'>❌</div>\n" +
            "    <h1>Sign-in failed</h1>\n" +
            "    <p>Please close this tab and try again inside the app.</p>\n" +
            "  </div>\n" +
            "</body>\n" +
            "</html>";

        /// <summary>
        /// Binding to port 0 lets the OS assign a free loopback port; the port is read and then
        /// released so HttpListener can bind it.
        /// </summary>
        private static int FindFreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Idempotent: the flag makes repeat calls no-ops, and cleanup errors are ignored so
        /// Dispose never throws from here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try
            {
                if (_listener.IsListening) _listener.Stop();
                _listener.Close();
            }
            catch { }
        }
    }
}
