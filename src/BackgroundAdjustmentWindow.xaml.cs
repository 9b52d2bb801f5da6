/*
 * A WPF dialog for adjusting background brightness, video overlay opacity, theme brightness and
 * text colour, previewing each change live through the supplied apply delegate. Every slider or
 * radio change restarts a 250 ms debounce timer. When it fires, the current settings become the
 * single pending preview, which one preview loop applies, so a burst of edits collapses into the
 * newest value. Apply flushes that preview, rethrows the last preview error and records the
 * settings as committed. Closing with uncommitted changes cancels the close, waits for the loop,
 * reapplies the committed settings and then closes again.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WorkSkin.Windows;

public partial class BackgroundAdjustmentWindow : Window
{
    /// <summary>
    /// Because each change stops and restarts this timer, a preview runs only 250 ms after the last
    /// edit.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(250)
    };

    private readonly Func<BackgroundAdjustmentSettings, Task> _apply;
    private bool _initialized;
    private bool _allowClose;
    private bool _closing;
    private bool _hasUncommittedChanges;
    private string _selectedTextColor = "auto";
    private BackgroundAdjustmentSettings _committedSettings;
    /// <summary>
    /// This holds a single slot rather than a queue, so a newer value overwrites an older one that
    /// has not been applied yet.
    /// </summary>
    private BackgroundAdjustmentSettings? _pendingPreview;
    private Exception? _lastPreviewError;
    /// <summary>
    /// It starts completed so that the first StartPreview call launches the loop.
    /// </summary>
    private Task _previewLoopTask = Task.CompletedTask;

    internal BackgroundAdjustmentWindow(ThemeSnapshot theme, Func<BackgroundAdjustmentSettings, Task> apply)
    {
        InitializeComponent();
        _apply = apply;
        // Stored fractions become slider percentages clamped to each slider's range, so a theme
        // brightness of 1.5 becomes 150 and is clamped to 130.
        BackgroundBrightnessSlider.Value = Math.Clamp(theme.BackgroundBrightness * 100, 10, 100);
        VideoOverlaySlider.Value = Math.Clamp(theme.VideoOverlayOpacity * 100, 0, 40);
        ThemeBrightnessSlider.Value = Math.Clamp(theme.ThemeBrightness * 100, 50, 130);
        // The "mono" colour has no radio button of its own and is shown as "white".
        var initialTextColor = string.Equals(theme.TextColor, "mono", StringComparison.OrdinalIgnoreCase)
            ? "white"
            : theme.TextColor;
        // If no radio tag matches the theme's colour, the first radio button is selected instead.
        var initial = TextColorTags.Children.OfType<System.Windows.Controls.RadioButton>()
                                           .FirstOrDefault(item => string.Equals(item.Tag as string, initialTextColor, StringComparison.OrdinalIgnoreCase))
                      ?? TextColorTags.Children.OfType<System.Windows.Controls.RadioButton>().First();
        initial.IsChecked = true;
        _selectedTextColor = initial.Tag as string ?? "auto";
        // This is the baseline restored on close when changes were previewed but never applied.
        _committedSettings = CurrentSettings();
        _previewTimer.Tick += PreviewTimer_Tick;
        Closing += Window_Closing;
        // The flag is set last so that value-change events raised while the controls are being
        // filled neither update labels nor queue previews.
        _initialized = true;
        UpdateValues();
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        UpdateValues();
        QueuePreview();
    }

    private void TextColor_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is System.Windows.Controls.RadioButton button && button.Tag is string textColor)
            _selectedTextColor = textColor;
        QueuePreview();
    }

    private void UpdateValues()
    {
        if (!_initialized) return;
        BackgroundBrightnessValue.Text = $"{BackgroundBrightnessSlider.Value:0}%";
        VideoOverlayValue.Text = $"{VideoOverlaySlider.Value:0}%";
        ThemeBrightnessValue.Text = $"{ThemeBrightnessSlider.Value:0}%";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        ApplyButton.IsEnabled = false;
        try
        {
            // This throws when the latest preview failed, which skips marking the settings as
            // committed.
            await FlushPreviewAsync();
            _committedSettings = CurrentSettings();
            _hasUncommittedChanges = false;
            ApplyButton.Content = "已应用";
        }
        catch (Exception ex)
        {
            Log.Error("背景调整应用失败", ex);
            MessageBox.Show(ex.Message, "背景调整失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            ApplyButton.IsEnabled = true;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private BackgroundAdjustmentSettings CurrentSettings()
    {
        // Percent values are turned back into fractions rounded to two decimals, so 75.4 becomes
        // 0.75.
        return new BackgroundAdjustmentSettings(
            Math.Round(BackgroundBrightnessSlider.Value / 100, 2),
            Math.Round(VideoOverlaySlider.Value / 100, 2),
            Math.Round(ThemeBrightnessSlider.Value / 100, 2),
            _selectedTextColor);
    }

    private void QueuePreview()
    {
        if (!_initialized || _closing) return;
        _hasUncommittedChanges = true;
        ApplyButton.Content = "应用";
        _previewTimer.Stop();
        _previewTimer.Start();
    }

    private void PreviewTimer_Tick(object? sender, EventArgs e)
    {
        _previewTimer.Stop();
        StartPreview(CurrentSettings());
    }

    private void StartPreview(BackgroundAdjustmentSettings settings)
    {
        _pendingPreview = settings;
        // If a loop is already running, it picks up the new pending settings on its next iteration
        // instead of a second loop starting.
        if (_previewLoopTask.IsCompleted)
            _previewLoopTask = RunPreviewLoopAsync();
    }

    private async Task RunPreviewLoopAsync()
    {
        while (true)
        {
            var settings = _pendingPreview;
            if (settings is null) return;
            _pendingPreview = null;
            try
            {
                await _apply(settings);
                // The error therefore reflects only the most recent apply; a later success clears
                // an earlier failure.
                _lastPreviewError = null;
            }
            catch (Exception ex)
            {
                _lastPreviewError = ex;
                Log.Error("背景调整实时预览失败", ex);
            }
        }
    }

    private async Task FlushPreviewAsync()
    {
        _previewTimer.Stop();
        StartPreview(CurrentSettings());
        // Awaiting the loop covers the settings just made pending, so the window's current values
        // have been applied when this returns.
        await _previewLoopTask;
        if (_lastPreviewError is not null) throw _lastPreviewError;
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowClose || !_hasUncommittedChanges) return;
        // The close must be cancelled before the first await, because the handler returns to WPF
        // at that point.
        e.Cancel = true;
        // Further close requests while the restore is running are cancelled and otherwise ignored.
        if (_closing) return;
        _closing = true;
        IsEnabled = false;
        _previewTimer.Stop();
        try
        {
            await _previewLoopTask;
            await _apply(_committedSettings);
        }
        catch (Exception ex)
        {
            Log.Error("关闭背景调整时恢复设置失败", ex);
            MessageBox.Show(ex.Message, "恢复设置失败", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _allowClose = true;
            // Close is deferred through the dispatcher; _allowClose lets that second Closing pass,
            // even after a failed restore.
            Dispatcher.BeginInvoke(Close);
        }
    }
}
