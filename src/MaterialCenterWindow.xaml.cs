/*
 * Shows remote materials as a paged card grid filtered by category, search text and an image/video
 * type, and downloads and applies a chosen card through the callback passed to the constructor.
 * Every filter, page or search change updates the shared state fields and calls
 * LoadMaterialsAsync, which clears the cards and uses a version counter so only the newest fetch
 * fills them. Loaded sizes the window, builds the category buttons and only then sets _loaded, so
 * category and search events before that start no loads. Holding the left button for 250 ms turns
 * the press into a window drag, and the release after that drag is marked handled.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace WorkSkin.Windows;

public partial class MaterialCenterWindow : Window
{
    /// <summary>
    /// Cards per page; a short page is padded to this many slots with invisible placeholders.
    /// </summary>
    private const int PageSize = 8;
    private readonly MaterialService _service;
    private readonly BrowserMediaFetcher _browserMediaFetcher;
    private readonly Func<DownloadedMaterial, Task> _apply;
    /// <summary>
    /// Each keystroke restarts this timer, so the list reloads only after typing pauses for 280 ms.
    /// </summary>
    private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(280) };
    /// <summary>
    /// How long the left button must stay down before the press becomes a window drag.
    /// </summary>
    private readonly DispatcherTimer _windowDragTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Null means the "全部" button, i.e. no category filter.
    /// </summary>
    private string? _categoryId;
    /// <summary>
    /// One-based; after each load it is clamped to the page count.
    /// </summary>
    private int _page = 1;
    private int _total;
    /// <summary>
    /// False until the categories exist; category Checked and search changes are ignored before
    /// then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// "image", "video" or null for both types.
    /// </summary>
    private string? _typeFilter;
    /// <summary>
    /// Counts material loads; a load whose fetch returns after a newer one has started shows nothing.
    /// </summary>
    private int _loadVersion;
    /// <summary>
    /// True from a left press until release, deactivation or drag start; the drag timer acts only
    /// while it is set.
    /// </summary>
    private bool _dragPressActive;
    /// <summary>
    /// Set when a drag starts so the matching mouse-up is marked handled and clicks nothing.
    /// </summary>
    private bool _suppressDragRelease;

    internal MaterialCenterWindow(Func<DownloadedMaterial, Task> apply)
    {
        InitializeComponent();
        _browserMediaFetcher = new BrowserMediaFetcher(RootGrid);
        // All the service's remote fetches go through this fetcher, which is disposed when the
        // window closes.
        _service = new(_browserMediaFetcher.FetchAsync);
        _apply = apply;
        // The timer stops itself so it fires once per pause, and a new search starts from page 1.
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); _page = 1; await LoadMaterialsAsync(); };
        _windowDragTimer.Tick += (_, _) => BeginLongPressDrag();
        PreviewMouseLeftButtonDown += Window_PreviewMouseLeftButtonDown;
        PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
        // Losing focus mid-press cancels the pending drag, so a press whose release went elsewhere
        // cannot start one later.
        Deactivated += (_, _) => CancelLongPressDrag();
        Closed += (_, _) =>
        {
            _searchTimer.Stop();
            _windowDragTimer.Stop();
            _browserMediaFetcher.Dispose();
        };
        // Order matters: "全部" is added checked while _loaded is false, so it starts no load; the
        // single load runs after _loaded is set.
        Loaded += async (_, _) =>
        {
            ConstrainToWorkArea();
            await LoadCategoriesAsync();
            _loaded = true;
            await LoadMaterialsAsync();
        };
    }

    private void ConstrainToWorkArea()
    {
        var workArea = SystemParameters.WorkArea;
        // Caps the window at 883 x 960 but keeps 24 px spare on small screens, e.g. a 1366 x 728
        // work area gives 883 x 704.
        Width = Math.Min(883, workArea.Width - 24);
        Height = Math.Min(960, workArea.Height - 24);
    }

    internal void RecordOpen() => _service.RecordMaterialCenterOpen();

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        _suppressDragRelease = false;
        _dragPressActive = true;
        _windowDragTimer.Stop();
        // Stopping first restarts the 250 ms count from this press.
        _windowDragTimer.Start();
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        CancelLongPressDrag();
        // Ordinary clicks pass through; only the release that ends a drag is swallowed.
        if (!_suppressDragRelease) return;
        _suppressDragRelease = false;
        e.Handled = true;
    }

    private void BeginLongPressDrag()
    {
        _windowDragTimer.Stop();
        // The button may already be up without an up event reaching the window; then no drag
        // starts.
        if (!_dragPressActive || Mouse.LeftButton != MouseButtonState.Pressed) return;

        _dragPressActive = false;
        _suppressDragRelease = true;
        // DragMove throws InvalidOperationException if the left button is no longer down, so there
        // is then no release to suppress.
        try { DragMove(); }
        catch (InvalidOperationException) { _suppressDragRelease = false; }
    }

    private void CancelLongPressDrag()
    {
        _windowDragTimer.Stop();
        _dragPressActive = false;
    }

    private async Task LoadCategoriesAsync()
    {
        // Refresh rebuilds the buttons, so the old ones are removed first.
        CategoryPanel.Children.Clear();
        // "全部" comes back checked without raising Checked, so the stored category and page
        // follow it here.
        _categoryId = null;
        _page = 1;
        AddCategory("全部", null, true);
        try
        {
            // On failure only "全部" remains and the status shows the error.
            var categories = await _service.FetchCategoriesAsync();
            foreach (var category in categories)
                AddCategory(category.Name, category.Id, false);
        }
        catch (Exception ex)
        {
            StatusText.Text = $"分类加载失败：{ex.Message}";
            Log.Error("素材分类加载失败", ex);
        }
    }

    private void AddCategory(string title, string? id, bool selected)
    {
        // Tag holds the category id, null for "全部"; the shared GroupName keeps one button checked.
        var button = new RadioButton { Content = title, Tag = id, IsChecked = selected, GroupName = "material-category", Style = (Style)FindResource("CategoryButton") };
        button.Checked += async (_, _) =>
        {
            if (!_loaded) return;
            _categoryId = button.Tag as string;
            _page = 1;
            await LoadMaterialsAsync();
        };
        CategoryPanel.Children.Add(button);
    }

    private async Task LoadMaterialsAsync()
    {
        // Example: page 2 then page 3 requested quickly gives versions 1 and 2; if page 2's result
        // arrives last it sees 1 != 2 and is dropped.
        var version = ++_loadVersion;
        CardsPanel.Children.Clear();
        StatusText.Text = "正在加载素材…";
        try
        {
            var result = await _service.FetchMaterialsAsync(_categoryId, SearchBox.Text.Trim(), _typeFilter, _page, PageSize);
            if (version != _loadVersion) return;
            _total = result.Total;
            foreach (var item in result.List) CardsPanel.Children.Add(CreateCard(item));
            // Pads to PageSize slots so a short last page keeps the grid layout; even slots get a
            // 12 px right margin.
            for (var index = result.List.Count; index < PageSize; index++)
                CardsPanel.Children.Add(new Border { Margin = new Thickness(0, 0, index % 2 == 0 ? 12 : 0, 14), Opacity = 0 });
            // Example: 17 items give ceil(2.125) = 3 pages; 0 items still give 1 page.
            var pageCount = Math.Max(1, (int)Math.Ceiling(_total / (double)PageSize));
            // Example: page 4 with 3 pages shows "3 / 3".
            _page = Math.Clamp(_page, 1, pageCount);
            PageText.Text = $"{_page} / {pageCount}";
            PreviousButton.IsEnabled = _page > 1;
            NextButton.IsEnabled = _page < pageCount;
            StatusText.Text = _total == 0 ? "暂无素材" : $"共 {_total} 个素材";
        }
        catch (Exception ex)
        {
            // A stale load still logs its failure but does not overwrite the status of a newer
            // load.
            if (version == _loadVersion) StatusText.Text = $"加载失败：{ex.Message}";
            Log.Error("素材中心加载失败", ex);
        }
    }

    private Border CreateCard(MaterialItem item)
    {
        var grid = new Grid { Background = new SolidColorBrush(Color.FromRgb(40, 42, 49)), ClipToBounds = true };
        var image = new Image { Stretch = Stretch.UniformToFill };
        // Not awaited: the image fills in when the preview arrives, and failures are logged
        // inside.
        if (!string.IsNullOrWhiteSpace(item.PreviewUrl)) _ = LoadPreviewAsync(image, item);
        grid.Children.Add(image);

        var info = new Border { Height = 42, VerticalAlignment = VerticalAlignment.Bottom, Background = new SolidColorBrush(Color.FromArgb(220, 24, 25, 30)), Padding = new Thickness(11, 0, 11, 0) };
        info.Child = new TextBlock { Text = item.Title, VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        grid.Children.Add(info);

        var badge = new Border { Background = new SolidColorBrush(Color.FromArgb(220, 30, 31, 36)), CornerRadius = new CornerRadius(5), Margin = new Thickness(9), Padding = new Thickness(8, 3, 8, 3), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        badge.Child = new TextBlock { Text = item.TypeTitle, Foreground = Brushes.White, FontSize = 12 };
        grid.Children.Add(badge);

        // The download overlay is shown only while the mouse is over the card.
        var overlay = new Border { Background = new SolidColorBrush(Color.FromArgb(135, 0, 0, 0)), Visibility = Visibility.Collapsed };
        // The item travels in Tag to Download_Click.
        var button = new Button { Content = "下载并应用", Width = 118, Height = 34, Tag = item, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        button.Click += Download_Click;
        overlay.Child = button;
        grid.Children.Add(overlay);
        grid.MouseEnter += (_, _) => overlay.Visibility = Visibility.Visible;
        grid.MouseLeave += (_, _) => overlay.Visibility = Visibility.Collapsed;

        if (item.JumpTargetUrl is { } jumpUrl)
        {
            var jumpButton = new Button
            {
                Content = "打开跳转",
                Tag = jumpUrl,
                Margin = new Thickness(9),
                Padding = new Thickness(8, 2, 8, 2),
                MinWidth = 0,
                Height = 25,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 250, 224)),
                Background = new SolidColorBrush(Color.FromArgb(190, 8, 10, 16)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(225, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                ToolTip = "使用系统默认浏览器打开"
            };
            jumpButton.Click += Jump_Click;
            // Keeps the jump button above the hover overlay so it stays clickable.
            Panel.SetZIndex(jumpButton, 3);
            grid.Children.Add(jumpButton);
        }

        return new Border { Child = grid, Height = 184, Margin = new Thickness(0, 0, 12, 14), Background = grid.Background, CornerRadius = new CornerRadius(10), ClipToBounds = true, Cursor = Cursors.Hand };
    }

    private void Jump_Click(object sender, RoutedEventArgs e)
    {
        // Marked handled so the click does not also reach the card under it.
        e.Handled = true;
        if (sender is not Button { Tag: string url } || !MaterialItem.IsHttpUrl(url)) return;
        // UseShellExecute hands the URL to the system's default browser.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error($"打开素材跳转地址失败：url={url}", ex); StatusText.Text = $"打开跳转失败：{ex.Message}"; }
    }

    private async Task LoadPreviewAsync(Image image, MaterialItem item)
    {
        try
        {
            var previewContent = await _service.DownloadPreviewAsync(item.PreviewUrl, default);
            using var stream = new MemoryStream(MaterialPreviewDecoder.ToWpfImageBytes(previewContent));
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the stream can be disposed
            // afterwards; Freeze makes the bitmap immutable.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            Log.Error($"素材封面加载失败：material={item.Id}", ex);
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: MaterialItem item } button) return;
        // Disabled until download and apply finish, so one card cannot start twice.
        button.IsEnabled = false;
        try
        {
            StatusText.Text = $"正在下载：{item.Title}…";
            // The value is a fraction; P0 shows 0.42 as a whole percentage, 42.
            var progress = new Progress<double>(value => StatusText.Text = $"正在下载：{item.Title}… {value:P0}");
            var material = await _service.DownloadAsync(item, progress);
            StatusText.Text = material.WasCached ? "已找到本地素材，正在直接应用…" : "下载完成，正在应用…";
            await _apply(material);
            StatusText.Text = $"已应用：{item.Title}";
        }
        catch (Exception ex)
        {
            Log.Error($"素材下载应用失败：material={item.Id}, title={item.Title}", ex);
            StatusText.Text = $"应用失败：{ex.Message}";
        }
        finally { button.IsEnabled = true; }
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Before loading finishes, text changes start no timer.
        if (!_loaded) return;
        _searchTimer.Stop();
        _searchTimer.Start();
    }

    private async void ImageFilter_Click(object sender, RoutedEventArgs e)
    {
        // Image and video toggles exclude each other; unchecking the active one clears the type
        // filter.
        if (ImageFilterButton.IsChecked == true) VideoFilterButton.IsChecked = false;
        _typeFilter = ImageFilterButton.IsChecked == true ? "image" : null;
        _page = 1;
        await LoadMaterialsAsync();
    }

    private async void VideoFilter_Click(object sender, RoutedEventArgs e)
    {
        if (VideoFilterButton.IsChecked == true) ImageFilterButton.IsChecked = false;
        _typeFilter = VideoFilterButton.IsChecked == true ? "video" : null;
        _page = 1;
        await LoadMaterialsAsync();
    }
    /// <summary>
    /// Rebuilding categories resets the selection to "全部" and the page to 1 before reloading.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e) { await LoadCategoriesAsync(); await LoadMaterialsAsync(); }
    private async void Previous_Click(object sender, RoutedEventArgs e) { if (_page <= 1) return; _page--; await LoadMaterialsAsync(); }
    /// <summary>
    /// Example: on page 2 with 16 items, 2 * 8 &gt;= 16, so there is no next page.
    /// </summary>
    private async void Next_Click(object sender, RoutedEventArgs e) { if (_page * PageSize >= _total) return; _page++; await LoadMaterialsAsync(); }
}
