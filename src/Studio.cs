/*
 * Hosts a local web editor in a WebView2 window and relays its API calls to a configured backend.
 * The constructor builds the form and leaves all WebView2 setup to StartEditor on the Shown event.
 * StartEditor maps the editor folder to a virtual HTTPS host, restricts navigation and popups,
 * sends downloads through a save dialog and routes requests under the api subdomain's /trial/ path
 * to TrialRequest. TrialRequest answers preflights itself and forwards allowed POSTs over the
 * shared HttpClient. Closing asks the page to flush its work first, and Main allows one running
 * instance per session through a named mutex.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Telletra;

internal sealed class Studio : Form
{
    private const string Host = "telletra.example";
    private readonly WebView2 view = new();
    /// <summary>
    /// Redirects are not followed, so a backend 3xx reaches the page as-is; hitting the 135-second
    /// timeout throws into TrialRequest's catch and yields the 503 reply.
    /// </summary>
    private readonly HttpClient api = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(135) };

    private async void TrialRequest(object? sender, CoreWebView2WebResourceRequestedEventArgs args)
    {
        // The deferral keeps WebView2 waiting for args.Response across the awaits; the finally
        // completes it on every path, including the early return for preflight.
        var deferral = args.GetDeferral();
        try
        {
            Uri uri = new(args.Request.Uri);
            // WebView2 CORS preflight is handled locally and never leaves this application.
            if (args.Request.Method == "OPTIONS")
            {
                args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 204, "OK",
                    "Access-Control-Allow-Origin: https://telletra.example\r\nAccess-Control-Allow-Headers: Authorization, Content-Type\r\nAccess-Control-Allow-Methods: POST, OPTIONS");
                return;
            }

            string[] allowed = ["code", "verify", "logout", "chat", "settle", "account"];
            // Substring assumes the path starts with "/trial/", which the filter registered in
            // StartEditor ensures; "/trial/chat" gives "chat", while "/trial/chat/x" fails the
            // allow-list check.
            string action = uri.AbsolutePath.Substring("/trial/".Length);
            if (args.Request.Method != "POST" || Array.IndexOf(allowed, action) < 0) throw new InvalidOperationException();

            // The backend address is reread from service-url.txt beside the executable on each
            // request, so edits apply without a restart; a missing file throws into the catch.
            string baseUrl = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-url.txt")).Trim();
            Uri target = new(baseUrl.TrimEnd('/') + "/" + action);
            if (target.Scheme != "https" && !(target.Scheme == "http" && target.IsLoopback)) throw new InvalidOperationException();
            using HttpRequestMessage request = new(HttpMethod.Post, target);
            // leaveOpen is true so the WebView2 content stream is not disposed here; the body is
            // resent as UTF-8 JSON whatever content type the page used.
            using (StreamReader input = new(args.Request.Content!, Encoding.UTF8, true, 4096, true))
                request.Content = new StringContent(input.ReadToEnd(), Encoding.UTF8, "application/json");
            if (args.Request.Headers.Contains("Authorization"))
                request.Headers.TryAddWithoutValidation("Authorization", args.Request.Headers.GetHeader("Authorization"));
            using HttpResponseMessage response = await api.SendAsync(request);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            // The backend status code is passed through, but the body is always labelled JSON and
            // given a fixed reason phrase.
            args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(bytes), (int)response.StatusCode, "TELLETRA",
                "Access-Control-Allow-Origin: https://telletra.example\r\nContent-Type: application/json\r\nCache-Control: no-store");
        }
        catch
        {
            // Any failure, including a disallowed action or method, becomes a 503 JSON error; the
            // IsDisposed check skips the reply once the form is gone.
            if (!IsDisposed) args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("{\"error\":\"تعذر الاتصال بخادم TELLETRA.\"}")), 503, "Service unavailable", "Access-Control-Allow-Origin: https://telletra.example\r\nContent-Type: application/json");
        }
        finally { deferral.Complete(); }
    }

    public Studio()
    {
        Text = "TELLETRA — استوديو التصميم";
        StartPosition = FormStartPosition.CenterScreen;
        Size = new System.Drawing.Size(1320, 860);
        MinimumSize = new System.Drawing.Size(780, 530);
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        view.Dock = DockStyle.Fill;
        Controls.Add(view);
        Shown += StartEditor;
    }

    private async void StartEditor(object? sender, EventArgs args)
    {
        try
        {
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TELLETRA", "WebView");
            var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: dataFolder);
            await view.EnsureCoreWebView2Async(environment);
            var core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.IsZoomControlEnabled = false;

            // DenyCors lets pages on the virtual host load the editor files but blocks
            // cross-origin requests for them.
            core.SetVirtualHostNameToFolderMapping(Host, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "editor"), CoreWebView2HostResourceAccessKind.DenyCors);
            core.NavigationStarting += (_, e) =>
            {
                // Only https pages on the virtual host may load; any other navigation, including
                // top-level api URLs, is cancelled.
                bool local = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) && uri.Host == Host && uri.Scheme == "https";
                if (!local) e.Cancel = true; // external links are opened only by explicit template-library action below
            };
            core.NewWindowRequested += (_, e) =>
            {
                // Handled suppresses every popup; only a user-initiated https link into the
                // /templates/ path of one external host is opened in the default browser.
                e.Handled = true;
                if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? uri) && uri.Scheme == "https" && uri.Host == "www.canva.com" && uri.AbsolutePath.StartsWith("/templates/", StringComparison.Ordinal))
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            };
            // Both flags are captured by the closing handler: savedOnClose lets the queued second
            // Close through after a confirmed flush, and savingOnClose ignores repeated close
            // attempts while a flush is pending.
            bool savedOnClose = false;
            bool savingOnClose = false;
            FormClosing += async (formSender, closing) =>
            {
                // Closes not started by the user skip the flush entirely.
                if (savedOnClose || closing.CloseReason != CloseReason.UserClosing) return;
                closing.Cancel = true;
                if (savingOnClose) return;
                savingOnClose = true;
                try
                {
                    // window.telletraFlush is awaited through the DevTools protocol; when the page
                    // does not define it, the expression yields true and the close goes ahead.
                    string evaluated = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"window.telletraFlush ? window.telletraFlush() : true\",\"awaitPromise\":true,\"returnByValue\":true}");
                    // Spaces are stripped so the match works with or without JSON spacing; any
                    // other result, or an exception, keeps the window open.
                    if (!evaluated.Replace(" ", "").Contains("\"value\":true"))
                    {
                        MessageBox.Show("تعذّر حفظ التصميم. احفظ نسخة من قائمة ملف قبل الإغلاق.", "TELLETRA");
                        return;
                    }
                    savedOnClose = true;
                    // Close is queued instead of called directly so it runs after this handler
                    // returns; savedOnClose then lets it pass.
                    BeginInvoke(new Action(Close));
                }
                catch (Exception) { MessageBox.Show("تعذّر تأكيد الحفظ. احفظ المشروع من قائمة ملف.", "TELLETRA"); }
                finally { savingOnClose = false; }
            };
            core.DownloadStarting += (_, e) =>
            {
                using var dialog = new SaveFileDialog();
                dialog.FileName = Path.GetFileName(e.ResultFilePath);
                dialog.OverwritePrompt = true; dialog.Title = "TELLETRA — حفظ الملف";
                // Setting Handled hides the built-in download UI; dismissing the dialog cancels
                // the download.
                if (dialog.ShowDialog(this) == DialogResult.OK) { e.ResultFilePath = dialog.FileName; e.Handled = true; }
                else e.Cancel = true;
            };
            // The filter covers every resource context and must be added for WebResourceRequested
            // to fire on these URLs.
            core.AddWebResourceRequestedFilter($"https://api.{Host}/trial/*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += TrialRequest;
            core.Navigate($"https://{Host}/index.html");
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, $"تعذّر تشغيل محرر TELLETRA. يمكنك فتح editor/index.html في المتصفح.\n\n{exception.Message}", "TELLETRA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Close();
        }
    }

    [STAThread]
    private static void Main()
    {
        using Mutex single = new(true, @"Local\TELLETRA.DesignStudio", out bool first);
        // The mutex is requested as initially owned; first is false when another process in the
        // session already holds the name, and this instance then exits.
        if (!first)
        {
            MessageBox.Show("نافذة TELLETRA مفتوحة بالفعل.", "TELLETRA");
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Studio());
    }
}
