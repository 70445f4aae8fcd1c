using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using bradelio.Utils;
using Xunit;

namespace Tests.Client
{
    public sealed class LocalBridgeTests : IDisposable
    {
        private readonly LocalBridge bridge = new LocalBridge
        {
            OnHealthRequested = () => "{\"bridge\":true}",
            OnMeasureRequested = () => "{\"type\":\"measure-response\"}",
        };
        private readonly List<string> log = new List<string>();
        private readonly int port = TestServer.FreePort();
        private readonly HttpClient http = new HttpClient();

        public LocalBridgeTests()
        {
            bridge.Log = (text, color) => log.Add(text);
            Assert.True(bridge.Bind(port));
        }

        public void Dispose()
        {
            bridge.Stop();
        }

        private string Url(string path)
        {
            return "http://127.0.0.1:" + port + path;
        }

        [Fact]
        public void Health_AndPreflight_AndOtherPaths()
        {
            var health = new HttpRequestMessage(HttpMethod.Get, Url("/health"));
            health.Headers.Add("Origin", "https://page.example");
            HttpResponseMessage response = http.Send(health);
            Assert.Equal("{\"bridge\":true}", response.Content.ReadAsStringAsync().Result);
            Assert.Equal("https://page.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

            response = http.Send(new HttpRequestMessage(HttpMethod.Options, Url("/ws")));
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Private-Network").Single());

            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync(Url("/other")).Result.StatusCode);
        }

        [Fact]
        public void WebSocket_AnswersCommandsAndReceivesBroadcasts()
        {
            using var ws = new ClientWebSocket();
            ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + "/ws"), CancellationToken.None).Wait();

            Assert.Equal("{\"type\":\"measure-response\"}", Exchange(ws, "{\"cmd\":\"measure\"}"));
            Assert.Equal("{\"type\":\"error\",\"error\":\"unknown-command\"}", Exchange(ws, "{\"cmd\":\"reboot\"}"));
            Assert.Contains(log, l => l.StartsWith("网页已连接"));

            bridge.Broadcast("{\"type\":\"instrument-push\"}");
            Assert.Equal("{\"type\":\"instrument-push\"}", Receive(ws));
        }

        [Fact]
        public void Bind_RefusesAPortBelow1024()
        {
            Assert.False(bridge.Bind(1023));
            Assert.Contains(log, l => l.StartsWith("端口 1023 不在允许范围"));
        }

        private static string Exchange(ClientWebSocket ws, string command)
        {
            ws.SendAsync(Encoding.UTF8.GetBytes(command), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            return Receive(ws);
        }

        private static string Receive(ClientWebSocket ws)
        {
            var buffer = new byte[4096];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            WebSocketReceiveResult result = ws.ReceiveAsync(buffer, timeout.Token).Result;
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }
    }
}
