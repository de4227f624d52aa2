/*
 * A settings overlay that edits language, film grain, a colour theme and hotkey bindings, writing
 * each choice straight to AppSettings, ThemeStore or Hotkeys and rebuilding its own controls when
 * those change. Theme colours are edited on a working copy of the active seed: each pick is
 * applied live as a preview, kept only by SaveTheme, and undone by Hide if left unsaved. Hotkey
 * rebinding is a small mode: a row's button sets the action being captured, and the dialog's
 * KeyDown handler turns the next non-modifier key into its gesture.
 */
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Theming;

namespace Pixelizer.Desktop;

public partial class SettingsDialog : UserControl {
    /// <summary>
    /// Set around UpdateActive's programmatic SelectedIndex change so the SelectionChanged handler
    /// does not write the same language back to AppSettings.
    /// </summary>
    private bool _suppressLanguageSelect;
    /// <summary>
    /// Clearing and refilling the combo raises SelectionChanged; without this flag the handler
    /// would call ThemeStore.SetActive on whatever item is selected mid-rebuild and reload the
    /// working seed.
    /// </summary>
    private bool _suppressThemeSelect;

    // Hotkeys section (collapsible). `_rebindingId` is the action currently capturing
    // the next key press; null when not in rebind mode.
    private string? _rebindingId;
    /// <summary>
    /// While false, BuildHotkeyRows leaves HotkeysPanel empty.
    /// </summary>
    private bool _hotkeysOpen;

    // Working theme being edited — committed to ThemeStore only on Save.
    private ThemeSeed _workingSeed = FleckThemes.DefaultSeed;
    /// <summary>
    /// True after a colour pick that has not been saved; Hide uses it to restore the stored palette
    /// and RefreshThemeStatus uses it to choose its message. LoadWorkingFromActive clears it.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// Index order must match SeedColor and WithColor: 0 Paper, 1 Ink, 2 Accent, 3 AccentDeep, 4
    /// Danger.
    /// </summary>
    private static readonly string[] SwatchLabelKeys =
        { "ThemeColorPaper", "ThemeColorInk", "ThemeColorAccent", "ThemeColorAccent2", "ThemeColorDanger" };
    /// <summary>
    /// Filled by BuildSwatches; the refresh methods index these arrays, so BuildSwatches has to run
    /// before any of them.
    /// </summary>
    private readonly Border[] _swatchPreviews = new Border[5];
    private readonly TextBlock[] _swatchLabels = new TextBlock[5];

    public SettingsDialog() {
        InitializeComponent();
        IsVisible = false;
        // A UserControl is not focusable by default; Focus() below must land here for Esc and
        // hotkey capture.
        Focusable = true;

        CloseBtn.Click += (_, _) => Hide();
        LanguageCombo.SelectionChanged += (_, _) => {
            if (_suppressLanguageSelect) {
                return;
            }
            // Index 1 means Russian and any other index English, mirroring the mapping in
            // UpdateActive.
            AppSettings.SetLanguage(LanguageCombo.SelectedIndex == 1 ? AppLang.Ru : AppLang.En);
        };
        GrainOnBtn.Click += static (_, _) => AppSettings.SetShowGrain(true);
        GrainOffBtn.Click += static (_, _) => AppSettings.SetShowGrain(false);
        // Any pending capture is cancelled before defaults are restored so no row is left showing
        // the press-a-key prompt.
        HotkeysResetBtn.Click += delegate {
            _rebindingId = null;
            HotkeyConflictText.IsVisible = false;
            Hotkeys.ResetDefaults();
            BuildHotkeyRows();
        };
        HotkeysHeader.PointerPressed += (_, e) => {
            // Marked handled so the press stops bubbling further up the tree.
            e.Handled = true;
            SetHotkeysOpen(!_hotkeysOpen);
        };
        ThemeCombo.SelectionChanged += (_, _) => {
            if (!_suppressThemeSelect && ThemeCombo.SelectedItem is ComboBoxItem { Tag: string id }) {
                ThemeStore.SetActive(id);
                // Switching theme drops unsaved colour edits: the working seed is reloaded from
                // the newly active theme.
                LoadWorkingFromActive();
            }
        };
        ThemeSaveBtn.Click += (_, _) => SaveTheme();
        ThemeDeleteBtn.Click += (_, _) => DeleteTheme();
        // A press on the scrim closes the dialog; the panel marks its own presses handled so they
        // stop bubbling there.
        Scrim.PointerPressed += (_, _) => Hide();
        Panel.PointerPressed += static (_, e) => e.Handled = true;
        KeyDown += OnDialogKeyDown;

        // Rebuilds every piece of text produced through Localizer, including combo labels and
        // hotkey rows.
        Localizer.Instance.Changed += delegate {
            UpdateActive();
            BuildThemeCombo();
            RefreshSwatchLabels();
            ThemeSaveBtn.Content = Localizer.T(ThemeStore.Active.BuiltIn ? "SettingsThemeSave" : "SettingsThemeUpdate");
            RefreshThemeStatus();
            BuildHotkeyRows();
        };
        AppSettings.Changed += UpdateActive;

        // BuildSwatches comes first because LoadWorkingFromActive refreshes the swatch arrays it
        // fills.
        BuildSwatches();
        BuildThemeCombo();
        LoadWorkingFromActive();
        UpdateActive();
        BuildHotkeyRows();
    }

