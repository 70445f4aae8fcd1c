// Stand-in for the web service the client uploads to (Syncer → HttpUtil), which cannot be had
// here. It listens on 127.0.0.1:8090 (App.config's Url) and answers the two calls Syncer makes
// with the Result<T> JSON that Syncer reads: Code 200 on success, another Code otherwise.
// GET /index stands for the page after login: its calltuboc://tcctoken/ link carries a new token.
// Any other GET is a file under files/ beside this one (drivers, update.xml), or 404.
using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

string files = Path.Combine(Path.GetDirectoryName(SourceFile()), "files");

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
    if (path == "GET /index")
    {
        string link = "calltuboc://tcctoken/" + Guid.NewGuid().ToString("N");
        Reply(ctx, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(
            "<!DOCTYPE html><html><body><a href=\"" + link + "\">测色</a></body></html>"));
        continue;
    }
    if (path != "POST /api/c/colorimeter/v2/syncProductInfosByDevice" && path != "GET /api/c/user/getInfo")
    {
        string file = Path.Combine(files, ctx.Request.Url.LocalPath.TrimStart('/'));
        if (path.StartsWith("GET ") && File.Exists(file))
        {
            Reply(ctx, "application/octet-stream", File.ReadAllBytes(file));
            continue;
        }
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
    Reply(ctx, "application/json", JsonSerializer.SerializeToUtf8Bytes(reply));
}

static void Reply(HttpListenerContext ctx, string contentType, byte[] buffer)
{
    ctx.Response.ContentType = contentType;
    ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
    ctx.Response.Close();
}

static string SourceFile([CallerFilePath] string path = "") => path;
