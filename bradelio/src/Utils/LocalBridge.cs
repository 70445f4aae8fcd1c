using System;
using System.Collections.Generic;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace bradelio.Utils
{
    /// <summary>
    /// 本地桥(Native Messaging 替代方案) - WebSocket 版
    /// ---------------------------------------------------
    ///   - 网页 → 程序:发 JSON 指令帧 {"cmd":"measure",...}
    ///   - 程序 → 网页:推送测量结果帧
    /// 另外:
    ///   - HTTP GET /health 健康检查
    ///   - 多端口并发 Bind:一个实例可额外开端口给 HTTPS 页面直连
    ///
    /// Private Network Access (PNA):从 HTTPS 页面访问 127.0.0.1 时,
    /// 同时处理 OPTIONS(带 Access-Control-Allow-Private-Network: true)
    /// 和 WebSocket 升级请求。
    /// </summary>
    public class LocalBridge
    {
        /// <summary>
        /// Keyed by port; an entry exists only while that listener runs, and AcceptLoop removes its
        /// own entry when it stops.
        /// </summary>
        private readonly Dictionary<int, HttpListener> listeners = new Dictionary<int, HttpListener>();
        private readonly List<Client> clients = new List<Client>();
        private readonly object gate = new object();
        /// <summary>
        /// Binding a fifth port first evicts an idle one, or fails if all four have open clients.
        /// </summary>
        private const int MaxPorts = 4;

        // 由宿主在启动时填充
        public Func<string> OnMeasureRequested;   // 返回测量结果 JSON
        public Action<string, string> Log;        // 日志回调
        public Func<string> OnHealthRequested;    // 返回健康检查 JSON
        /// <summary>
        /// Compared case-insensitively with the request's Origin header; while this is null, every
        /// request that carries an Origin gets 403.
        /// </summary>
        public string AllowedOrigin;              // 本服务网页的来源,如 https://host

        /// <summary>
        /// One accepted WebSocket; Port records which listener accepted it, so eviction can tell
        /// whether a port is still in use.
        /// </summary>
        private class Client
        {
            public WebSocket Ws;
            public int Port;
            /// <summary>
            /// Serializes sends to this socket, since Pump replies and Broadcast can write at the
            /// same time and a WebSocket allows only one send at a time.
            /// </summary>
            public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>绑指定端口并开始监听。多端口可共存(HTTPS 页面直连)。</summary>
        public bool Bind(int port)
        {
            // Ports below 1024 are rejected, so port 80 returns false with a log entry.
            if (port < 1024 || port > 65535)
            {
                Log?.Invoke($"端口 {port} 不在允许范围(1024-65535)", "#E6A23C");
                return false;
            }
            lock (gate)
            {
                // Binding a port that is already listening succeeds without doing anything.
                if (listeners.ContainsKey(port)) return true;
                // 回收一个没有活动客户端的旧端口
                if (listeners.Count >= MaxPorts && !EvictIdlePortLocked())
                {
                    Log?.Invoke("已达最大监听端口数且都在使用中", "#E6A23C");
                    return false;
                }

                var listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                try { listener.Start(); }
                catch (Exception ex)
                {
                    Log?.Invoke($"端口 {port} 绑定失败：{ex.Message}", "#E6A23C");
                    return false;
                }
                // Registered only after Start succeeds, so a failed bind leaves no entry behind.
                listeners[port] = listener;
                Task.Run(() => AcceptLoop(listener, port));   // 不 await,并行接受
            }
            Log?.Invoke($"已在 127.0.0.1:{port} 监听，网页可直连", "Green");
            return true;
        }

        /// <summary>找一个没有客户端的监听端口回收(返回是否成功回收)。</summary>
        private bool EvictIdlePortLocked()
        {
            // Takes the first port, in dictionary order, with no client in the Open state;
            // returning right after Remove keeps the loop from enumerating the changed dictionary.
            foreach (var kv in listeners)
            {
                bool hasClient = false;
                foreach (var c in clients)
                {
                    if (c.Port == kv.Key && c.Ws.State == WebSocketState.Open)
                    {
                        hasClient = true;
                        break;
                    }
                }
                if (!hasClient)
                {
                    listeners.Remove(kv.Key);
                    // Closing the listener makes its pending GetContextAsync throw, which ends
                    // that port's AcceptLoop.
                    try { kv.Value.Close(); } catch { }
                    Log?.Invoke($"回收空闲端口 {kv.Key}", "#E6A23C");
                    return true;
                }
            }
            return false;
        }

        /// <summary>每个端口独立接受循环:新连接到来先升级到 WebSocket。</summary>
        private async Task AcceptLoop(HttpListener listener, int port)
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await listener.GetContextAsync();
                }
                catch
                {
                    // Reached once eviction or Stop closes the listener.
                    break;
                }

                // Not awaited, so a long WebSocket session does not block accepting the next
                // request on this port.
                Task.Run(() => Handle(ctx, port));   // 每连接独立 Task,失败不影响其它连接
            }
            // 退出前清理登记(防止端口被占用却没监听)
            lock (gate)
            {
                // The identity check keeps a loop whose listener was already evicted from removing
                // a newer listener later bound to the same port.
                if (listeners.TryGetValue(port, out var cur) && cur == listener)
                {
                    listeners.Remove(port);
                }
            }
        }

        /// <summary>处理一个 HTTP 连接:
        /// 1) OPTIONS 预检(PNA + CORS)
        /// 2) 路由 /health, /ws
        /// 3) /ws 走 WebSocket,其它走 404</summary>
        private async Task Handle(HttpListenerContext ctx, int port)
        {
            try
            {
                // Requests without an Origin header pass; with one, it must match AllowedOrigin.
                string origin = ctx.Request.Headers["Origin"];

                // 浏览器总会带上 Origin:别的网站的网页一律拒绝(不带 Origin 的本机程序照常)
                if (!string.IsNullOrEmpty(origin) && !string.Equals(origin, AllowedOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    ctx.Response.StatusCode = 403;
                    ctx.Response.Close();
                    return;
                }

                // ---- CORS 预检 & PNA ----
                if (ctx.Request.HttpMethod == "OPTIONS")
                {
                    // Answers the preflight a browser sends before an HTTPS page reaches loopback;
                    // the private-network header lets that preflight succeed.
                    AddCors(ctx.Response, origin);
                    ctx.Response.AddHeader("Access-Control-Allow-Private-Network", "true");
                    ctx.Response.StatusCode = 204;
                    ctx.Response.Close();
                    return;
                }

                string path = ctx.Request.Url.AbsolutePath;

                if (path == "/ws")
                {
                    // A plain request to /ws without upgrade headers gets 400.
                    if (!ctx.Request.IsWebSocketRequest)
                    {
                        ctx.Response.StatusCode = 400;
                        ctx.Response.Close();
                        return;
                    }

                    var wsCtx = await ctx.AcceptWebSocketAsync(subProtocol: null);
                    var client = new Client { Ws = wsCtx.WebSocket, Port = port };
                    // Added under gate because eviction, Broadcast and Stop read the list from
                    // other tasks.
                    lock (gate) { clients.Add(client); }
                    Log?.Invoke($"网页已连接" + (string.IsNullOrEmpty(origin) ? "" : $"（{origin}）"), "Green");

                    // Awaits the whole session, so this Handle task lives as long as the
                    // connection.
                    await Pump(client);
                    return;
                }

                if (path == "/health")
                {
                    AddCors(ctx.Response, origin);
                    ctx.Response.ContentType = "application/json";
                    // With no callback set, health returns a fixed ok object.
                    byte[] buf = Encoding.UTF8.GetBytes(OnHealthRequested != null ? OnHealthRequested() : "{\"ok\":true}");
                    await ctx.Response.OutputStream.WriteAsync(buf, 0, buf.Length);
                    ctx.Response.Close();
                    return;
                }

                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
            catch (Exception)
            {
                try { ctx.Response.Abort(); } catch { }
            }
        }

        /// <summary>
        /// Called only after the Origin check, so origin is either empty, giving "*", or equal to
        /// AllowedOrigin.
        /// </summary>
        private static void AddCors(HttpListenerResponse res, string origin)
        {
            // 用精确来源回显;若拿不到则 "*"
            res.AddHeader("Access-Control-Allow-Origin", string.IsNullOrEmpty(origin) ? "*" : origin);
            res.AddHeader("Access-Control-Allow-Headers", "*");
            res.AddHeader("Access-Control-Allow-Methods", "GET,OPTIONS");
        }

        /// <summary>收包循环:解析 {"cmd":"measure"} 等指令并分发。</summary>
        private async Task Pump(Client client)
        {
            // Reused for every frame; longer messages arrive in chunks of up to 4096 bytes that
            // are appended until EndOfMessage.
            var buf = new byte[4096];
            try
            {
                while (client.Ws.State == WebSocketState.Open)
                {
                    var sb = new StringBuilder();
                    while (true)
                    {
                        var r = await client.Ws.ReceiveAsync(new ArraySegment<byte>(buf), System.Threading.CancellationToken.None);
                        // A close frame ends the session through the finally block.
                        if (r.MessageType == WebSocketMessageType.Close) return;
                        sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                        if (r.EndOfMessage) break;
                    }

                    // Commands are handled one at a time, so a second measure request waits until
                    // the first reply is sent.
                    string cmd = ParseCommand(sb.ToString());
                    if (cmd == "measure")
                    {
                        // With no handler set, a measure command gets no reply.
                        if (OnMeasureRequested != null)
                        {
                            string result = OnMeasureRequested();
                            await SendAsync(client, result);
                        }
                    }
                    else
                    {
                        // Anything else, including text that is not JSON or has neither key, gets
                        // an unknown-command error frame.
                        await SendAsync(client, "{\"type\":\"error\",\"error\":\"unknown-command\"}");
                    }
                }
            }
            catch (Exception) { }
            finally
            {
                // Removed first so Broadcast stops picking this client while it is closed.
                lock (gate) { clients.Remove(client); }
                try
                {
                    if (client.Ws.State == WebSocketState.Open)
                    {
                        // The two-second timeout keeps a peer that never answers the close from
                        // holding this task.
                        var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2));
                        await client.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cts.Token);
                    }
                }
                catch { }
                try { client.Ws.Dispose(); } catch { }
                // A SendAsync still waiting on this lock then gets ObjectDisposedException and
                // returns quietly.
                client.SendLock.Dispose();
            }
        }

        /// <summary>向所有已连接客户端广播一条文本帧。</summary>
        public void Broadcast(string json)
        {
            List<Client> snap;
            lock (gate) { snap = new List<Client>(clients); }
            // Sends start without being awaited, so Broadcast returns before delivery and one slow
            // client does not delay the rest; failures are handled in SendAsync.
            foreach (var c in snap) SendAsync(c, json);
        }

        private static string ParseCommand(string text)
        {
            try
            {
                var j = JObject.Parse(text);
                // Reads "cmd" and falls back to "type", so {"type":"measure"} also yields measure;
                // a missing key yields an empty string.
                return (string)(j["cmd"] ?? j["type"]) ?? "";
            }
            catch
            {
                return "";
            }
        }

        private async Task SendAsync(Client client, string json)
        {
            var buf = Encoding.UTF8.GetBytes(json);
            try
            {
                // Returns without sending if Pump's cleanup has already disposed the lock.
                await client.SendLock.WaitAsync();
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                if (client.Ws.State == WebSocketState.Open)
                {
                    await client.Ws.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true,
                        System.Threading.CancellationToken.None);
                }
            }
            catch (Exception)
            {
                // A failed send drops the client and aborts its socket, which ends its Pump
                // receive as well.
                lock (gate) { clients.Remove(client); }
                try { client.Ws.Abort(); } catch { }
            }
            finally
            {
                // Guarded because the lock may be disposed while this send is in flight.
                try { client.SendLock.Release(); } catch { }
            }
        }

        public void Stop()
        {
            List<HttpListener> snapListeners;
            List<Client> snapClients;
            lock (gate)
            {
                // Both collections are copied and cleared under gate, then shut down outside it so
                // the lock is not held during socket and listener teardown.
                snapListeners = new List<HttpListener>(listeners.Values);
                snapClients = new List<Client>(clients);
                listeners.Clear();
                clients.Clear();
            }
            foreach (var c in snapClients)
            {
                // Aborting makes each Pump's pending receive throw, so those sessions run their
                // own cleanup.
                try { c.Ws.Abort(); } catch { }
                try { c.Ws.Dispose(); } catch { }
            }
            foreach (var l in snapListeners)
            {
                try { l.Close(); } catch { }
            }
        }
    }
}
