// Stand-in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms and .Core), which
// needs Windows' Edge runtime. It hands the page on to Debian's Chromium, headless, over the
// DevTools protocol: the page's frames are painted in the control, its clicks and keys go to the
// page, window.chrome.webview.postMessage reaches WebMessageReceived, and requests for the
// monaco-editor package's files on a CDN are answered from the copy npm installed beside this file.
// Only the members that ExtraButtons calls are here.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder { get; private set; }

        /// <summary>
        /// The browserExecutableFolder argument is ignored and this stub always starts the chromium
        /// found on the path, whereas WebView2 loads its runtime from that folder when one is
        /// given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) =>
            Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        /// <summary>
        /// The bridge script runs JSON.stringify on any non-string message, so this returns that
        /// JSON text; WebView2 instead throws an ArgumentException when the page posted something
        /// other than a string.
        /// </summary>
        public string TryGetWebMessageAsString() => message;
    }

    public class CoreWebView2
    {
        readonly Microsoft.Web.WebView2.WinForms.WebView2 owner;
        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner) { this.owner = owner; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        internal void OnWebMessage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));

        public void NavigateToString(string htmlContent) =>
            owner.Navigate("data:text/html;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        const string Bridge = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: function (m) { " +
            "__webview2Post(typeof m === 'string' ? m : JSON.stringify(m)); } };";
        static readonly JsonSerializerSettings IgnoreNulls = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
        static readonly Regex PackageFile = new Regex(@"/(monaco-editor)@[^/]+/([^?#]+)");
        static readonly string NodeModules =
            typeof(WebView2).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "NodeModules").Value;

        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        Process browser;
        string profile;
        ClientWebSocket socket;
        SynchronizationContext ui;
        int lastId;
        Bitmap frame;

        public WebView2()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable, true);
            BackColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// A null environment fails here at environment.UserDataFolder, whereas WebView2 accepts
        /// null and creates a default environment.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 != null) return;
            ui = SynchronizationContext.Current;
            // A profile of its own for each control, so that a browser still shutting down never holds it.
            profile = Path.Combine(environment.UserDataFolder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            browser = Process.Start(new ProcessStartInfo("chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --remote-debugging-port=0 " +
                $"--user-data-dir=\"{profile}\" about:blank")
            { UseShellExecute = false, RedirectStandardError = true });
            var listening = new TaskCompletionSource<Uri>();
            _ = Task.Run(() =>
            {
                for (string line; (line = browser.StandardError.ReadLine()) != null;)
                    if (line.StartsWith("DevTools listening on ")) listening.TrySetResult(new Uri(line.Substring(22).Trim()));
                listening.TrySetException(new InvalidOperationException("Chromium did not start."));
            });
            string endpoint = $"http://{(await listening.Task).Authority}/json/list";
            string targets;
            using (var http = new HttpClient()) targets = await http.GetStringAsync(endpoint);
            var page = JArray.Parse(targets).First(t => (string)t["type"] == "page");
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
            _ = Task.Run(ReceiveLoop);
            await Send("Page.enable");
            await Send("Runtime.enable");
            await Send("Runtime.addBinding", new { name = "__webview2Post" });
            await Send("Page.addScriptToEvaluateOnNewDocument", new { source = Bridge });
            await Send("Fetch.enable", new { patterns = new[] { new { urlPattern = "http*" } } });
            await SetViewport();
            await Send("Page.startScreencast", new { format = "png" });
            CoreWebView2 = new CoreWebView2(this);
        }

        internal async void Navigate(string url)
        {
            var result = await Send("Page.navigate", new { url });
            if (result["errorText"] != null) Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
        }

        /// <summary>Runs the script in the page and gives its result as JSON ("null" for undefined).</summary>
        public async Task<string> ExecuteScriptAsync(string script)
        {
            var result = await Send("Runtime.evaluate", new { expression = script, returnByValue = true });
            if (result["exceptionDetails"] != null) return "null";
            return result["result"]?["value"]?.ToString(Formatting.None) ?? "null";
        }

        Task<JObject> Send(string method, object parameters = null)
        {
            int id = Interlocked.Increment(ref lastId);
            var reply = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = reply;
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { id, method, @params = parameters ?? new { } }, IgnoreNulls));
            sending.Wait();
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                .ContinueWith(t => sending.Release());
            return reply.Task;
        }

        async Task ReceiveLoop()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var json = JObject.Parse(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    if (json["id"] != null && pending.TryRemove((int)json["id"], out var reply))
                        reply.SetResult((JObject)json["result"] ?? new JObject { ["exceptionDetails"] = json["error"] });
                    else if (json["method"] != null)
                        OnEvent((string)json["method"], (JObject)json["params"]);
                }
            }
            catch (Exception) when (IsDisposed || socket.State != WebSocketState.Open)
            {
            }
        }

        void OnEvent(string method, JObject args)
        {
            switch (method)
            {
                case "Page.loadEventFired":
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }));
                    break;
                case "Runtime.bindingCalled":
                    string payload = (string)args["payload"];
                    Raise(() => CoreWebView2?.OnWebMessage(payload));
                    break;
                case "Page.screencastFrame":
                    _ = Send("Page.screencastFrameAck", new { sessionId = (int)args["sessionId"] });
                    var image = new Bitmap(new MemoryStream(Convert.FromBase64String((string)args["data"])));
                    Raise(() => { frame?.Dispose(); frame = image; Invalidate(); });
                    break;
                case "Fetch.requestPaused":
                    Answer((string)args["requestId"], (string)args["request"]["url"]);
                    break;
            }
        }

        /// <summary>Serves the package's files from node_modules; every other request fails, as offline.</summary>
        void Answer(string requestId, string url)
        {
            var match = PackageFile.Match(url);
            string path = match.Success ? Path.Combine(NodeModules, match.Groups[1].Value, match.Groups[2].Value) : null;
            if (path == null || !File.Exists(path))
            {
                _ = Send("Fetch.failRequest", new { requestId, errorReason = "InternetDisconnected" });
                return;
            }
            string type = path.EndsWith(".js") ? "application/javascript" : path.EndsWith(".css") ? "text/css" : path.EndsWith(".ttf") ? "font/ttf" : "application/octet-stream";
            _ = Send("Fetch.fulfillRequest", new
            {
                requestId,
                responseCode = 200,
                responseHeaders = new[] { new { name = "Content-Type", value = type }, new { name = "Access-Control-Allow-Origin", value = "*" } },
                body = Convert.ToBase64String(File.ReadAllBytes(path)),
            });
        }

        void Raise(Action action)
        {
            if (ui == null) action();
            else ui.Post(_ => { if (!IsDisposed) action(); }, null);
        }

        Task SetViewport() =>
            Send("Emulation.setDeviceMetricsOverride", new { width = Math.Max(1, Width), height = Math.Max(1, Height), deviceScaleFactor = 1, mobile = false });

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (socket != null) _ = SetViewport();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (frame != null) e.Graphics.DrawImage(frame, new Rectangle(Point.Empty, frame.Size));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            Mouse("mousePressed", e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Mouse("mouseReleased", e);
        }

        /// <summary>
        /// Only presses and releases reach the page, always with clickCount 1. Unlike the real
        /// control, this stub forwards no mouse moves, wheel turns or double clicks.
        /// </summary>
        void Mouse(string type, MouseEventArgs e)
        {
            if (socket == null) return;
            _ = Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = e.Button == MouseButtons.Right ? "right" : "left", clickCount = 1 });
        }

        protected override bool IsInputKey(Keys keyData) => true;

        /// <summary>Keys that edit or move go to the page as key events; typed characters arrive as text in OnKeyPress.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (socket == null) return;
            string key = e.KeyCode == Keys.Return ? "Enter" : e.KeyCode == Keys.Back ? "Backspace" : e.KeyCode.ToString().Replace("Next", "PageDown");
            bool named = new[] { "Enter", "Backspace", "Delete", "Tab", "Escape", "Home", "End", "PageUp", "PageDown", "Left", "Right", "Up", "Down" }.Contains(key);
            if (!named && !e.Control && !e.Alt) return;
            if (key.Length > 2 && "LeftRightUpDown".Contains(key)) key = "Arrow" + key;
            if (key.Length == 1) key = key.ToLowerInvariant();
            int modifiers = (e.Alt ? 1 : 0) | (e.Control ? 2 : 0) | (e.Shift ? 8 : 0);
            _ = Send("Input.dispatchKeyEvent", new { type = key == "Enter" ? "keyDown" : "rawKeyDown", key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, modifiers, text = key == "Enter" ? "\r" : null });
            _ = Send("Input.dispatchKeyEvent", new { type = "keyUp", key, code = key, windowsVirtualKeyCode = (int)e.KeyCode, modifiers });
            e.SuppressKeyPress = true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (socket != null && !char.IsControl(e.KeyChar)) _ = Send("Input.insertText", new { text = e.KeyChar.ToString() });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && browser != null)
            {
                socket.Abort();
                if (!browser.HasExited) browser.Kill();
                browser.WaitForExit(5000);
                browser = null;
                try { Directory.Delete(profile, true); } catch (IOException) { }
            }
            base.Dispose(disposing);
        }
    }
}
