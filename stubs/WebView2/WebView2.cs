// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.WinForms / .Core): the Edge runtime
// cannot exist here. Only the members MainForm uses. It serves the HTML given to NavigateToString
// on http://127.0.0.1:PORT/ (PORT from the environment variable CALVENIA_WEBVIEW_PORT, default
// 5088) with a script that gives the page window.chrome.webview, so any browser in the lab drives
// the window. Plain endpoints for scripts and tests:
//   POST /post                 body = the page's message (as chrome.webview.postMessage sends it)
//   GET  /messages?since=N     JSON array [{seq, data}] of what PostWebMessageAsJson sent, from seq N
// Messages sent before a page connects are kept for it.
using System.Net;
using System.Text;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
                Console.WriteLine("WebView2 (sustituto): página servida en " + CoreWebView2.Url);
                Invalidate();
            }
            return Task.CompletedTask;
        }

        public void NavigateToString(string html)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 no está inicializado.");
            CoreWebView2.SetPage(html);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string text = CoreWebView2 == null
                ? "Iniciando interfaz..."
                : "Interfaz servida en " + CoreWebView2.Url + "\nÁbrela en un navegador del laboratorio.";
            TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, Color.FromArgb(30, 41, 59),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, object? options)
        {
            if (!string.IsNullOrWhiteSpace(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        private readonly bool _isString;

        internal CoreWebView2WebMessageReceivedEventArgs(string message, bool isString)
        {
            _message = message;
            _isString = isString;
        }

        /// <summary>As WebView2: throws when the page posted something other than a string.</summary>
        public string TryGetWebMessageAsString() =>
            _isString ? _message : throw new ArgumentException("El mensaje web no es una cadena.");
    }

    public sealed class CoreWebView2
    {
        private const string Bridge = """
            <script>
            (function () {
              var listeners = [], since = 0;
              window.chrome = window.chrome || {};
              window.chrome.webview = {
                postMessage: function (m) {
                  var isString = typeof m === 'string';
                  fetch('/post', { method: 'POST', headers: { 'X-WebMessage-String': isString ? '1' : '0' },
                                   body: isString ? m : JSON.stringify(m) });
                },
                addEventListener: function (t, f) { if (t === 'message') listeners.push(f); },
                removeEventListener: function (t, f) { listeners = listeners.filter(function (x) { return x !== f; }); }
              };
              function poll() {
                fetch('/messages?since=' + since).then(function (r) { return r.json(); }).then(function (list) {
                  list.forEach(function (m) {
                    since = m.seq + 1;
                    listeners.forEach(function (f) { try { f({ data: m.data }); } catch (e) { console.error(e); } });
                  });
                }).catch(function () {}).then(function () { setTimeout(poll, 150); });
              }
              poll();
            })();
            </script>
            """;

        private readonly HttpListener _listener = new();
        private readonly SynchronizationContext? _uiContext;
        private readonly List<string> _sent = new();
        private string _page = "";

        public CoreWebView2Settings Settings { get; } = new();
        public string Url { get; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        internal CoreWebView2(SynchronizationContext? uiContext)
        {
            _uiContext = uiContext;
            int port = int.TryParse(Environment.GetEnvironmentVariable("CALVENIA_WEBVIEW_PORT"), out var p) ? p : 5088;
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = ServeAsync();
        }

        internal void SetPage(string html)
        {
            int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            _page = head >= 0 ? html.Insert(head + 6, Bridge) : Bridge + html;
        }

        public void PostWebMessageAsJson(string json)
        {
            lock (_sent) _sent.Add(json);
        }

        internal void Close()
        {
            try { _listener.Close(); } catch (ObjectDisposedException) { }
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, "text/plain", ex.Message); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url!.AbsolutePath;
            if (req.HttpMethod == "GET" && path == "/")
            {
                Reply(ctx, 200, "text/html; charset=utf-8", _page);
            }
            else if (req.HttpMethod == "POST" && path == "/post")
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var args = new CoreWebView2WebMessageReceivedEventArgs(body, req.Headers["X-WebMessage-String"] != "0");
                if (_uiContext != null) _uiContext.Post(_ => WebMessageReceived?.Invoke(this, args), null);
                else WebMessageReceived?.Invoke(this, args);
                Reply(ctx, 204, "text/plain", "");
            }
            else if (req.HttpMethod == "GET" && path == "/messages")
            {
                int since = int.TryParse(req.QueryString["since"], out var s) ? Math.Max(0, s) : 0;
                var sb = new StringBuilder("[");
                lock (_sent)
                {
                    for (int i = since; i < _sent.Count; i++)
                        sb.Append(i > since ? "," : "").Append("{\"seq\":").Append(i).Append(",\"data\":").Append(_sent[i]).Append('}');
                }
                Reply(ctx, 200, "application/json", sb.Append(']').ToString());
            }
            else
            {
                Reply(ctx, 404, "text/plain", "No encontrado");
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.Headers["Cache-Control"] = "no-store";
            if (status != 204) ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
