/*
 * Shows an overlay that gathers a project name, a parent folder and either a palette (new project)
 * or a repository URL (clone), and hands them back as a NewProjectSpec. ShowAsync resets the
 * fields, makes the control visible and returns the task of a TaskCompletionSource. Complete hides
 * the control and resolves that task with a spec or null. It is reached from TryCreate, Cancel, a
 * scrim click, Return or Escape. Switching mode swaps what the name box holds between the typed
 * name and a name derived from the URL, and both are kept in fields. Palette rows are built once
 * in the constructor, and selecting a palette repaints every row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop;

public partial class NewProjectDialog : UserControl
{
    static readonly IBrush Ink = Theming.FleckTheme.InkBrush;
    static readonly IBrush InkFaint = new SolidColorBrush(Theming.FleckTheme.Ink, .4);
    static readonly IBrush Cream = Theming.FleckTheme.PaperBrush;
    static readonly IBrush Muted = Theming.FleckTheme.MutedBrush;

    /// <summary>
    /// Read once, when the control is constructed, from the application's resources.
    /// </summary>
    readonly FontFamily _mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
    /// <summary>
    /// One entry per palette, in the order of FleckPalettes.All, so an index into this list is also
    /// a palette index.
    /// </summary>
    readonly List<(Border Row, TextBlock Status)> _paletteRows = new();

    /// <summary>
    /// Non-null only while a ShowAsync caller is waiting; Complete clears it.
    /// </summary>
    TaskCompletionSource<NewProjectSpec?>? _pending;
    string _parentFolder = DefaultParentFolder();
    int _paletteIndex;
    /// <summary>
    /// Starts false, which matches the SetMode(clone: false) call in ShowAsync.
    /// </summary>
    bool _clone;

    // The name attached to each creation mode, so switching restores what the user typed in it.
    string _derivedName = ""; // auto-filled from the repository URL (clone mode)
    string _createName = "";  // what the New mode "New project name" box holds

    public NewProjectDialog()
    {
        InitializeComponent();
        // The dialog stays hidden until ShowAsync is called.
        IsVisible = false;
        BuildPaletteList();

        Localizer.Instance.Changed += OnLanguageChanged;

        CloseBtn.Click += (_, _) => Cancel();
        CancelBtn.Click += (_, _) => Cancel();
        CreateBtn.Click += (_, _) => TryCreate();
        ChooseFolderBtn.Click += async (_, _) => await ChooseFolder();
        ModeNewBtn.Click += (_, _) => SetMode(clone: false);
        ModeCloneBtn.Click += (_, _) => SetMode(clone: true);

        // The scrim is a blocking surface: clicking outside the panel cancels.
        Scrim.PointerPressed += (_, _) => Cancel();
        // Marks presses inside the panel as handled so they do not bubble on to outer handlers
        // such as the scrim's cancel.
        Panel.PointerPressed += (_, e) => e.Handled = true;
        NameBox.TextChanged += (_, _) => ClearError();
        UrlBox.TextChanged += (_, _) => OnUrlChanged();
        KeyDown += OnKeyDown;
    }

    /// <summary>Shows the dialog and completes once the user creates or closes it.</summary>
    public Task<NewProjectSpec?> ShowAsync(string defaultName = "untitled_project")
    {
        // A repeated call while a dialog is pending resolves the earlier task with null, as if it
        // were cancelled, so that caller is not left waiting.
        _pending?.TrySetResult(null);

        _createName = defaultName;
        _derivedName = "";
        UrlBox.Text = "";
        NameBox.Text = defaultName;
        _parentFolder = DefaultParentFolder();
        SetFolderText();
        SelectPalette(0);
        // If the dialog was last left in clone mode, this restores _createName, just set to
        // defaultName, into the name box; otherwise it only refreshes the labels.
        SetMode(clone: false);
        ClearError();
        IsVisible = true;

        _pending = new TaskCompletionSource<NewProjectSpec?>();
        // Focus is deferred through the dispatcher so it runs after the visibility change has been
        // processed.
        Dispatcher.UIThread.Post(() =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        });
        return _pending.Task;
    }

    void OnLanguageChanged()
    {
        SetFolderText();
        // Reselecting the current index rewrites the row status pills and the palette summary line
        // in the new language.
        SelectPalette(_paletteIndex);
        ApplyMode(); // the mode-dependent words change with the language too
    }

    // ---- creation mode ------------------------------------------------------

    void SetMode(bool clone)
    {
        // Choosing the mode that is already active only refreshes labels, so the name box keeps
        // its text.
        if (_clone == clone) { ApplyMode(); return; }

        if (clone)
        {
            // Stash the typed name; the box now tracks the repository instead.
            _createName = NameBox.Text ?? "";
            // The derived name is also recorded, so OnUrlChanged can later tell whether the box
            // still holds a suggestion rather than a name the user typed.
            NameBox.Text = _derivedName = ProjectGit.NameFromUrl(UrlBox.Text ?? "");
        }
        else
        {
            NameBox.Text = _createName;
        }

        _clone = clone;
        ClearError();
        ApplyMode();

        Dispatcher.UIThread.Post(() =>
        {
            // The cast gives both branches of the conditional a common type.
            var target = clone ? (Control)UrlBox : NameBox;
            target.Focus();
            (target as TextBox)?.SelectAll();
        });
    }

    void ApplyMode()
    {
        UrlSection.IsVisible = _clone;
        PaletteSection.IsVisible = !_clone;

        ModeNewBtn.Classes.Set("accent", !_clone);
        ModeCloneBtn.Classes.Set("accent", _clone);

        SubtitleText.Text = Localizer.T(_clone ? "NpSubtitleClone" : "NpSubtitle");
        NameCaption.Text = Localizer.T(_clone ? "NpFolderName" : "NpName");
        NameBox.Watermark = Localizer.T(_clone ? "NpFolderNameWatermark" : "NpNameWatermark");
        CreateBtn.Content = Localizer.T(_clone ? "NpClone" : "NpCreate");
        FolderHint.Text = Localizer.T(_clone ? "NpLocationCloneHint" : "NpLocationHint");
    }

    /// <summary>
    /// Picking a repository suggests the folder name, like cloning in Git Extensions. It stops
    /// doing so once the user has typed their own name.
    /// </summary>
    void OnUrlChanged()
    {
        ClearError();
        if (!_clone) return;

        string derived = ProjectGit.NameFromUrl(UrlBox.Text ?? "");
        // The name follows the URL only while it is empty or still equals the last suggestion. For
        // example, if the suggestion is "foo" and the user changes it to "bar", later URL edits
        // leave "bar" in place.
        if (string.IsNullOrEmpty(NameBox.Text) || NameBox.Text == _derivedName)
            NameBox.Text = derived;
        // This is updated even when the box is not, so typing the current suggestion back in
        // resumes the tracking.
        _derivedName = derived;
    }

    void BuildPaletteList()
    {
        _paletteRows.Clear();
        PaletteList.Children.Clear();

        for (int i = 0; i < FleckPalettes.All.Count; i++)
        {
            var p = FleckPalettes.All[i];
            // This copies the loop variable so that each row's handler selects its own palette
            // rather than the final value of i.
            int index = i;

            var swatches = new StackPanel { Orientation = Orientation.Horizontal };
            for (int c = 0; c < p.Colors.Length; c++)
            {
                var sw = p.Colors[c];
                // The first swatch is 18 wide with no border, and each later one is 19 wide with a
                // 1px left border. Every colour therefore shows 18px, with an ink divider between
                // colours.
                swatches.Children.Add(new Border
                {
                    Width = c == 0 ? 18 : 19, Height = 18,
                    Background = new SolidColorBrush(Color.FromRgb(sw.R, sw.G, sw.B)),
                    BorderBrush = Ink,
                    BorderThickness = new Thickness(c == 0 ? 0 : 1, 0, 0, 0),
                });
            }

            var titles = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new Thickness(0, 0, 0, 7),
                Children =
                {
                    new TextBlock { Text = p.Name, FontFamily = _mono, FontSize = 12, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = p.Subtitle, FontFamily = _mono, FontSize = 10, Foreground = Muted,
                                    VerticalAlignment = VerticalAlignment.Center },
                },
            };

            var text = new StackPanel
            {
                Children =
                {
                    titles,
                    new Border
                    {
                        BorderBrush = Ink, BorderThickness = new Thickness(1),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = swatches,
                    },
                },
            };

            var status = new TextBlock
            {
                Text = Localizer.T("NcSelect"), FontFamily = _mono, FontSize = 9, FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var pill = new Border
            {
                BorderBrush = Ink, BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 5), VerticalAlignment = VerticalAlignment.Center,
                Background = Cream, Child = status,
            };

            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(text);
            Grid.SetColumn(pill, 1);
            grid.Children.Add(pill);

            // The bottom divider is drawn on every row except the last.
            var row = new Border
            {
                Padding = new Thickness(12, 10),
                Background = Cream,
                BorderBrush = InkFaint,
                BorderThickness = new Thickness(0, 0, 0, i < FleckPalettes.All.Count - 1 ? 1 : 0),
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = grid,
            };
            // The press is handled here so outer handlers such as the scrim's cancel do not also
            // react.
            row.PointerPressed += (_, e) => { e.Handled = true; SelectPalette(index); };

            _paletteRows.Add((row, status));
            PaletteList.Children.Add(row);
        }
    }

    void SelectPalette(int index)
    {
        // An index out of range falls back to the first palette.
        if (index < 0 || index >= _paletteRows.Count) index = 0;
        _paletteIndex = index;

        for (int i = 0; i < _paletteRows.Count; i++)
        {
            bool active = i == index;
            var (row, status) = _paletteRows[i];
            row.Background = active ? (IBrush)Application.Current!.Resources["HalftoneGreen"]! : Cream;
            status.Text = Localizer.T(active ? "NcActive" : "NcSelect");
        }

        var p = FleckPalettes.All[index];
        // For example, a palette with 8 colours shows its name, a middle dot, then 8 and the
        // localized unit word.
        PaletteMeta.Text = $"{p.Name} · {p.Colors.Length} {Localizer.T("ColorsUnit")}";
    }

    void SetFolderText()
    {
        FolderText.Text = _parentFolder;
        FolderText.Foreground = Ink;
        // This hint is also set in ApplyMode, so a folder change keeps the mode-specific text.
        FolderHint.Text = Localizer.T(_clone ? "NpLocationCloneHint" : "NpLocationHint");
    }

    async Task ChooseFolder()
    {
        var top = TopLevel.GetTopLevel(this);
        // With no top level, such as when the control is detached, no picker can be opened.
        if (top is null) return;

        var folders = await top.StorageProvider.OpenFolderPickerAsync(
            new FolderPickerOpenOptions { Title = Localizer.T("NpPickerTitle"), AllowMultiple = false });

        if (folders.Count > 0)
        {
            // A picked location without a local path leaves the current folder unchanged.
            var path = folders[0].TryGetLocalPath();
            if (path is not null) { _parentFolder = path; SetFolderText(); }
        }
    }

    static string DefaultParentFolder()
    {
        string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        // Without a Documents folder the path would be relative; the home folder stands in.
        if (docs.Length == 0) docs = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // For example, if the Documents path is empty, the folder becomes "Fleck Projects" under
        // the home folder.
        return Path.Combine(docs, "Fleck Projects");
    }

    void TryCreate()
    {
        if (string.IsNullOrWhiteSpace(_parentFolder))
        {
            ShowError(Localizer.T("NpErrFolder"));
            return;
        }
        // The parent folder is created up front if it does not exist. Any failure shows the folder
        // error and keeps the dialog open.
        try { Directory.CreateDirectory(_parentFolder); }
        catch { ShowError(Localizer.T("NpErrFolder")); return; }

        // The palette is taken in both modes and is passed along in the clone spec too.
        var palette = FleckPalettes.All[_paletteIndex];

        if (_clone)
        {
            string repo = UrlBox.Text?.Trim() ?? "";
            if (repo.Length == 0) { ShowError(Localizer.T("NpErrUrl")); return; }

            // A blank name box falls back to the name derived from the URL, and if that is empty
            // too, to "repo".
            string name = string.IsNullOrWhiteSpace(NameBox.Text)
                ? ProjectGit.NameFromUrl(repo)
                : NameBox.Text.Trim();
            if (name.Length == 0) name = "repo";

            Complete(new NewProjectSpec(name, palette, _parentFolder, repo));
            return;
        }

        // In new mode a blank name becomes "untitled", not the default passed to ShowAsync.
        string projectName = string.IsNullOrWhiteSpace(NameBox.Text) ? "untitled" : NameBox.Text.Trim();
        Complete(new NewProjectSpec(projectName, palette, _parentFolder));
    }

    void Cancel() => Complete(null);

    void Complete(NewProjectSpec? result)
    {
        IsVisible = false;
        // _pending is cleared before the task is resolved. Code that runs on completion and calls
        // ShowAsync again then finds no pending task to resolve with null.
        var pending = _pending;
        _pending = null;
        pending?.TrySetResult(result);
    }

    void ClearError() => ErrorText.Text = "";
    void ShowError(string message) => ErrorText.Text = message;

    /// <summary>
    /// Return tries to create and Escape cancels, from anywhere in the dialog; both are marked
    /// handled so they do not reach other key handlers.
    /// </summary>
    void OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Return:
                TryCreate();
                e.Handled = true;
                break;
            case Key.Escape:
                Cancel();
                e.Handled = true;
                break;
        }
    }
}
