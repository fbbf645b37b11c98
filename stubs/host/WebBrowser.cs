// Part of the stand-in platform: the web view. AngleSharp with AngleSharp.Js holds the page's DOM and
// runs its script; the app's EvaluateJavaScriptAsync runs in the page, and a navigation to one of the
// app's own schemes reaches the view's Navigating handler.
using AngleSharp;
using AngleSharp.Browser;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using AngleSharp.Js;
using Microsoft.Maui.Handlers;

namespace StandIn;

public sealed class WebBrowser : IWebViewDelegate, INavigationHandler
{
    static readonly string[] Schemes = ["drariza", "drariza-text"];
    readonly UiThread ui;
    readonly IBrowsingContext context;
    WebView? view;
    string address = "about:blank";

    public IDocument? Document { get; private set; }

    public WebBrowser(UiThread ui)
    {
        this.ui = ui;
        context = BrowsingContext.New(Configuration.Default.WithJs().With(this));
    }

    internal void Attach(WebView webView) => view = webView;

    public void LoadHtml(string? html, string? baseUrl) => Open(html ?? "", baseUrl ?? "https://appdir/");

    public void LoadUrl(string? url) => Open("", url ?? "about:blank");

    /// <summary>
    /// The page loads while the UI thread waits, so no other script runs meanwhile; navigations it
    /// asks for reach the app afterwards, on the UI thread.
    /// </summary>
    void Open(string html, string url)
    {
        address = url;
        Document = Task.Run(() => context.OpenAsync(request => request.Content(html).Address(url))).GetAwaiter().GetResult();
    }

    /// <summary>Runs a script in the page: the value of its last expression as text, or null.</summary>
    public string? Evaluate(string script)
    {
        return Document?.ExecuteScript(script) switch
        {
            null => null,
            bool truth => truth ? "true" : "false",
            double number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            var value => value.ToString() is "undefined" or "null" ? null : value.ToString(),
        };
    }

    public bool SupportsProtocol(string protocol) => Schemes.Contains(protocol);

    /// <summary>
    /// The app cancels every navigation to its schemes, so the page stays where it was: its location
    /// goes back to the page's address without a navigation, and the same command can be sent again.
    /// </summary>
    public Task<IDocument> NavigateAsync(DocumentRequest request, CancellationToken cancel)
    {
        var url = request.Target.Href;
        if (context.Active?.Location is { } location && location.GetType().GetProperty("Original")?.GetValue(location) is Url current)
            current.Href = address;
        ui.Post(_ => ((IWebViewController?)view)?.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, view?.Source, url)), null);
        return Task.FromResult(Document!);
    }

    /// <summary>The page's buttons, inputs, selects and outputs, as the screen shows them.</summary>
    public IEnumerable<AngleSharp.Dom.IElement> Controls() => Document?.QuerySelectorAll("button, input, select, textarea, output")
        .Where(e => !e.IsHidden()) ?? [];
}

static class ElementVisibility
{
    /// <summary>Hidden by the hidden attribute or display:none, on itself or an ancestor.</summary>
    public static bool IsHidden(this AngleSharp.Dom.IElement element)
    {
        for (var e = element; e is not null; e = e.ParentElement)
            if (e.HasAttribute("hidden") || (e.GetAttribute("style") ?? "").Replace(" ", "").Contains("display:none")) return true;
        return false;
    }
}

/// <summary>The WebView's handler: its platform view is a WebBrowser.</summary>
sealed class WebViewHost(UiThread ui) : ViewHandler<IWebView, WebBrowser>(Map, Commands)
{
    static readonly PropertyMapper<IWebView, WebViewHost> Map = new(ViewMapper)
    {
        [nameof(IWebView.Source)] = (handler, view) => view.Source?.Load(handler.PlatformView),
    };

    static readonly CommandMapper<IWebView, WebViewHost> Commands = new(ViewCommandMapper)
    {
        [nameof(IWebView.EvaluateJavaScriptAsync)] = (handler, _, argument) =>
        {
            var request = (EvaluateJavaScriptAsyncRequest)argument!;
            try { request.TrySetResult(handler.PlatformView.Evaluate(request.Script)!); }
            catch (Exception ex) { request.TrySetException(ex); }
        },
    };

    protected override WebBrowser CreatePlatformView() => new(ui);

    protected override void ConnectHandler(WebBrowser platformView)
    {
        base.ConnectHandler(platformView);
        platformView.Attach((WebView)VirtualView);
    }
}
