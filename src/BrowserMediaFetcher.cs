using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Windows.Controls;
using System.Windows.Interop;

namespace WorkSkin.Windows;

internal sealed class BrowserMediaFetcher : IDisposable
{
    private readonly WebView2 _webView;
    /// <summary>
    /// Every fetch shares one WebView and its navigation, so fetches are serialised.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CoreWebView2Environment? _environment;
    private bool _disposed;

    public BrowserMediaFetcher(Panel host)
    {
        // The control stays tiny, ignores input and sits below sibling content at z-index -100.
        _webView = new WebView2 { Width = 2, Height = 2, IsHitTestVisible = false, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top };
        Panel.SetZIndex(_webView, -100);
        host.Children.Add(_webView);
    }

    public async Task<BrowserMediaContent> FetchAsync(string url, CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(BrowserMediaFetcher));
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_webView.CoreWebView2 is null)
            {
                _environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.DataRoot, "webview2-material-cache"));
                await _webView.EnsureCoreWebView2Async(_environment);
            }
            // Continuations run asynchronously so the awaiting caller does not resume inside the
            // WebView event handler.
            var completion = new TaskCompletionSource<BrowserMediaContent>(TaskCreationOptions.RunContinuationsAsynchronously);
            var expected = new Uri(url);
            var core = _webView.CoreWebView2 ?? throw new InvalidOperationException("Edge WebView2 初始化失败");
            async void OnResponse(object? sender, CoreWebView2WebResourceResponseReceivedEventArgs args)
            {
                try
                {
                    // Responses for other resources loaded by the page are skipped; the query
                    // string and fragment are not compared.
                    if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) || uri.Host != expected.Host || uri.AbsolutePath != expected.AbsolutePath) return;
                    var type = Header(args.Response.Headers, "Content-Type")?.Split(';')[0].Trim();
                    // A missing Content-Type makes the comparison null rather than true, so such
                    // responses are skipped.
                    if (args.Response.StatusCode is < 200 or >= 300 || type?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true) return;
                    await using var input = await args.Response.GetContentAsync();
                    await using var output = new MemoryStream();
                    await input.CopyToAsync(output, cancellationToken);
                    if (output.Length is <= 0 or > 20L * 1024 * 1024) return;
                    // TrySetResult lets the first qualifying response win; later matches are
                    // ignored.
                    completion.TrySetResult(new BrowserMediaContent(output.ToArray(), type, null));
                }
                catch (Exception ex) { completion.TrySetException(ex); }
            }
            core.WebResourceResponseReceived += OnResponse;
            try
            {
                core.Navigate(url);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(35));
                return await completion.Task.WaitAsync(timeout.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("素材 CDN 浏览器兼容通道响应超时");
            }
            finally
            {
                // Unsubscribing keeps later navigations from reaching this fetch's completion
                // source.
                core.WebResourceResponseReceived -= OnResponse;
            }
        }
        finally { _gate.Release(); }
    }

    private static string? Header(CoreWebView2HttpResponseHeaders headers, string name)
    {
        // An ArgumentException from GetHeader is treated as an absent header.
        try { return headers.GetHeader(name); }
        catch (ArgumentException) { return null; }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _webView.Dispose();
        _gate.Dispose();
    }
}
