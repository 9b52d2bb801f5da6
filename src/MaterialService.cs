using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace WorkSkin.Windows;

/// <summary>
/// Talks to the material API and downloads material files into DataRoot's materials folder.
/// Images that the CDN refuses to a plain HTTP client are fetched through the browser instead.
/// </summary>
internal sealed class MaterialService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = NetworkHttp.Create(TimeSpan.FromSeconds(30));
    private readonly Func<string, CancellationToken, Task<BrowserMediaContent>> _browserFetch;

    public MaterialService(Func<string, CancellationToken, Task<BrowserMediaContent>> browserFetch)
    {
        _browserFetch = browserFetch;
    }

    private static string MaterialsFolder => Path.Combine(AppPaths.DataRoot, "materials");

    public async Task<IReadOnlyList<MaterialCategory>> FetchCategoriesAsync()
    {
        var categories = await GetApiAsync<List<MaterialCategory>>("/material-categories", "素材分类");
        return [.. categories.OrderBy(category => category.Sort)];
    }

    /// <summary>
    /// Null or empty filters are left out of the query.
    /// </summary>
    public Task<MaterialPage> FetchMaterialsAsync(string? categoryId, string keyword, string? type, int page, int pageSize)
    {
        var query = new[] { ("categoryId", categoryId), ("keyword", keyword), ("type", type), ("page", page.ToString()), ("pageSize", pageSize.ToString()) }
            .Where(pair => !string.IsNullOrEmpty(pair.Item2))
            .Select(pair => pair.Item1 + "=" + Uri.EscapeDataString(pair.Item2!));
        return GetApiAsync<MaterialPage>("/materials?" + string.Join("&", query), "素材列表");
    }

    /// <summary>
    /// Fire and forget: a failure is logged and never reaches the window.
    /// </summary>
    public void RecordMaterialCenterOpen()
    {
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = ApiRequest(HttpMethod.Post, "/material-events");
                request.Content = JsonContent.Create(new { @event = "material_center_open" }, options: JsonOptions);
                using var response = await _http.SendAsync(request);
                EnsureSuccess(response, "素材中心打开事件上报");
            }
            catch (Exception ex) { Log.Error("素材中心打开事件上报失败", ex); }
        });
    }

    public async Task<MaterialPreview> DownloadPreviewAsync(string url, CancellationToken cancellationToken)
    {
        var content = await FetchImageAsync(url, cancellationToken);
        var format = MaterialMediaFormat.Detect(content.Content, content.ContentType, content.FileName, url, expectVideo: false);
        return new MaterialPreview(content.Content, format.Extension);
    }

    /// <summary>
    /// A file already in the materials folder under the item's id is used as it is. Otherwise the
    /// source is downloaded to a temporary file, checked and then moved into place, so a refused or
    /// broken download leaves nothing behind.
    /// </summary>
    public async Task<DownloadedMaterial> DownloadAsync(MaterialItem item, IProgress<double> progress)
    {
        Directory.CreateDirectory(MaterialsFolder);
        if (FindSaved(item.Id) is { } cached)
            return new DownloadedMaterial(item, cached, FindSaved(item.Id + ".preview") ?? "", true);

        var source = item.SourceUrl;
        if (source == "") throw new InvalidOperationException("素材没有下载地址");
        var temp = Path.Combine(MaterialsFolder, $"{item.Id}.{Guid.NewGuid():N}.part");
        try
        {
            MaterialMediaFormat format;
            try { format = await DownloadToFileAsync(source, temp, item.IsVideo, progress); }
            catch (HttpRequestException) when (!item.IsVideo)
            {
                // The browser channel only answers images, so videos have no fallback.
                var content = await _browserFetch(source, CancellationToken.None);
                format = MaterialMediaFormat.Detect(content.Content, content.ContentType, content.FileName, source, expectVideo: false);
                await File.WriteAllBytesAsync(temp, content.Content);
                progress.Report(1);
            }
            var previewPath = "";
            if (item.PreviewUrl != "")
            {
                var preview = await DownloadPreviewAsync(item.PreviewUrl, CancellationToken.None);
                previewPath = Path.Combine(MaterialsFolder, item.Id + ".preview" + preview.Extension);
                await File.WriteAllBytesAsync(previewPath, preview.Content);
            }
            var localPath = Path.Combine(MaterialsFolder, item.Id + format.Extension);
            File.Move(temp, localPath, overwrite: true);
            return new DownloadedMaterial(item, localPath, previewPath, false);
        }
        finally { File.Delete(temp); }
    }

    private static string? FindSaved(string name) =>
        Directory.EnumerateFiles(MaterialsFolder, name + ".*")
            .FirstOrDefault(path => Path.GetFileNameWithoutExtension(path) == name);

    /// <summary>
    /// Progress is the fraction of Content-Length received; without a length none is reported.
    /// </summary>
    private async Task<MaterialMediaFormat> DownloadToFileAsync(string url, string path, bool expectVideo, IProgress<double> progress)
    {
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var length = response.Content.Headers.ContentLength;
        await using (var input = await response.Content.ReadAsStreamAsync())
        await using (var output = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await input.ReadAsync(buffer)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (length > 0) progress.Report((double)received / length.Value);
            }
        }
        var header = new byte[12];
        int headerLength;
        await using (var file = File.OpenRead(path)) headerLength = await file.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false);
        return MaterialMediaFormat.Detect(header.AsSpan(0, headerLength), response.Content.Headers.ContentType?.MediaType,
            response.Content.Headers.ContentDisposition?.FileName, url, expectVideo);
    }

    /// <summary>
    /// A network error or a non-success status hands the URL to the browser channel.
    /// </summary>
    private async Task<BrowserMediaContent> FetchImageAsync(string url, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(url, cancellationToken);
            response.EnsureSuccessStatusCode();
            return new BrowserMediaContent(await response.Content.ReadAsByteArrayAsync(cancellationToken),
                response.Content.Headers.ContentType?.MediaType ?? "", response.Content.Headers.ContentDisposition?.FileName);
        }
        catch (HttpRequestException)
        {
            return await _browserFetch(url, cancellationToken);
        }
    }

    private async Task<T> GetApiAsync<T>(string route, string what)
    {
        using var request = ApiRequest(HttpMethod.Get, route);
        using var response = await _http.SendAsync(request);
        EnsureSuccess(response, what + "请求");
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions) ?? throw new InvalidDataException(what + "返回为空");
    }

    /// <summary>
    /// Every API request carries the device headers; without licence data it carries none.
    /// </summary>
    private HttpRequestMessage ApiRequest(HttpMethod method, string route)
    {
        var request = new HttpRequestMessage(method, NetworkHttp.ApiBaseUrl + route);
        IReadOnlyDictionary<string, string> headers;
        try { headers = LicenseManager.MaterialTrackingHeaders(); }
        catch { headers = new Dictionary<string, string>(); }
        foreach (var (name, value) in headers) request.Headers.TryAddWithoutValidation(name, value);
        return request;
    }

    private static void EnsureSuccess(HttpResponseMessage response, string what)
    {
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{what}失败：HTTP {(int)response.StatusCode} {response.ReasonPhrase}");
    }
}
