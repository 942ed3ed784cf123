/*
 * Tests for Studio that drive its WebView2 through the stub's page-side calls, with no real
 * browser. The constructor shows a Studio under a WinForms synchronization context and pumps
 * messages until the view's CoreWebView2 exists. Each test then plays the page through Send,
 * Navigate or DevTools evaluation and checks what Studio answers. Tests that need a trial service
 * point Studio at a local HttpListener on a free port by writing service-url.txt.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Telletra.Tests;

public sealed class StudioTests : IDisposable
{
    private const string Trial = "https://api.telletra.example/trial/";
    private readonly Studio studio;
    private readonly CoreWebView2 core;

    public StudioTests()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        studio = new Studio();
        studio.Show();
        var view = (WebView2)studio.Controls[0];
        Pump(() => view.CoreWebView2 != null);
        core = view.CoreWebView2;
    }

    public void Dispose() => studio.Dispose();

    private static void Pump(Func<bool> done)
    {
        // Waits at most 500 rounds of 10 ms, about five seconds, pumping the message loop each
        // round so Studio's async continuations on the UI thread can run.
        for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    private static T Pump<T>(Task<T> task)
    {
        Pump(() => task.IsCompleted);
        return task.Result;
    }

    private static string Read(CoreWebView2WebResourceResponse? response) => new StreamReader(response!.Content).ReadToEnd();

    private static void ServiceUrl(string url) => File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service-url.txt"), url);

    private static HttpListener Listen(out int port)
    {
        // Binding port 0 makes the OS pick a free port, which is then released and reused for the
        // HttpListener.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = new HttpListener();
        // The "+" host matches any host name, so a request addressed to the machine's own name
        // also reaches this listener.
        listener.Prefixes.Add($"http://+:{port}/");
        listener.Start();
        return listener;
    }

    [Fact]
    public void StartShowsTheEditorAndRefusesOtherHosts()
    {
        // Studio starts on the editor page; the later Navigate to another host has to leave Source
        // unchanged, so that navigation was cancelled.
        Assert.Equal("https://telletra.example/index.html", core.Source);
        var page = Pump(core.Send("GET", core.Source));
        Assert.Equal(200, page!.StatusCode);
        Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "editor", "index.html")), Read(page));
        core.Navigate("https://example.org/");
        Assert.Equal("https://telletra.example/index.html", core.Source);
    }

    [Fact]
    public void RelaysTrialCallsToTheService()
    {
        using var listener = Listen(out int port);
        ServiceUrl($"http://127.0.0.1:{port}/");
        var served = Task.Run(() =>
        {
            var context = listener.GetContext();
            string seen = $"{context.Request.Url.AbsolutePath} {context.Request.Headers["Authorization"]} {new StreamReader(context.Request.InputStream).ReadToEnd()}";
            context.Response.StatusCode = 402;
            using (var writer = new StreamWriter(context.Response.OutputStream)) writer.Write("{\"left\":0}");
            return seen;
        });
        // The relay has to pass on the path after the trial prefix, the Authorization header and
        // the body, and return the service's status and body as they are.
        var reply = Pump(core.Send("POST", Trial + "chat", "{\"message\":\"hi\"}", new Dictionary<string, string> { ["Authorization"] = "Bearer t" }));
        Assert.Equal("/chat Bearer t {\"message\":\"hi\"}", Pump(served));
        Assert.Equal(402, reply!.StatusCode);
        Assert.Equal("{\"left\":0}", Read(reply));
        Assert.Contains("Access-Control-Allow-Origin: https://telletra.example", reply.Headers);
    }

    [Fact]
    public void AnswersPreflightRefusalsAndFailuresLocally()
    {
        // No listener or service URL is set up yet, so the 204 preflight shows OPTIONS is answered
        // without contacting the service.
        var preflight = Pump(core.Send("OPTIONS", Trial + "chat"));
        Assert.Equal(204, preflight!.StatusCode);
        Assert.Contains("Access-Control-Allow-Methods: POST, OPTIONS", preflight.Headers);
        Assert.Contains("Access-Control-Allow-Headers: Authorization, Content-Type", preflight.Headers);

        using var listener = Listen(out int port);
        ServiceUrl($"http://127.0.0.1:{port}/");
        // An action outside the relay's set and a GET on a known action are both refused with 503,
        // although a listener is running.
        foreach (var (method, action) in new[] { ("POST", "admin"), ("GET", "chat") })
        {
            var refused = Pump(core.Send(method, Trial + action));
            Assert.Equal(503, refused!.StatusCode);
            Assert.Contains("\"error\"", Read(refused));
        }

        // The machine's own name reaches the listener, but is not a loopback address to the relay.
        ServiceUrl($"http://{Environment.MachineName}:{port}/");
        var insecure = listener.GetContextAsync();
        Assert.Equal(503, Pump(core.Send("POST", Trial + "chat", "{}"))!.StatusCode);
        // Waiting 200 ms gives any stray request time to arrive; the listener must have received
        // nothing.
        Thread.Sleep(200);
        Assert.False(insecure.IsCompleted);
    }

    [Fact]
    public void CloseFlushesThePageFirst()
    {
        Pump(core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"window.flushes = 0; window.telletraFlush = () => Promise.resolve(++window.flushes > 0)\"}"));
        studio.Close();
        Pump(() => studio.IsDisposed);
        // A value of 1 shows that closing ran telletraFlush exactly once; the stub's script engine
        // keeps working after the form is disposed.
        Assert.Contains("\"value\":1", Pump(core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", "{\"expression\":\"window.flushes\"}")));
    }
}
