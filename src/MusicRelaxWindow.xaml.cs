/*
 * Shows a searchable, category-filtered grid of bundled relaxation tracks and plays one at a time
 * through a single MediaPlayer that loops the current track. Every user action (search, category,
 * refresh, play/pause) changes the state fields and then calls RenderGrid and UpdateFooter, which
 * rebuild the UI from those fields. Cards are rebuilt from scratch on each render, so the
 * play/pause icon comes from _current and _playing, not from the previous card. The constructor
 * must run InitializeComponent before the first render because FilteredItems reads the
 * XAML-defined SearchBox.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;

namespace WorkSkin.Windows;

/// <summary>音乐放松屋</summary>
public partial class MusicRelaxWindow : Window
{
    // ---------- 音频列表（参考 WireBox 风格，使用随包本地音频与封面） ----------
    private sealed record RelaxMusicItem(
        string Id,
        string Name,
        string Category,
        string Description,
        string FileName,
        string CoverPath,
        Color LeftColor,
        Color RightColor);

    /// <summary>
    /// Built once in the constructor and never changed, so each item keeps its reference identity,
    /// which CreateCard and Track_Click rely on through ReferenceEquals.
    /// </summary>
    private readonly List<RelaxMusicItem> _items;
    // ---------- 运行态 ----------
    private readonly MediaPlayer _player = new();
    /// <summary>
    /// Null until the first open; only set after the file-exists check passes, and cleared when
    /// the media fails.
    /// </summary>
    private RelaxMusicItem? _current;
    /// <summary>
    /// Null means "all categories"; otherwise only items whose Category equals this tag exactly are
    /// shown.
    /// </summary>
    private string? _category;
    /// <summary>
    /// True only while _current is actively playing; false when paused, after a failure, or before
    /// any track is opened.
    /// </summary>
    private bool _playing;
    /// <summary>
    /// Remembered separately from the player volume so it can be reapplied after a new file is
    /// opened in Track_Click.
    /// </summary>
    private bool _muted;

    public MusicRelaxWindow()
    {
        InitializeComponent();
        _items =
        [
            new("white-noise", "雪白噪音", "白噪音",
                "纯净雪域般的白噪音，\n隔绝干扰，放空思绪。", "white-noise.wav",
                "Assets/MusicCovers/white-noise.png",
                Color.FromRgb(29, 76, 86), Color.FromRgb(57, 77, 91)),
            new("brown-noise", "棕褐噪音", "白噪音",
                "低频的棕褐噪音，\n沉稳陪伴，助你放松。", "brown-noise.wav",
                "Assets/MusicCovers/brown-noise.png",
                Color.FromRgb(94, 67, 54), Color.FromRgb(52, 48, 46)),
            new("morning-piano", "晨雾钢琴", "轻音乐",
                "轻柔钢琴旋律，\n专注当下，安静陪伴。", "morning-piano.wav",
                "Assets/MusicCovers/morning-piano.png",
                Color.FromRgb(99, 76, 59), Color.FromRgb(58, 64, 64)),
            new("night-desk", "深夜书桌", "轻音乐",
                "夜色与纸页的低语，\n适合阅读与放松。", "night-desk.wav",
                "Assets/MusicCovers/night-desk.png",
                Color.FromRgb(47, 70, 82), Color.FromRgb(88, 59, 64)),
            new("fireplace", "壁炉余温", "自然声",
                "炉火轻响，余温绵长，\n治愈每一个疲惫的时刻。", "fireplace.wav",
                "Assets/MusicCovers/fireplace.png",
                Color.FromRgb(104, 65, 47), Color.FromRgb(73, 49, 43)),
            new("window-rain", "窗外细雨", "自然声",
                "细雨轻敲窗棂，\n舒缓情绪，静心入眠。", "window-rain.wav",
                "Assets/MusicCovers/window-rain.png",
                Color.FromRgb(30, 82, 88), Color.FromRgb(94, 64, 67)),
            new("forest-stream", "林间溪流", "自然声",
                "林间流水清澈回响，\n让呼吸慢慢舒展。", "forest-stream.wav",
                "Assets/MusicCovers/forest-stream.png",
                Color.FromRgb(35, 91, 78), Color.FromRgb(45, 67, 65)),
            new("sea-tide", "海边潮汐", "自然声",
                "海浪随潮汐往复，\n在起伏间找回平静。", "sea-tide.wav",
                "Assets/MusicCovers/sea-tide.png",
                Color.FromRgb(31, 78, 97), Color.FromRgb(43, 62, 81)),
            new("wind-noise", "风声白噪音", "白噪音",
                "柔和风声缓缓流动，\n隔绝干扰，放松思绪。", "mixkit-wind-blowing-ambience-2658.wav",
                "Assets/MusicCovers/white-noise.png",
                Color.FromRgb(31, 82, 88), Color.FromRgb(43, 61, 70)),
            new("heavy-rain", "强雨滴声", "自然声",
                "密集雨滴落下，\n沉浸雨幕，舒缓身心。", "mixkit-heavy-rain-drops-2399.wav",
                "Assets/MusicCovers/window-rain.png",
                Color.FromRgb(30, 82, 88), Color.FromRgb(94, 64, 67))
        ];
        // Loops the track: when it ends, playback rewinds to the start instead of stopping.
        _player.MediaEnded += (_, _) => RestartCurrent();
        _player.MediaFailed += (_, args) =>
        {
            // Cleared before the dialog so the re-rendered cards show the play icon again, and a
            // second click on the failed track opens its file anew instead of resuming it.
            _playing = false;
            _current = null;
            var message = "播放失败：" + (args.ErrorException?.Message ?? "无法读取音频");
            Log.Error("音乐放松屋播放失败", args.ErrorException);
            MessageBox.Show(this, message, "播放失败", MessageBoxButton.OK, MessageBoxImage.Error);
            RenderGrid();
        };
        // Stops and closes the player on window close so playback does not outlive the window and
        // the open file is released.
        Closed += (_, _) => { _player.Stop(); _player.Close(); };
        RenderGrid();
        UpdateFooter();
    }

    /// <summary>
    /// Volume is either 0 or 1; there is no intermediate level.
    /// </summary>
    public void SetMuted(bool muted)
    {
        _muted = muted;
        _player.Volume = muted ? 0 : 1;
        UpdateFooter();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = string.IsNullOrEmpty(SearchBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        RenderGrid();
        UpdateFooter();
    }

    private void Category_Click(object sender, RoutedEventArgs e)
    {
        // A category button whose Tag is missing, not a string, or empty falls back to null, which
        // shows every item.
        _category = (sender as RadioButton)?.Tag as string;
        if (string.IsNullOrEmpty(_category)) _category = null;
        RenderGrid();
        UpdateFooter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        RenderGrid();
        UpdateFooter();
    }

    private RelaxMusicItem[] FilteredItems()
    {
        // The query is trimmed, so a search box holding only spaces counts as empty and matches
        // everything.
        var query = SearchBox.Text.Trim();
        // Category and search filters combine with AND; the text matches case-insensitively
        // against name, category or description. For example, a category tag that no item uses
        // gives an empty array, and RenderGrid then shows the "not found" message.
        return [.. _items.Where(item =>
            (_category is null || item.Category == _category) &&
            (query.Length == 0 ||
             item.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             item.Category.Contains(query, StringComparison.OrdinalIgnoreCase) ||
             item.Description.Contains(query, StringComparison.OrdinalIgnoreCase)))];
    }

    private void RenderGrid()
    {
        MusicGrid.Children.Clear();
        var items = FilteredItems();
        foreach (var item in items) MusicGrid.Children.Add(CreateCard(item));
        // The empty-result message is added in place of cards, so the grid is never left blank.
        if (items.Length == 0)
            MusicGrid.Children.Add(new TextBlock
            {
                Text = "没有找到匹配的音乐", Foreground = Brushes.Gray, FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 36, 0, 0)
            });
    }

    private Border CreateCard(RelaxMusicItem item)
    {
        // Only the card for the current item shows the pause glyph, and only while it is playing;
        // a paused current track shows the play glyph again.
        var playing = ReferenceEquals(_current, item) && _playing;
        // A gradient angle of 0 runs horizontally, from LeftColor on the left to RightColor on the
        // right.
        var card = new Border
        {
            Height = 132, Margin = new Thickness(8), CornerRadius = new CornerRadius(18),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(145, 196, 210, 214)),
            Background = new LinearGradientBrush(item.LeftColor, item.RightColor, 0)
        };

        var grid = new Grid { Margin = new Thickness(13) };
        // Three columns: fixed cover width, a star column for the text that takes the rest, and a
        // fixed column for the play button.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(106) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(46) });

        var cover = new Border { Width = 104, Height = 104, CornerRadius = new CornerRadius(14), Background = LoadCover(item.CoverPath) };
        grid.Children.Add(cover);

        var text = new StackPanel { Margin = new Thickness(18, 8, 6, 0) };
        // The title is a button carrying the item in Tag, so clicking the name behaves exactly
        // like the play button.
        var title = new Button
        {
            Content = item.Name, Tag = item, Background = Brushes.Transparent, BorderThickness = new Thickness(0),
            Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeights.Bold,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand, Padding = new Thickness(0)
        };
        title.Click += Track_Click;
        text.Children.Add(title);
        text.Children.Add(new TextBlock
        {
            Text = item.Description,
            Foreground = new SolidColorBrush(Color.FromRgb(224, 222, 220)), FontSize = 13,
            LineHeight = 20, Margin = new Thickness(0, 7, 0, 0), TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var play = new Button
        {
            Content = playing ? "Ⅱ" : "▶", Tag = item, Width = 40, Height = 40,
            VerticalAlignment = VerticalAlignment.Bottom,
            Background = new SolidColorBrush(Color.FromArgb(72, 20, 27, 30)),
            Foreground = new SolidColorBrush(Color.FromRgb(255, 116, 94)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(150, 210, 210, 210)), BorderThickness = new Thickness(1),
            FontSize = playing ? 16 : 18, Cursor = System.Windows.Input.Cursors.Hand
        };
        // Looked up from the window's resources on every card; an undefined "GlassButton" key
        // throws here.
        play.Style = (Style)FindResource("GlassButton");
        play.Click += Track_Click;
        Grid.SetColumn(play, 2);
        grid.Children.Add(play);

        card.Child = grid;
        return card;
    }

    private static ImageBrush LoadCover(string resourcePath)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // Pack URI into the workSkin assembly's embedded resources, so covers come from the build
        // and not from disk.
        bitmap.UriSource = new Uri($"pack://application:,,,/workSkin;component/{resourcePath}", UriKind.Absolute);
        // OnLoad decodes the whole image during EndInit, and Freeze then makes the bitmap
        // immutable so the brush can be shared freely.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.EndInit();
        bitmap.Freeze();
        return new ImageBrush(bitmap) { Stretch = Stretch.UniformToFill };
    }

    private void Track_Click(object sender, RoutedEventArgs e)
    {
        // Both buttons on a card put the item in Tag; any other sender is ignored.
        if (sender is not Button { Tag: RelaxMusicItem item }) return;
        // Three cases: the same item playing is paused; the same item paused resumes from its
        // current position; any other item opens its file from the start.
        if (ReferenceEquals(_current, item) && _playing)
        {
            _player.Pause();
            _playing = false;
        }
        else if (ReferenceEquals(_current, item))
        {
            _player.Play();
            _playing = true;
        }
        else
        {
            // Tracks are read from the presets folder under the config root, not from the bundled
            // resources used for covers.
            var path = Path.Combine(AppPaths.ConfigRoot, "presets", item.FileName);
            if (!File.Exists(path))
            {
                var message = "音乐文件缺失：" + item.FileName;
                Log.Error(message);
                MessageBox.Show(this, message, "播放失败", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returns before touching _current or the player, so a track already playing keeps
                // playing and the grid is not re-rendered.
                return;
            }
            _current = item;
            _player.Open(new Uri(path, UriKind.Absolute));
            // Reapplied after Open so a newly opened track honours the current mute state.
            _player.Volume = _muted ? 0 : 1;
            _player.Play();
            _playing = true;
        }
        RenderGrid();
        UpdateFooter();
    }

    private void RestartCurrent()
    {
        // Nothing to restart if the last open failed and cleared _current.
        if (_current is null) return;
        _player.Position = TimeSpan.Zero;
        _player.Play();
        _playing = true;
        // Re-renders through the dispatcher so the cards and footer show the playing state after
        // the loop restarts.
        Dispatcher.Invoke(() => { RenderGrid(); UpdateFooter(); });
    }

    /// <summary>
    /// Counts only the items that pass the current filters, not the full list.
    /// </summary>
    private void UpdateFooter() =>
        FooterText.Text = $"共 {FilteredItems().Length} 首";

}
