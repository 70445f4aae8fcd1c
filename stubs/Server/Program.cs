// Stand-in for the web service the client uploads to (Syncer → HttpUtil), which cannot be had
// here. It listens on 127.0.0.1:8090 (App.config's Url) and answers the two calls Syncer makes
// with the Result<T> JSON that Syncer reads: Code 200 on success, another Code otherwise.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:8090/");
listener.Start();
Console.WriteLine("web service stand-in listening on http://127.0.0.1:8090/");

while (true)
{
    HttpListenerContext ctx = listener.GetContext();
    string token = ctx.Request.Headers["Authorization"];
    string path = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
    object reply;
    if (path != "POST /api/c/colorimeter/v2/syncProductInfosByDevice" && path != "GET /api/c/user/getInfo")
    {
        ctx.Response.StatusCode = 404;
        ctx.Response.Close();
        continue;
    }
    if (string.IsNullOrWhiteSpace(token))
    {
        reply = new { code = 401, message = "no token", data = path.StartsWith("GET") ? null : (object)false };
    }
    else if (path.StartsWith("GET"))
    {
        reply = new { code = 200, message = "ok", data = new { id = 1, nickName = "user", token } };
    }
    else
    {
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        try
        {
            using (JsonDocument.Parse(body)) { }
            Console.WriteLine("upload from " + token + ": " + body);
            reply = new { code = 200, message = "ok", data = true };
        }
        catch (JsonException)
        {
            reply = new { code = 400, message = "body is not JSON", data = false };
        }
    }
    byte[] buffer = JsonSerializer.SerializeToUtf8Bytes(reply);
    ctx.Response.ContentType = "application/json";
    ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
    ctx.Response.Close();
}
