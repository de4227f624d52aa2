/*
 * Hosts each tool as a tab in one window, with a separate toast for project sync prompts. Every
 * Open method builds a view and passes it to AddTab, which creates the header button and adds the
 * view hidden to ContentHost; ActivateTab then shows only the chosen view. Tabs with a key are
 * singletons: OpenSingleton reuses an existing tab or a popped-out DetachedWindow with that key
 * before it calls the factory. CloseTab may ask the unsaved-changes overlay before RemoveTab, and
 * detaching moves the same view into a DetachedWindow. The toast reacts to ProjectGit events: it
 * offers to pull when updates arrive and hides once the snapshot is no longer behind.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop;

/// Main window: a custom title bar with a tab strip, hosting each tool as a tab
/// that can be popped out into its own window.
public partial class ShellWindow : Window
{
    /// <summary>
    /// Returns the first ShellWindow among the open desktop windows, or null when the lifetime is
    /// not classic desktop or no shell is open; the static helpers use it to reach the shell from
    /// views.
    /// </summary>
    public static ShellWindow? Current =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?
        .Windows.OfType<ShellWindow>().FirstOrDefault();

    /// <summary>
    /// Kept in the same order as the headers in TabStrip, so RemoveTab can use a tab's index to
    /// pick its neighbour.
    /// </summary>
    private readonly List<ShellTab> _tabs = new();
    private readonly SettingsDialog _settings = new();
    private readonly UnsavedChangesDialog _unsavedChanges = new();
    private readonly GitConflictDialog _gitConflict = new();
    /// <summary>
    /// After a sync, the result text stays up for four seconds before the tick hides the toast.
    /// </summary>
    private readonly DispatcherTimer _syncToastTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    private ShellTab? _active;
    /// <summary>
    /// Set only while the toast is asking to pull. ApplySyncToastStrings rewrites the title and
    /// body only while it is set, so a language change never overwrites the pulling or result text.
    /// </summary>
    private (string ProjectName, int Count)? _syncPrompt;

    public ShellWindow()
    {
        InitializeComponent();
        FleckChrome.Attach(this, TitleBar, MinimizeButton, MaximizeButton, CloseButton);
        DetachButton.Click += (_, _) => DetachActiveTab();
        // The dialogs are overlays inside this window, not separate windows; they must be in
        // OverlayHost before anything can show them.
        OverlayHost.Children.Add(_settings);
        SettingsButton.Click += (_, _) => _settings.Show();
        OverlayHost.Children.Add(_unsavedChanges);
        OverlayHost.Children.Add(_gitConflict);
        InitSyncToast();
        // Opened last, so HOME is the first tab and the active one.
        OpenHome();
    }

    private void InitSyncToast()
    {
        ProjectGit.Start();
        ProjectGit.UpdatesAvailable += ShowSyncPrompt;
        ProjectGit.Changed += OnGitChangedWhilePrompting;
        Localizer.Instance.Changed += ApplySyncToastStrings;
        // Called once now so the button captions are set before any prompt; the Changed handler
        // repeats it on each language change.
        ApplySyncToastStrings();
        SyncToastYes.Click += async (_, _) => await AcceptSyncPrompt();
        // Clearing the prompt state first means a later language change leaves the hidden toast
        // alone.
        SyncToastNo.Click += (_, _) =>
        {
            _syncPrompt = null;
            ProjectGit.SnoozeUpdates();
            SyncToast.IsVisible = false;
        };
        // One-shot: the first tick stops the timer, so it hides the toast once.
        _syncToastTimer.Tick += (_, _) =>
        {
            _syncToastTimer.Stop();
            SyncToast.IsVisible = false;
        };
    }

    private void ShowSyncPrompt(string projectName, int commits)
    {
        _syncPrompt = (projectName, commits);
        // Stops any pending hide from an earlier result, which would otherwise close this new
        // prompt early; body and buttons are re-shown because AcceptSyncPrompt hides them.
        _syncToastTimer.Stop();
        SyncToastBody.IsVisible = true;
        SyncToastButtons.IsVisible = true;
        ApplySyncToastStrings();
        SyncToast.IsVisible = true;
    }

    /// <summary>
    /// Turns the toast into a progress line: the prompt is cleared, the pulling text shows while
    /// SyncAsync runs with ResolveConflictsAsync as the conflict callback, then the described
    /// result shows until the timer hides it.
    /// </summary>
    private async Task AcceptSyncPrompt()
    {
        _syncPrompt = null;
        SyncToastBody.IsVisible = false;
        SyncToastButtons.IsVisible = false;
        SyncToastTitle.Text = Localizer.T("GitUpdPulling");
        var r = await ProjectGit.SyncAsync(true, false, "", ResolveConflictsAsync);
        SyncToastTitle.Text = GitReports.Describe(r);
        _syncToastTimer.Start();
    }

    /// <summary>
    /// Static so it can be passed as a callback; it shows the conflict overlay of the current
    /// shell, or returns a completed null result when no shell is open.
    /// </summary>
    public static Task<IReadOnlyDictionary<string, ConflictChoice>?> ResolveConflictsAsync(
        IReadOnlyList<GitConflict> conflicts)
        => Current is { } w ? w._gitConflict.ShowAsync(conflicts) : Task.FromResult<IReadOnlyDictionary<string, ConflictChoice>?>(null);

    private void ApplySyncToastStrings()
    {
        SyncToastYes.Content = Localizer.T("GitUpdYes");
        SyncToastNo.Content = Localizer.T("GitUpdNo");
        if (_syncPrompt is { } p)
        {
            SyncToastTitle.Text = Localizer.T("GitUpdTitle");
            SyncToastBody.Text = Localizer.T("GitUpdBody", p.ProjectName, p.Count);
        }
    }

    private void OnGitChangedWhilePrompting()
    {
        if (_syncPrompt is null) return;
        var snap = ProjectGit.Snapshot;
        // The toast stays up only while the snapshot still reports commits behind; a null snapshot
        // or Behind of zero means the prompt is stale.
        if (snap is { Behind: > 0 }) return;       // otherwise someone synced (this session or TortoiseGit) or the project switched
        _syncPrompt = null;
        SyncToast.IsVisible = false;
    }

    public void OpenHome() => OpenSingleton("home", "HOME", () => new HomeView());

    public void OpenPixelize(string? imagePath = null)
    {
        var control = OpenSingleton("pixelize", "PIXELIZE", () => new PixelizeView());
        // The image loads even when the tab already existed, because OpenSingleton returns the
        // existing view, including one in a detached window.
        if (imagePath is not null && control is PixelizeView pv) pv.LoadSourceImage(imagePath);
    }

    public void OpenPaletteLibrary() => OpenSingleton("palettes", "PALETTES", () => new PaletteLibraryView());

    public void OpenGenerate() => OpenSingleton("aigen", "AI GEN", () => new GenerateView());

    public void OpenProject() => OpenSingleton("project", "PROJECT", () => new ProjectView());

    public void OpenSpriteEditor(Pixelizer.Desktop.Editor.SpriteEditorView view, string? projectId = null)
    {
        // Editor tabs use a null key, so each call adds a new tab and nothing reuses it.
        view.ProjectId = projectId;
        ActivateTab(AddTab(key: null, title: view.DocName, view));
    }

    public void OpenRoomEditor(string? gmPath = null)
    {
        var view = new Pixelizer.Desktop.Editor.RoomEditorView();
        ActivateTab(AddTab(key: null, title: "ROOM", view));
        if (gmPath is not null) view.OpenPath(gmPath);
    }

    public void OpenTileMapEditor(string? path = null, Pixelizer.Core.Tiles.Tileset? tileset = null,
        string? projectId = null)
    {
        var view = tileset is null ? new Pixelizer.Desktop.Editor.TileMapEditorView()
                                   : new Pixelizer.Desktop.Editor.TileMapEditorView(tileset);
        view.ProjectId = projectId;
        ActivateTab(AddTab(key: null, title: "TILEMAP", view));
        if (path is not null) view.OpenPath(path);
    }

    /// Retitle whichever chrome hosts the view: its own window if it is detached,
    /// the shell's tab strip otherwise.
    public static void SetTitle(Control view, string title)
    {
        // A detached view's top level is its own window; a view not yet attached to any top level
        // falls back to Current.
        if (TopLevel.GetTopLevel(view) is DetachedWindow dw) dw.SetTabTitle(title);
        else (TopLevel.GetTopLevel(view) as ShellWindow ?? Current)?.UpdateTabTitle(view, title);
    }

    private void UpdateTabTitle(Control view, string title)
    {
        // Views are matched by reference and an unknown view is ignored; Title is kept as well
        // because CloseTab passes it to the unsaved-changes dialog.
        var tab = _tabs.FirstOrDefault(t => t.View == view);
        if (tab is null) return;
        tab.Title = title;
        tab.TitleText.Text = title;
    }

    /// Close whichever chrome hosts the view — its own window or the shell tab.
    public static void CloseView(Control view)
    {
        // Removes the tab directly, so the unsaved-changes prompt that CloseTab shows is not asked
        // here.
        if (TopLevel.GetTopLevel(view) is DetachedWindow dw) dw.Close();
        else if (Current?._tabs.FirstOrDefault(t => t.View == view) is { } tab) Current.RemoveTab(tab);
    }

    /// Add a view that knows nothing about chrome as its own tab and bring the
    /// shell to the front.
    public void AttachView(string key, string title, Control view)
    {
        // There is no check for an existing key; a second call with the same key adds another tab,
        // and OpenSingleton then finds the first one.
        ActivateTab(AddTab(key, title, view));
        Activate();
    }

    private Control OpenSingleton(string key, string title, Func<Control> factory)
    {
        // Checks shell tabs first, then detached windows, and runs the factory only when neither
        // has the key.
        var existing = _tabs.FirstOrDefault(t => t.Key == key);
        if (existing is not null) { ActivateTab(existing); return existing.View; }
        // Already popped out into its own window? Focus that one.
        var detached = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
            ?.Windows.OfType<DetachedWindow>().FirstOrDefault(w => w.TabKey == key);
        if (detached is not null) { detached.Activate(); return detached.View; }
        var view = factory();
        var tab = AddTab(key, title, view);
        ActivateTab(tab);
        return view;
    }

    /// Shell = one window, tabs. A tab is a view with a header; 'home' opens the
    /// HomeView singleton.
    private ShellTab AddTab(string? key, string title, Control view)
    {
        // Relies on the application resources defining MonoFont.
        var mono = (FontFamily)Application.Current!.Resources["MonoFont"]!;
        var titleText = new TextBlock
        {
            Text = title, FontFamily = mono, FontSize = 11, FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        inner.Children.Add(titleText);
        // Not focusable, so clicking a header does not take keyboard focus away from the view.
        var header = new Button { Height = 32, Padding = new Thickness(12, 0), Content = inner, Focusable = false };
        header.Classes.Add("fleck");
        var tab = new ShellTab
        {
            Key = key, Title = title, Header = header, TitleText = titleText, View = view,
        };
        // Every tab but HOME gets a close ✕ — and middle-click closes too.
        if (tab.Closable)
        {
            var closeButton = new Button
            {
                Width = 16, Height = 16, Padding = new Thickness(0), Content = "✕", FontSize = 9,
                Focusable = false, BorderThickness = new Thickness(0), Background = Brushes.Transparent,
            };
            closeButton.Classes.Add("fleck");
            ToolTip.SetTip(closeButton, Localizer.T("TabClose"));
            // Marking the event handled stops the bubbling Click from reaching the header's
            // handler, which would otherwise activate the tab being closed.
            closeButton.Click += (_, e) => { e.Handled = true; CloseTab(tab); };
            inner.Children.Add(closeButton);
        }
        header.Click += (_, _) => ActivateTab(tab);
        header.PointerPressed += (_, e) =>
        {
            // Closes on a middle press only; HOME ignores it.
            if (tab.Closable && e.GetCurrentPoint(header).Properties.IsMiddleButtonPressed)
            { e.Handled = true; CloseTab(tab); }
        };
        _tabs.Add(tab);
        TabStrip.Children.Add(header);
        // New views start hidden, and the caller then activates the tab.
        view.IsVisible = false;
        ContentHost.Children.Add(view);
        return tab;
    }

    private void ActivateTab(ShellTab tab)
    {
        _active = tab;
        foreach (var t in _tabs)
        {
            var on = t == tab;
            t.View.IsVisible = on;
            // The active header gets the accent block and the raised shadow.
            t.Header.Classes.Set("accent", on);
            t.Header.Classes.Set("shadow2", on);
        }
        DetachButton.IsEnabled = tab.Closable;   // HOME has nothing to pop out
        // Posted to the UI dispatcher so activation runs after the visibility change; views
        // implementing IFleckTabView handle activation themselves, and any other view just takes
        // focus.
        Dispatcher.UIThread.Post(() =>
        {
            if (tab.View is IFleckTabView ftv) ftv.OnTabActivated();
            else tab.View.Focus();
        });
    }

    /// Remove a tab's chrome, activating a neighbour if it was the active one.
    /// Returns the removed index, or -1.
    private int RemoveTab(ShellTab tab)
    {
        // Returns -1 for a tab that is not in the list, such as one already removed.
        var index = _tabs.IndexOf(tab);
        if (index < 0) return -1;
        _tabs.RemoveAt(index);
        TabStrip.Children.Remove(tab.Header);
        ContentHost.Children.Remove(tab.View);
        if (ReferenceEquals(_active, tab) && _tabs.Count > 0)
            ActivateTab(_tabs[Math.Clamp(index - 1, 0, _tabs.Count - 1)]);
        return index;
    }

    /// Close a tab, asking Save/Don't Save/Cancel first when the view holds
    /// unsaved work.
    private async void CloseTab(ShellTab tab)
    {
        // A null choice means Cancel. After a Save, the flag is checked again, and the tab stays
        // open if the view still reports unsaved work.
        if (tab.View is IUnsavedChangesTab { HasUnsavedChanges: true } unsaved)
        {
            var choice = await _unsavedChanges.ShowAsync(tab.Title);
            if (choice is null) return;                       // Cancel — stay open
            if (choice == UnsavedChangesChoice.Save)
            {
                await unsaved.SaveAsync();
                if (unsaved.HasUnsavedChanges) return;        // save did not happen
            }
        }
        RemoveTab(tab);
    }

    private void DetachActiveTab()
    {
        if (_active is not { Closable: true } tab) return;
        RemoveTab(tab);
        // Inactive views are hidden, so visibility is forced on. RemoveTab has already taken the
        // control out of ContentHost before the DetachedWindow hosts that same instance.
        tab.View.IsVisible = true;
        var window = new DetachedWindow(tab.Key, tab.Title, tab.View);
        window.Show();
    }

    private sealed class ShellTab
    {
        /// <summary>
        /// Null for editor tabs, so OpenSingleton never matches them.
        /// </summary>
        public required string? Key { get; init; }
        public required string Title { get; set; }
        public required Button Header { get; init; }
        public required TextBlock TitleText { get; init; }
        public required Control View { get; init; }
        /// HOME owns the window — it has nowhere to go and nothing to close.
        public bool Closable => Key != "home";
    }
}
