/*
 * Tests for HttpUtil.PostAsyncJson. A 2xx reply gives Ok with its status and body, and the request
 * carries the JSON and the extra headers. A 503 gives not-Ok with the status and its reason phrase
 * as the body. A port with no listener gives StatusCode 0.
 */
using System.Text;
using bradelio.Utils;
using System.Threading.Tasks;
using Xunit;

namespace Tests.Client
{
    public class HttpUtilTests
    {
        [Fact]
        public async Task PostAsyncJson_ReturnsTheBodyOfA2xx()
        {
            string received = null;
            using var server = new TestServer(ctx =>
            {
                // The body and the Authorization header are joined into one string, so one
                // assertion checks both.
                received = new System.IO.StreamReader(ctx.Request.InputStream).ReadToEnd() + ctx.Request.Headers["Authorization"];
                byte[] body = Encoding.UTF8.GetBytes("{\"code\":200}");
                ctx.Response.OutputStream.Write(body, 0, body.Length);
            });

            var result = await HttpUtil.PostAsyncJson(server.Url + "api", "{\"a\":1}",
                new System.Collections.Generic.Dictionary<string, string> { { "Authorization", "token" } });

            Assert.True(result.Ok);
            Assert.Equal(200, result.StatusCode);
            Assert.Equal("{\"code\":200}", result.Body);
            Assert.Equal("{\"a\":1}token", received);
        }

        [Fact]
        public async Task PostAsyncJson_ReportsA5xxOrNoServerAsNotOk()
        {
            using var server = new TestServer(ctx => ctx.Response.StatusCode = 503);

            var failed = await HttpUtil.PostAsyncJson(server.Url + "api", "{}");
            Assert.False(failed.Ok);
            Assert.Equal(503, failed.StatusCode);
            Assert.Equal("HTTP 503 Service Unavailable", failed.Body);

            // FreePort releases the port it finds, so nothing listens there and the connection
            // fails instead of getting a reply.
            var unreachable = await HttpUtil.PostAsyncJson("http://127.0.0.1:" + TestServer.FreePort() + "/api", "{}");
            Assert.False(unreachable.Ok);
            Assert.Equal(0, unreachable.StatusCode);
        }
    }
}
