// Stand-in for the WebView2 control, built where the real one can't run. It renders nothing and runs
// none of a page's scripts; DevTools expressions are evaluated with Jint. Send, NewWindow and Download
// play the page's part.
using Jint;
using Jint.Native;
using Jint.Native.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { DenyCors }
    public enum CoreWebView2WebResourceContext { All }

    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// The user data folder is ignored here, unlike the real CreateAsync, which starts a
        /// browser process that keeps its data in that folder.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? userDataFolder = null) => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) =>
            new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public sealed class CoreWebView2WebResourceResponse
    {
        public Stream Content = Stream.Null;
        public int StatusCode;
        public string ReasonPhrase = "", Headers = "";
    }

    public sealed class CoreWebView2HttpRequestHeaders(IDictionary<string, string> headers)
    {
        public bool Contains(string name) => headers.ContainsKey(name);
        public string GetHeader(string name) => headers[name];
    }

    public sealed class CoreWebView2WebResourceRequest
    {
        public string Uri = "", Method = "";
        public Stream? Content;
        public CoreWebView2HttpRequestHeaders Headers = new(new Dictionary<string, string>());
    }

    public sealed class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<bool> done = new();
        public void Complete() => done.TrySetResult(true);
    }

    public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral? deferral;
        public CoreWebView2WebResourceRequest Request = new();
        public CoreWebView2WebResourceResponse? Response;
        public CoreWebView2Deferral GetDeferral() => deferral = new();
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri = "";
        public bool Cancel;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri = "";
        public bool IsUserInitiated, Handled;
    }

    public sealed class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        public string ResultFilePath = "";
        public bool Cancel, Handled;
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled, AreDefaultContextMenusEnabled, IsStatusBarEnabled, IsZoomControlEnabled;
    }

    public sealed class CoreWebView2(CoreWebView2Environment environment)
    {
        private readonly Dictionary<string, string> hosts = [];
        private readonly List<Regex> filters = [];
        private readonly Engine page = new Engine().Execute("var window = globalThis");
        public CoreWebView2Environment Environment => environment;
        public CoreWebView2Settings Settings { get; } = new();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;

        /// <summary>
        /// The access kind is ignored in this stub; in WebView2, DenyCors keeps pages from other
        /// origins from reading the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) => hosts[hostName] = folderPath;

        /// <summary>
        /// The resource context is ignored in this stub, so every kind of request that matches the
        /// pattern is raised; WebView2 raises only requests of the given context.
        /// </summary>
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) =>
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*") + "$"));

        /// <summary>
        /// Unlike WebView2, which loads asynchronously and can reject a malformed URI, this stub
        /// raises NavigationStarting synchronously and sets Source at once unless the handler
        /// cancels.
        /// </summary>
        public void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs args = new() { Uri = uri };
            NavigationStarting?.Invoke(this, args);
            if (!args.Cancel) Source = uri;
        }

        public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            // The method name is ignored in this stub: every call is run as a Runtime.evaluate of
            // the "expression" parameter, whereas WebView2 dispatches on methodName.
            var parameters = new JsonParser(page).Parse(parametersAsJson).AsObject();
            JsValue result = page.Evaluate(parameters.Get("expression").AsString());
            if (parameters.Get("awaitPromise") == JsBoolean.True) result = result.UnwrapIfPromise();
            string value = result.IsUndefined() ? "" : ",\"value\":" + new JsonSerializer(page).Serialize(result);
            return Task.FromResult($"{{\"result\":{{\"type\":\"{result.Type.ToString().ToLowerInvariant()}\"{value}}}}}");
        }

        // The page sends a request; null where nothing answers it.
        public async Task<CoreWebView2WebResourceResponse?> Send(string method, string uri, string body = "", IDictionary<string, string>? headers = null)
        {
            if (filters.Exists(f => f.IsMatch(uri)))
            {
                CoreWebView2WebResourceRequestedEventArgs args = new()
                {
                    Request = new() { Uri = uri, Method = method, Content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(body)), Headers = new(headers ?? new Dictionary<string, string>()) }
                };
                WebResourceRequested?.Invoke(this, args);
                if (args.deferral != null) await args.deferral.done.Task;
                return args.Response;
            }
            Uri target = new(uri);
            if (!hosts.TryGetValue(target.Host, out string? folder)) return null;
            string file = Path.Combine(folder, target.AbsolutePath.TrimStart('/'));
            return File.Exists(file) ? environment.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK", "")
                : environment.CreateWebResourceResponse(Stream.Null, 404, "Not Found", "");
        }

        // The page asks for a new window; returns whether a handler took it.
        public bool NewWindow(string uri, bool userInitiated)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new() { Uri = uri, IsUserInitiated = userInitiated };
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }

        // The page starts a download, written where the handler leaves ResultFilePath.
        public void Download(string fileName, byte[] bytes)
        {
            CoreWebView2DownloadStartingEventArgs args = new() { ResultFilePath = Path.Combine(Path.GetTempPath(), fileName) };
            DownloadStarting?.Invoke(this, args);
            if (!args.Cancel) File.WriteAllBytes(args.ResultFilePath, bytes);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // This stub finishes at once and reuses an existing core, whereas WebView2 creates the
            // browser asynchronously.
            CoreWebView2 ??= new(environment);
            return Task.CompletedTask;
        }
    }
}
