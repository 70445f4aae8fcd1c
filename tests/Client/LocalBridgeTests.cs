/*
 * Tests for LocalBridge, bound to a free loopback port with one allowed origin and fixed health
 * and measure replies. Over HTTP, /health answers with CORS headers, a preflight gets 204 with the
 * private-network header, other paths get 404 and a foreign origin gets 403. Over the WebSocket
 * /ws, commands are answered, an unknown command gets an error object and broadcasts arrive. Bind
 * refuses ports below 1024.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using bradelio.Utils;
using Xunit;

namespace Tests.Client
{
    public sealed class LocalBridgeTests : IDisposable
    {
        private readonly LocalBridge bridge = new LocalBridge
        {
            AllowedOrigin = "https://page.example",
            OnHealthRequested = () => "{\"bridge\":true}",
            OnMeasureRequested = () => "{\"type\":\"measure-response\"}",
        };
        private readonly List<string> log = new List<string>();
        private readonly int port = TestServer.FreePort();
        private readonly HttpClient http = new HttpClient();

        public LocalBridgeTests()
        {
            bridge.Log = (text, color) => log.Add(text);
            // Bind reports success as a bool, and every test needs a listening bridge, so a failed
            // bind stops the test here.
            Assert.True(bridge.Bind(port));
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so each bridge stops before the next one binds
            // its own port.
            bridge.Stop();
        }

        private string Url(string path)
        {
            return "http://127.0.0.1:" + port + path;
        }

        [Fact]
        public async Task Health_AndPreflight_AndOtherPaths()
        {
            var health = new HttpRequestMessage(HttpMethod.Get, Url("/health"));
            health.Headers.Add("Origin", "https://page.example");
            HttpResponseMessage response = await http.SendAsync(health);
            Assert.Equal("{\"bridge\":true}", await response.Content.ReadAsStringAsync());
            Assert.Equal("https://page.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            // The preflight carries no Origin header and is still answered with 204.
            response = await http.SendAsync(new HttpRequestMessage(HttpMethod.Options, Url("/ws")));
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(Url("/other"))).StatusCode);

            // A page of another site is refused.
            var foreign = new HttpRequestMessage(HttpMethod.Get, Url("/health"));
            foreign.Headers.Add("Origin", "https://other.example");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(foreign)).StatusCode);
        }

        [Fact]
        public async Task WebSocket_AnswersCommandsAndReceivesBroadcasts()
        {
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Origin", "https://page.example");
            await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ws"), CancellationToken.None);

            // A measure command is answered with OnMeasureRequested's string unchanged.
            Assert.Equal("{\"type\":\"measure-response\"}", await Exchange(ws, "{\"cmd\":\"measure\"}"));
            // A command the bridge does not know is answered with an error object rather than by
            // closing the socket.
            Assert.Equal("{\"type\":\"error\",\"error\":\"unknown-command\"}", await Exchange(ws, "{\"cmd\":\"reboot\"}"));
            Assert.Contains(log, l => l.StartsWith("网页已连接"));

            // A broadcast reaches the page that is already connected, with no command from the
            // page.
            bridge.Broadcast("{\"type\":\"instrument-push\"}");
            Assert.Equal("{\"type\":\"instrument-push\"}", await Receive(ws));

            // A page of another site can neither connect nor measure.
            using var foreign = new ClientWebSocket();
            foreign.Options.SetRequestHeader("Origin", "https://other.example");
            // The foreign origin is refused during the handshake, which ClientWebSocket reports as
            // a WebSocketException.
            await Assert.ThrowsAsync<WebSocketException>(() =>
                foreign.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ws"), CancellationToken.None));
        }

        [Fact]
        public void Bind_RefusesAPortBelow1024()
        {
            // The port is checked before binding: 1023 gives false and a log line, even on a
            // bridge that is already bound.
            Assert.False(bridge.Bind(1023));
            Assert.Contains(log, l => l.StartsWith("端口 1023 不在允许范围"));
        }

        private static async Task<string> Exchange(ClientWebSocket ws, string command)
        {
            await ws.SendAsync(Encoding.UTF8.GetBytes(command), WebSocketMessageType.Text, true, CancellationToken.None);
            return await Receive(ws);
        }

        /// <summary>
        /// Reads a single frame of at most 4096 bytes, which is enough for these short replies. The
        /// ten-second token makes a missing reply end the test with a cancellation instead of
        /// waiting forever.
        /// </summary>
        private static async Task<string> Receive(ClientWebSocket ws)
        {
            var buffer = new byte[4096];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, timeout.Token);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
    }
}
