using System.Net.Http.Json;
using System.Text.Json;

namespace WorkSkin.Windows;

public class MaterialServiceTests
{
    /// <summary>
    /// Recording URLs lets the tests tell whether the browser fallback was used.
    /// </summary>
    private readonly List<string> _browserFetches = [];
    private readonly MaterialService _service;

    public MaterialServiceTests()
    {
        _service = new MaterialService(BrowserFetchAsync);
    }

    /// <summary>Stands in for the WebView2 browser: it asks as a browser does.</summary>
    private async Task<BrowserMediaContent> BrowserFetchAsync(string url, CancellationToken cancellationToken)
    {
        _browserFetches.Add(url);
        using var http = new HttpClient();
        // This sends a browser user agent, as the browser channel would.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) Edg/140.0");
        using var response = await http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        return new BrowserMediaContent(await response.Content.ReadAsByteArrayAsync(cancellationToken), response.Content.Headers.ContentType!.MediaType!, null);
    }

    private async Task<MaterialItem> ItemAsync(string id) =>
        (await _service.FetchMaterialsAsync(null, "", null, 1, 100)).List.Single(item => item.Id == id);

    private static string[] Saved(string id) =>
        Directory.EnumerateFiles(Path.Combine(AppPaths.DataRoot, "materials"), id + ".*").Select(Path.GetFileName).ToArray()!;

    private sealed class ProgressLog : IProgress<double>
    {
        public List<double> Values { get; } = [];
        public void Report(double value) => Values.Add(value);
    }

    [Fact]
    public async Task CategoriesComeSortedAndAFilteredPageHasItsShare()
    {
        Assert.Equal(["dynamic", "scenery", "city", "minimal"], (await _service.FetchCategoriesAsync()).Select(category => category.Id));
        var page = await _service.FetchMaterialsAsync("city", "城市", "image", 2, 1);
        // Two items match, and page 2 of size 1 holds only m10.
        Assert.Equal((2, 2, 1), (page.Total, page.CurrentPage, page.PageSize));
        Assert.Equal("m10", Assert.Single(page.List).Id);
        Assert.StartsWith(TestEnvironment.ApiBaseUrl + "/media/", page.List[0].SourceUrl);
        // The minimal category has no videos, so Total is 0.
        Assert.Equal(0, (await _service.FetchMaterialsAsync("minimal", "", "video", 1, 8)).Total);
    }

    [Fact]
    public async Task DownloadIsCompleteAndASecondOneIsCached()
    {
        var item = await ItemAsync("m05");
        var progress = new ProgressLog();
        var first = await _service.DownloadAsync(item, progress);
        Assert.False(first.WasCached);
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "media", "rain.mp4")), File.ReadAllBytes(first.LocalPath));
        // The last report reaches 1.0 because the stub sends a Content-Length.
        Assert.Equal(1.0, progress.Values[^1]);
        // The preview's extension comes from its detected content.
        Assert.EndsWith("m05.preview.png", first.PreviewPath);
        Assert.True(File.Exists(first.PreviewPath));

        var second = await _service.DownloadAsync(item, new ProgressLog());
        Assert.True(second.WasCached);
        Assert.Equal((first.LocalPath, first.PreviewPath), (second.LocalPath, second.PreviewPath));
        // Both the file and its preview came through the plain client.
        Assert.Empty(_browserFetches);
    }

    [Fact]
    public async Task QuickTimeVideoIsRefusedAndNothingIsKept()
    {
        // The file is downloaded first and only refused on detection.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(async () => await _service.DownloadAsync(await ItemAsync("m06"), new ProgressLog()));
        Assert.Equal("当前仅支持 MP4 视频", error.Message);
        Assert.Empty(Saved("m06"));
    }

    [Fact]
    public async Task RefusedImageGoesThroughTheBrowserChannel()
    {
        var item = await ItemAsync("m04");
        var material = await _service.DownloadAsync(item, new ProgressLog());
        // A single entry shows that only the source, not the preview, needed the browser.
        Assert.Equal([item.SourceUrl], _browserFetches);
        Assert.Equal(".jpg", Path.GetExtension(material.LocalPath));
        Assert.Equal(File.ReadAllBytes(Path.Combine(TestEnvironment.RepositoryRoot, "stubs", "media", "protected-peak.jpg")), File.ReadAllBytes(material.LocalPath));
    }

    [Fact]
    public async Task WebPPreviewBecomesPng()
    {
        var preview = await _service.DownloadPreviewAsync((await ItemAsync("m01")).PreviewUrl, CancellationToken.None);
        Assert.Equal(".webp", preview.Extension);
        // WPF cannot show WebP, so the preview is converted and detected again as PNG.
        Assert.Equal(".png", MaterialMediaFormat.Detect(MaterialPreviewDecoder.ToWpfImageBytes(preview), null, null, null, false).Extension);
    }

    [Fact]
    public async Task ErrorReportReachesTheApiWithTheHomeFolderHidden()
    {
        ClientErrorReporter.Initialize(() => "doubao");
        Log.Error("读取主题失败", new IOException("无法读取 " + AppPaths.ThemePath));
        using var http = new HttpClient();
        var pending = Path.Combine(AppPaths.DataRoot, "pending-client-errors.json");
        JsonElement report = default;
        // Reports are sent in the background, so the test polls for up to 100 × 100 ms. It waits
        // until the stub holds the report and the pending file is empty.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var reports = await http.GetFromJsonAsync<JsonElement[]>(TestEnvironment.ApiBaseUrl + "/client-errors");
            report = reports!.LastOrDefault(item => item.GetProperty("operation").GetString() == "读取主题失败");
            if (report.ValueKind != JsonValueKind.Undefined && File.ReadAllText(pending) == "[]") break;
            await Task.Delay(100);
        }
        Assert.Equal("windows-client", report.GetProperty("source").GetString());
        Assert.Equal("doubao", report.GetProperty("targetApplication").GetString());
        // The home folder in the message is replaced by "~".
        Assert.Equal("无法读取 ~/.config/workSkin/theme.json", report.GetProperty("message").GetString());
        // After a successful send, the pending queue file holds an empty list.
        Assert.Equal("[]", File.ReadAllText(pending));
    }
}

