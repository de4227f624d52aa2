/*
 * Shows an overlay checklist of a model profile's assets and downloads the missing ones one after
 * another, with a progress bar on each row. ShowAsync builds the rows and returns a task that
 * Complete resolves when the dialog closes. The result is true after a finished download run. On a
 * plain dismiss, the result is whether the store reports the profile ready. Dismissing while a
 * download runs only cancels it, and the dialog stays open with rebuilt rows. The _downloading
 * flag blocks rebuilds on language change, a second start, and dismissal.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Pixelizer.Ai;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

/// <summary>
/// One-time checklist for a generate-model profile's assets.
/// </summary>
public partial class ModelInstallDialog : UserControl
{
    private readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;

    private readonly ModelStore _store;
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Task handed to the current ShowAsync caller; null once resolved or before the first show.
    /// </summary>
    private TaskCompletionSource<bool>? _pending;
    private CancellationTokenSource? _cts;
    private AiModelProfile _profile = AiModelCatalog.Sd15Profile;
    private bool _downloading;

    public ModelInstallDialog(ModelStore store)
    {
        _store = store;
        InitializeComponent();

        IsVisible = false;
        CloseBtn.Click += (_, _) => Dismiss();
        CancelBtn.Click += (_, _) => Dismiss();
        DownloadBtn.Click += async (_, _) => await StartDownload();

        // Presses on the panel are marked handled, so they stop routing and cannot dismiss the
        // dialog like a press on the scrim.
        Scrim.PointerPressed += (_, _) => Dismiss();
        Panel.PointerPressed += (_, e) => e.Handled = true;

        // A running download enumerates the rows, so they are rebuilt only while idle.
        Localizer.Instance.Changed += () =>
        {
            if (IsVisible && !_downloading)
                Rebuild();
        };
    }

    /// <summary>Show the dialog for a profile; <c>true</c> once every asset is installed.</summary>
    public Task<bool> ShowAsync(AiModelProfile profile)
    {
        // A caller still waiting on an earlier show is resolved with false, so no earlier task is
        // left pending forever.
        _pending?.TrySetResult(false);
        _profile = profile;
        _downloading = false;
        Rebuild();
        IsVisible = true;
        Focus();
        _pending = new TaskCompletionSource<bool>();
        return _pending.Task;
    }

    /// <summary>
    /// Any kind not listed explicitly, including future ones, gets the LoRA label.
    /// </summary>
    private static string RowLabel(AiModelAsset asset) =>
        Localizer.T(asset.Kind switch
        {
            AiModelKind.BaseModel => "GenRowBase",
            AiModelKind.Vae => "GenRowVae",
            AiModelKind.TextEncoder => "GenRowTe",
            _ => "GenRowLora",
        });

    /// <summary>
    /// Rebuilds one row per asset from the store's current state and sums ApproximateBytes of the
    /// missing ones. For example, missing assets of 2,000,000,000 and 300,000,000 bytes give
    /// 2,300,000,000 for the total text and the button.
    /// </summary>
    private void Rebuild()
    {
        RowHost.Children.Clear();
        _rows.Clear();
        long missingBytes = 0;

        ProfileNameText.Text = _profile.DisplayName;
        foreach (var asset in _profile.Assets)
        {
            bool installed = _store.IsInstalled(asset);
            if (!installed)
                missingBytes += asset.ApproximateBytes;

            var nameText = new TextBlock
            {
                Text = RowLabel(asset),
                FontFamily = _mono,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
            };
            var status = new TextBlock
            {
                Text = installed ? Localizer.T("GenRowReady") : asset.DisplaySize,
                FontFamily = _mono,
                FontSize = 10.5,
                Foreground = installed ? FleckTheme.AccentDeepBrush : FleckTheme.MutedBrush,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            head.Children.Add(nameText);
            Grid.SetColumn(status, 1);
            head.Children.Add(status);

            var bar = new ProgressBar { Minimum = 0, Maximum = 1, Value = installed ? 1 : 0, Margin = new Thickness(0, 6, 0, 0) };
            bar.Classes.Add("fleck");

            var sub = new TextBlock
            {
                Text = asset.FileName + " · " + asset.License,
                FontFamily = _mono,
                FontSize = 9,
                Foreground = FleckTheme.MutedFaintBrush,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            var block = new StackPanel();
            block.Children.Add(head);
            block.Children.Add(bar);
            block.Children.Add(sub);
            RowHost.Children.Add(block);

            _rows.Add(new Row { Asset = asset, Status = status, Bar = bar });
        }

        // A throwaway asset is built only to reuse DisplaySize formatting for the summed byte
        // count.
        string size = new AiModelAsset("_", AiModelKind.BaseModel, "", "", missingBytes, "").DisplaySize;
        TotalSizeText.Text = missingBytes > 0 ? Localizer.T("GenInstallOnce", size) : Localizer.T("GenRowReady");
        DownloadBtn.Content = Localizer.T("GenDownload", size);
        // The button stays disabled when nothing is missing or a download is already running.
        DownloadBtn.IsEnabled = missingBytes > 0 && !_downloading;
        StatusText.Text = "";
    }

    private async Task StartDownload()
    {
        if (_downloading)
            return;
        _downloading = true;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        DownloadBtn.IsEnabled = false;
        try
        {
            // Assets download strictly in order.
            foreach (var row in _rows)
            {
                // Already installed assets are skipped, so a retry after a failure continues with
                // the first asset still missing.
                if (_store.IsInstalled(row.Asset))
                    continue;
                var current = row;
                // Progress<T> posts callbacks to the context it was created on, so the controls
                // are updated from the UI thread.
                var progress = new Progress<DownloadProgress>(p =>
                {
                    // A negative fraction means the total size is unknown. In that case the
                    // received megabytes are shown instead, e.g. 52,400,000 bytes shows "52 MB".
                    if (p.Fraction >= 0)
                    {
                        current.Bar.Value = p.Fraction;
                        // For example, 0.437 shows "44%".
                        current.Status.Text = $"{p.Fraction * 100:0}%";
                    }
                    else
                    {
                        current.Status.Text = $"{p.BytesReceived / 1e6:0} MB";
                    }
                });
                await _store.DownloadAsync(current.Asset, progress, _cts.Token);
                current.Bar.Value = 1;
                current.Status.Text = Localizer.T("GenRowReady");
                current.Status.Foreground = FleckTheme.AccentDeepBrush;
            }

            Complete(ready: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation discards partial progress display and rebuilds rows from what the store
            // has installed, keeping the dialog open.
            _downloading = false;
            Rebuild();
        }
        catch (Exception ex)
        {
            _downloading = false;
            // On failure the rows keep their last progress and the button is re-enabled so the
            // user can retry.
            StatusText.Text = Localizer.T("GenDownloadFailed", ex.Message);
            StatusText.Foreground = FleckTheme.DangerBrush;
            DownloadBtn.IsEnabled = true;
        }
    }

    private void Dismiss()
    {
        if (_downloading)
        {
            _cts?.Cancel();
            return;
        }

        // When idle, the result comes from the store, so closing after an earlier install still
        // reports true.
        Complete(ready: _store.IsReady(_profile));
    }

    private void Complete(bool ready)
    {
        _cts?.Dispose();
        _cts = null;
        _downloading = false;
        _rows.Clear();
        IsVisible = false;
        // _pending is cleared before it is resolved. That way a continuation that runs inline and
        // calls ShowAsync again keeps its new task.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(ready);
    }

    /// <summary>
    /// Pairs an asset with the status text and bar that the download loop updates.
    /// </summary>
    private sealed class Row
    {
        public required AiModelAsset Asset;
        public required TextBlock Status;
        public required ProgressBar Bar;
    }
}
