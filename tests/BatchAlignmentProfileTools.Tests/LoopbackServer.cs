/*
 * Serves HTTP on a free loopback port for the licensing tests. The constructor finds a port,
 * starts an HttpListener on it and runs a background loop for the requests. The loop records each
 * request path in Requests and writes back the status and body that the respond function picks.
 * Dispose closes the listener, which ends the loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace BatchAlignmentProfileTools.Tests
{
    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers each request from a function of its path and
    /// body; it stands in for the vendor's licence and update servers, which tests never reach.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(Func<string, string, (int Status, string Body)> respond)
        {
            // Binding to port 0 makes the OS assign a free port; the probe is then stopped so the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once the listener is closed, and that is how the loop
                    // exits after Dispose.
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // Locked because the loop runs on a pool thread while the tests read the list.
                    lock (Requests) Requests.Add(context.Request.Url.AbsolutePath);
                    // The body is URL-decoded, so form fields such as the licence key can be
                    // matched as plain text.
                    var (status, reply) = respond(context.Request.Url.AbsolutePath, WebUtility.UrlDecode(body));
                    byte[] bytes = Encoding.UTF8.GetBytes(reply);
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
        }

        public string BaseUrl { get; }
        public List<string> Requests { get; } = new List<string>();

        public void Dispose() => _listener.Close();
    }
}