public class MaterialRuleTests
{
    /// <summary>
    /// Every URL defaults to "", which is not an http(s) link.
    /// </summary>
    private static MaterialItem Item(string type = "image", string image = "", string thumb = "", string file = "", string video = "", string download = "", string jump = "", string id = "a", string title = "标题") =>
        new(id, title, "c", image, thumb, type, "1920x1080", file, video, download, "", jump);

    [Fact]
    public void MediaFormatReadsSignaturesAndRefusesQuickTime()
    {
        byte[] mp4 = [0, 0, 0, 24, .. "ftypisom"u8];
        byte[] mov = [0, 0, 0, 20, .. "ftypqt  "u8];
        Assert.Equal(".jpg", MaterialMediaFormat.Detect([0xFF, 0xD8, 0xFF, 0xE0], null, null, null, false).Extension);
        Assert.Equal(".png", MaterialMediaFormat.Detect([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], null, null, null, false).Extension);
        Assert.Equal(".gif", MaterialMediaFormat.Detect("GIF89a"u8, null, null, null, false).Extension);
        Assert.Equal(".webp", MaterialMediaFormat.Detect("RIFF\0\0\0\0WEBP"u8, null, null, null, false).Extension);
        // A claimed JPEG type does not rescue bytes that match no signature.
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect("<html>"u8, "image/jpeg", null, null, false));
        // The ".mov" in the query string is ignored; only the path counts.
        Assert.Equal(new MaterialMediaFormat(".mp4", true), MaterialMediaFormat.Detect(mp4, "video/mp4", "a.mp4", "http://cdn/a.mp4?x=.mov", true));
        // Any one QuickTime hint refuses the file, and a video never passes as an image.
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect(mov, "video/mp4", null, null, true));
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect(mp4, "video/quicktime", null, null, true));
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect(mp4, null, "clip.MOV", null, true));
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect(mp4, null, null, "http://cdn/clip.mov", true));
        // Image bytes are refused when a video is expected.
        Assert.Throws<InvalidOperationException>(() => MaterialMediaFormat.Detect([0xFF, 0xD8, 0xFF, 0xE0], null, null, null, true));
    }

    [Fact]
    public void ItemChoosesItsPreviewSourceAndJumpAddresses()
    {
        Assert.Equal("http://t/", Item(image: "http://i/", thumb: "http://t/").PreviewUrl);
        // A relative thumbnail is skipped, so the full image is used.
        Assert.Equal("https://i/", Item(image: "https://i/", thumb: "/relative.jpg").PreviewUrl);
        Assert.Equal("", Item(image: "file:///c:/a.jpg").PreviewUrl);
        // For an image, the download link beats both the video and the file link.
        Assert.Equal("http://d/", Item(video: "http://v/", download: "http://d/", file: "http://f/").SourceUrl);
        Assert.Equal("http://v/", Item("VIDEO", video: "http://v/", download: "http://d/").SourceUrl);
        // An ftp video link is skipped, so the chain falls through to the image.
        Assert.Equal("http://i/", Item("video", image: "http://i/", video: "ftp://v/").SourceUrl);
        Assert.Equal("", Item().SourceUrl);
        Assert.Equal("https://j/x", Item(jump: "  https://j/x ").JumpTargetUrl);
        // A non-web scheme yields null.
        Assert.Null(Item(jump: "javascript:alert(1)").JumpTargetUrl);
    }

    [Fact]
    public void PresetStoreKeepsVideosOncePerIdSortedWithShortTitles()
    {
        // Each run starts with no preset file.
        File.Delete(AppPaths.MaterialPresetsPath);
        // The title is 40 characters long and is stored cut to 36.
        var longTitle = "A" + new string('长', 39);
        MaterialPresetStore.Upsert(new DownloadedMaterial(Item("video", id: "v1", title: "旧名字"), "/m/v1.mp4", "", false));
        MaterialPresetStore.Upsert(new DownloadedMaterial(Item("image", id: "i1", title: "图片"), "/m/i1.jpg", "", false));
        MaterialPresetStore.Upsert(new DownloadedMaterial(Item("video", id: "v2", title: "B 视频"), "/m/v2.mp4", "/m/v2.preview.png", false));
        // A second upsert of v1 replaces its title instead of adding a duplicate. The image i1 is
        // never stored.
        MaterialPresetStore.Upsert(new DownloadedMaterial(Item("video", id: "v1", title: longTitle), "/m/v1.mp4", "", true));
        Assert.Equal([
            new MaterialVideoPreset("v1", longTitle[..36], "/m/v1.mp4", ""),
            new MaterialVideoPreset("v2", "B 视频", "/m/v2.mp4", "/m/v2.preview.png")
        ], MaterialPresetStore.Load());

        // A preset file that cannot be read is kept, not overwritten by the next video.
        File.WriteAllText(AppPaths.MaterialPresetsPath, "[{\"Id\":\"v1\",");
        MaterialPresetStore.Upsert(new DownloadedMaterial(Item("video", id: "v3", title: "C"), "/m/v3.mp4", "", false));
        Assert.Equal("[{\"Id\":\"v1\",", File.ReadAllText(AppPaths.MaterialPresetsPath));
    }
}