    /// <summary>
    /// Resets per-opening state: cancels any capture, collapses the hotkeys section and resyncs
    /// from the stores, which may have changed while hidden. Focus lets Escape and key capture
    /// reach OnDialogKeyDown.
    /// </summary>
    public void Show() {
        _rebindingId = null;
        HotkeyConflictText.IsVisible = false;
        SetHotkeysOpen(false);
        UpdateActive();
        BuildThemeCombo();
        LoadWorkingFromActive();
        IsVisible = true;
        Focus();
    }

    /// <summary>
    /// Collapsing the section also abandons any capture in progress.
    /// </summary>
    private void SetHotkeysOpen(bool open) {
        _hotkeysOpen = open;
        if (!open) {
            _rebindingId = null;
            HotkeyConflictText.IsVisible = false;
        }
        HotkeysBody.IsVisible = open;
        HotkeysChevron.Text = open ? "▾" : "▸";
        if (open) {
            BuildHotkeyRows();
        }
    }

    private void Hide() {
        _rebindingId = null;
        // An unsaved colour edit was only a live preview: put the stored theme back.
        if (_dirty) {
            FleckTheme.Apply(ThemeStore.Active.Palette);
            _dirty = false;
        }
        IsVisible = false;
    }

    /// <summary>
    /// Labels built-ins through their localisation key and custom themes by Name (or Id) plus a
    /// badge, e.g. "Dusk  ·  " followed by the badge text. If ActiveId matches no entry, the first
    /// item stays selected.
    /// </summary>
    private void BuildThemeCombo() {
        _suppressThemeSelect = true;
        ThemeCombo.Items.Clear();
        int selected = 0;
        IReadOnlyList<ThemeChoice> choices = ThemeStore.All();
        for (int i = 0; i < choices.Count; i++) {
            ThemeChoice choice = choices[i];
            string name = choice.BuiltIn ? Localizer.T(choice.NameKey) : (choice.Name ?? choice.Id);
            string label = choice.BuiltIn ? name : $"{name}  ·  {Localizer.T("SettingsThemeCustomBadge")}";
            var item = new ComboBoxItem { Content = label, Tag = choice.Id };
            item.Classes.Add("fleck");
            ThemeCombo.Items.Add(item);
            if (choice.Id == ThemeStore.ActiveId) {
                selected = i;
            }
        }
        ThemeCombo.SelectedIndex = selected;
        _suppressThemeSelect = false;
    }

    private void BuildSwatches() {
        SwatchRow.Children.Clear();
        var mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        for (int i = 0; i < 5; i++) {
            // Copied so each handler captures its own swatch index rather than the shared loop
            // variable.
            int idx = i;
            var preview = new Border {
                Width = 48, Height = 30, BorderThickness = new Thickness(1), Cursor = new Cursor(StandardCursorType.Hand)
            };
            preview.PointerPressed += (_, _) => EditColor(idx);
            var label = new TextBlock {
                FontFamily = mono, FontSize = 9, HorizontalAlignment = HorizontalAlignment.Center,
                Text = Localizer.T(SwatchLabelKeys[i])
            };
            _swatchPreviews[i] = preview;
            _swatchLabels[i] = label;
            SwatchRow.Children.Add(new StackPanel { Spacing = 5, Children = { preview, label } });
        }
        RefreshSwatchColors();
    }

