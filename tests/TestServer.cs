/*
 * HttpListener on a loopback URL whose port comes from FreePort. A background loop counts each
 * request, lets the handler fill the response, then closes it. Dispose closes the listener, which
 * makes the pending GetContextAsync throw and so ends the loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Tests
{
    /// <summary>A listener on a free loopback port that answers each request with the handler's reply.</summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public int Requests;
        public readonly string Url;

        public TestServer(Action<HttpListenerContext> handler)
        {
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    // The count goes up before the handler writes the reply, so a test that has
                    // awaited its client call already sees it.
                    Requests++;
                    handler(ctx);
                    // Handlers only set a status or write a body; closing here sends the reply,
                    // even an empty one.
                    ctx.Response.Close();
                }
            });
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port, which is read back and then
        /// released for the caller.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
