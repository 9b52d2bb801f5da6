using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;

namespace WorkSkin.Windows;

/// <summary>The hub that opens every other window.</summary>
public partial class MainWindow : Window
{
    private readonly EngineClient _engine;
    private MusicRelaxWindow? _musicWindow;

    internal MainWindow(EngineClient engine)
    {
        InitializeComponent();
        _engine = engine;
        foreach (var app in SupportedAIApplication.All)
            ApplicationBox.Items.Add(new ComboBoxItem { Content = app.DisplayName, Tag = app });
        // Launch_Click and SelectedApplication cast the selected item without a null check, so an
        // item must always be selected.
        ApplicationBox.SelectedIndex = 0;
        // Any failure to read the licence shows the not-activated text instead of stopping the
        // window.
        try { LicenseText.Text = LicenseManager.Load().Expiry.DisplayText; }
        catch { LicenseText.Text = "未激活"; }
    }

    private SupportedAIApplication SelectedApplication => (SupportedAIApplication)((ComboBoxItem)ApplicationBox.SelectedItem).Tag;

    private void ApplicationBox_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        _engine.TargetApplication = SelectedApplication.Id;

    /// <summary>
    /// Starts the newest install with a free loopback debugging port, then the watcher on that port.
    /// </summary>
    private void Launch_Click(object sender, RoutedEventArgs e)
    {
        var app = SelectedApplication;
        try
        {
            // When nothing is found, the method stops with a status message before any port is
            // taken.
            var executable = PackagedApplication.FindStoreExecutables(app).FirstOrDefault();
            if (executable is null)
            {
                StatusText.Text = $"未找到已安装的 {app.DisplayName}";
                return;
            }
            // Port 0 lets the system pick a free loopback port. The listener is stopped so the
            // target app can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // False means no package manifest was found for the executable.
            if (!PackagedApplication.TryActivate(executable, "--remote-debugging-port=" + port))
            {
                StatusText.Text = $"无法启动 {app.DisplayName}：未找到安装包清单";
                return;
            }
            // The watcher only starts once activation succeeded, and it uses the port passed to
            // the app.
            _engine.StartWatcher(port);
            StatusText.Text = $"已启动 {app.DisplayName}";
        }
        catch (Exception ex)
        {
            Log.Error($"启动目标应用失败：{app.Id}", ex);
            StatusText.Text = $"启动失败：{ex.Message}";
        }
    }

    private void MaterialCenter_Click(object sender, RoutedEventArgs e)
    {
        // The window applies downloads through this method and therefore through this window's
        // engine client.
        var window = new MaterialCenterWindow(ApplyMaterialAsync);
        window.Show();
        window.RecordOpen();
    }

    private async Task ApplyMaterialAsync(DownloadedMaterial material)
    {
        // The preset is stored before the theme changes.
        MaterialPresetStore.Upsert(material);
        // For an image, video is set to "" so a video chosen earlier does not stay in the theme.
        ThemeSnapshot.SetMany(material.Item.IsVideo
            ? new Dictionary<string, object> { ["video"] = material.LocalPath, ["videoPreset"] = material.Item.Id }
            : new Dictionary<string, object> { ["image"] = material.LocalPath, ["video"] = "" });
        // The result is unused. A failing engine command throws, so the error reaches the caller.
        using var result = await _engine.RunAsync("apply");
    }

    private void BackgroundAdjustment_Click(object sender, RoutedEventArgs e) =>
        new BackgroundAdjustmentWindow(ThemeSnapshot.Load(), ApplyBackgroundAsync) { Owner = this }.ShowDialog();

    private async Task ApplyBackgroundAsync(BackgroundAdjustmentSettings settings)
    {
        // The values are fractions, for example 0.6 for 60%.
        ThemeSnapshot.SetMany(new Dictionary<string, object>
        {
            ["backgroundBrightness"] = settings.BackgroundBrightness,
            ["videoOverlayOpacity"] = settings.VideoOverlayOpacity,
            ["themeBrightness"] = settings.ThemeBrightness,
            ["textColor"] = settings.TextColor
        });
        using var result = await _engine.RunAsync("apply");
    }

    /// <summary>
    /// Only one relax room is open at a time; it takes the mute setting when it opens.
    /// </summary>
    private void MusicRelax_Click(object sender, RoutedEventArgs e)
    {
        if (_musicWindow is not null)
        {
            _musicWindow.Activate();
            return;
        }
        _musicWindow = new MusicRelaxWindow { Owner = this };
        // Clearing the field on close lets the next click open a new window.
        _musicWindow.Closed += (_, _) => _musicWindow = null;
        // Mute is set before Show, so the window never plays unmuted when the box is ticked.
        _musicWindow.SetMuted(MuteCheckBox.IsChecked == true);
        _musicWindow.Show();
    }

    /// <summary>
    /// With no window open nothing happens; the box is read again when a window opens.
    /// </summary>
    private void Mute_Click(object sender, RoutedEventArgs e) => _musicWindow?.SetMuted(MuteCheckBox.IsChecked == true);
}