    private void LoadWorkingFromActive() {
        ThemeChoice c = ThemeStore.Active;
        _workingSeed = c.Seed;
        _dirty = false;
        ThemeNameBox.Text = c.BuiltIn ? "" : (c.Name ?? "");
        ThemeDeleteBtn.IsVisible = !c.BuiltIn;
        ThemeSaveBtn.Content = Localizer.T(c.BuiltIn ? "SettingsThemeSave" : "SettingsThemeUpdate");
        RefreshSwatchColors();
        RefreshThemeStatus();
    }

    /// <summary>
    /// Opens the picker on the current working colour packed as a uint; a null result means the
    /// pick was abandoned and nothing changes.
    /// </summary>
    private async void EditColor(int i) {
        uint? picked = await Picker.ShowAsync(Pack(SeedColor(_workingSeed, i)));
        if (picked is not { } v) {
            return;
        }
        // Unpacks the layout used by Pack, ignoring the top byte: 0xFF3366CC gives R 0xCC, G 0x66,
        // B 0x33.
        var c = Color.FromRgb((byte)(v & 0xFF), (byte)((v >> 8) & 0xFF), (byte)((v >> 16) & 0xFF));
        _workingSeed = WithColor(_workingSeed, i, c);
        _dirty = true;
        // Live preview only; ThemeStore is untouched until SaveTheme.
        FleckTheme.Apply(FleckTheme.Derive(_workingSeed));
        RefreshSwatchColors();
        RefreshThemeStatus();
    }

    private void SaveTheme() {
        ThemeChoice current = ThemeStore.Active;
        string typed = ThemeNameBox.Text?.Trim() ?? "";
        // An empty name box falls back to "Custom" for a built-in, or to the existing name for a
        // custom theme.
        string name = typed.Length > 0 ? typed : (current.BuiltIn ? "Custom" : current.Name ?? "Custom");
        bool forceNew = current.BuiltIn; // duplicate a built-in rather than overwrite it
        // The current id is passed only for a custom theme; for a built-in it is null.
        ThemeStore.SaveCustom(name, _workingSeed, forceNew ? null : current.Id);
        BuildThemeCombo();
        LoadWorkingFromActive();
        // Set after LoadWorkingFromActive, whose RefreshThemeStatus would otherwise replace this
        // message.
        ThemeStatus.Text = Localizer.T(forceNew ? "SettingsThemeSaved" : "SettingsThemeUpdated", name);
    }

    private void DeleteTheme() {
        ThemeChoice current = ThemeStore.Active;
        // Built-ins cannot be deleted; the delete button is also hidden for them.
        if (current.BuiltIn) {
            return;
        }
        // Read before deletion, while the active entry is still this theme.
        string name = current.Name ?? current.Id;
        ThemeStore.DeleteCustom(current.Id);
        BuildThemeCombo();
        LoadWorkingFromActive();
        ThemeStatus.Text = Localizer.T("SettingsThemeDeleted", name);
    }

    private void RefreshSwatchColors() {
        for (int i = 0; i < 5; i++) {
            _swatchPreviews[i].Background = new SolidColorBrush(SeedColor(_workingSeed, i));
            // Brushes are reread on every refresh so the swatch frames follow the current theme.
            _swatchPreviews[i].BorderBrush = FleckTheme.InkBrush;
            _swatchLabels[i].Foreground = FleckTheme.MutedBrush;
        }
    }

    private void RefreshSwatchLabels() {
        for (int i = 0; i < 5; i++) {
            _swatchLabels[i].Text = Localizer.T(SwatchLabelKeys[i]);
        }
    }

    private void RefreshThemeStatus() {
        ThemeStatus.Text = Localizer.T(_dirty ? "SettingsThemeUnsaved" : "SettingsThemePick");
    }

    private static Color SeedColor(ThemeSeed s, int i) {
        // Indices 0 to 3 map to named colours; every other index falls through to Danger.
        return i switch { 0 => s.Paper, 1 => s.Ink, 2 => s.Accent, 3 => s.AccentDeep, _ => s.Danger };
    }

    private static ThemeSeed WithColor(ThemeSeed s, int i, Color c) {
        return i switch {
            0 => s with { Paper = c }, 1 => s with { Ink = c }, 2 => s with { Accent = c },
            3 => s with { AccentDeep = c }, _ => s with { Danger = c }
        };
    }

    /// <summary>
    /// Red in the low byte, blue in the third, alpha forced opaque: R 0x12, G 0x34, B 0x56 packs to
    /// 0xFF563412.
    /// </summary>
    private static uint Pack(Color c) {
        return c.R | ((uint)c.G << 8) | ((uint)c.B << 16) | 0xFF000000u;
    }

    private void OnDialogKeyDown(object? sender, KeyEventArgs e) {
        // In capture mode every key is marked handled, so Escape cancels the capture instead of
        // closing the dialog.
        if (_rebindingId is { } rebindId) {
            // Capture the gesture as the new binding. Pure modifier presses are not a full
            // chord themselves — wait for the accompanying key. Escape cancels.
            e.Handled = true;
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl || e.Key == Key.LeftShift ||
                e.Key == Key.RightShift || e.Key == Key.LeftAlt || e.Key == Key.RightAlt ||
                e.Key == Key.LWin || e.Key == Key.RWin) {
                return;
            }
            if (e.Key == Key.Escape) {
                _rebindingId = null;
                HotkeyConflictText.IsVisible = false;
                BuildHotkeyRows();
                return;
            }
            var gesture = new KeyGesture(e.Key, e.KeyModifiers);
            // On a clash the capture stays active and a message names the conflicting action, so
            // another key can be tried.
            string? conflictId = Hotkeys.FindConflict(gesture, rebindId);
            if (conflictId is not null) {
                Hotkeys.HotkeyAction conflict = Hotkeys.Actions.First(a => a.Id == conflictId);
                HotkeyConflictText.Text = Localizer.T("SettingsHotkeysConflict", Hotkeys.Display(gesture),
                    Localizer.T(conflict.LocKey));
                HotkeyConflictText.IsVisible = true;
                return;
            }
            Hotkeys.Set(rebindId, gesture);
            _rebindingId = null;
            HotkeyConflictText.IsVisible = false;
            BuildHotkeyRows();
        } else if (e.Key == Key.Escape) {
            Hide();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Rebuilt from scratch on each state change; the row whose action is being captured shows a
    /// prompt and the accent class.
    /// </summary>
    private void BuildHotkeyRows() {
        HotkeysPanel.Children.Clear();
        if (!_hotkeysOpen) {
            return; // closed section — skip the rows entirely
        }
        var mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        for (int i = 0; i < Hotkeys.Actions.Length; i++) {
            Hotkeys.HotkeyAction action = Hotkeys.Actions[i];
            bool rebinding = _rebindingId == action.Id;

            var label = new TextBlock {
                Text = Localizer.T(action.LocKey), FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center
            };
            // Not focusable, so focus stays on the dialog and key presses keep reaching the
            // capture handler.
            var button = new Button {
                MinWidth = 116, Height = 24, Padding = new Thickness(8, 0), FontFamily = mono, FontSize = 10,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = rebinding ? Localizer.T("SettingsHotkeysPress") : Hotkeys.Display(action.Id),
                Focusable = false
            };
            button.Classes.Add("fleck");
            button.Classes.Set("accent", rebinding);
            string captured = action.Id;
            button.Click += (_, _) => {
                // Clicking the capturing row again cancels; clicking another row moves the capture
                // there.
                _rebindingId = _rebindingId == captured ? null : captured;
                HotkeyConflictText.IsVisible = false;
                BuildHotkeyRows();
                Focus(); // ensure the dialog still receives key presses for capture
            };
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            Grid.SetColumn(button, 1);
            row.Children.Add(label);
            row.Children.Add(button);
            // Every row but the last gets a bottom divider.
            HotkeysPanel.Children.Add(new Border {
                Padding = new Thickness(10, 5),
                BorderBrush = FleckTheme.DividerBrush,
                BorderThickness = new Thickness(0, 0, 0, i < Hotkeys.Actions.Length - 1 ? 1 : 0),
                Child = row
            });
        }
    }

    /// <summary>
    /// Syncs the language combo and the grain toggle pair from the stores; the on/off buttons swap
    /// the accent and shadow2 classes to show the current setting.
    /// </summary>
    private void UpdateActive() {
        _suppressLanguageSelect = true;
        LanguageCombo.SelectedIndex = Localizer.Instance.Language == AppLang.Ru ? 1 : 0;
        _suppressLanguageSelect = false;

        bool grain = AppSettings.ShowGrain;
        GrainOnBtn.Classes.Set("accent", grain);
        GrainOnBtn.Classes.Set("shadow2", grain);
        GrainOffBtn.Classes.Set("accent", !grain);
        GrainOffBtn.Classes.Set("shadow2", !grain);
    }
}
