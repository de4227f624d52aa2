/*
 * Exercises the project layer and its git support end to end on a real file system. Each test
 * creates a project in its own temp folder through ProjectManager, and SaveSprite writes small
 * sprites into it. The tests then check the manifest, the file tree, palette repaints with undo,
 * and git syncing. ProjectManager keeps one current project as shared static state, so Dispose
 * closes it before the folder is deleted. The ProjectGit calls take no project argument and come
 * after NewProject, so they act on the project that is open. Tests that build a ShellWindow first
 * reset windows and the app lifetime through TestApp.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Pixelizer.Desktop;
using Pixelizer.Desktop.Editor;
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;
using SixLabors.ImageSharp.PixelFormats;

namespace Pixelizer.Tests;

/// <summary>
/// Projects and git through the real engine: HOME is a temp folder (git's
/// global config lives there; TestApp moves the app-data stores) and a local bare repository is the remote.
/// </summary>
public class ProjectTests : IDisposable
{
    /// <summary>
    /// Static, so one HOME folder serves every test in the class; the environment variable that
    /// points at it is process-wide and is set once.
    /// </summary>
    private static readonly string Home = Directory.CreateTempSubdirectory("pxhome").FullName;
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh project folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("pxproj").FullName;

    static ProjectTests()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        // With GIT_CONFIG_NOSYSTEM set, git skips the system-wide config file, so only the global
        // config under the temp HOME can shape these runs.
        Environment.SetEnvironmentVariable("GIT_CONFIG_NOSYSTEM", "1");
    }

    public void Dispose()
    {
        // Closing first means no project is left current for the next test before its files
        // disappear.
        ProjectManager.Close();
        // Cleanup errors are swallowed so a leftover file can never fail a test that already
        // passed.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>
    /// Three clearly distinct colours: Red and Blue fill the project palette and Green only appears
    /// in replacement palettes, so a pixel's colour shows which palette painted it.
    /// </summary>
    private static readonly Rgba32 Red = new(200, 30, 30), Blue = new(20, 40, 210), Green = new(30, 180, 40);
    /// <summary>
    /// The fourth argument is the palette id that SaveSprite writes into each file; the
    /// palette-change tests rely on sprites carrying this id being the ones replanned.
    /// </summary>
    private static readonly FleckPalette Pal = new("Duo", "", new[] { Red, Blue }, "duo");

    /// <summary>
    /// Create also makes the new project current, which later tests read back through
    /// ProjectManager.Current.
    /// </summary>
    private FleckProject NewProject() => ProjectManager.Create(_dir, "Demo", Pal);

    private static string SaveSprite(FleckProject p, string name, Rgba32 color, FleckPalette palette)
    {
        // A 2×2 document whose single layer has only pixel 0 set; the tests read that pixel back,
        // either directly or as thumbnail pixel (0,0).
        var doc = new PixelDocument(2, 2);
        doc.AddLayer("Pixels").Pixels[0] = color.PackedValue;
        string path = p.SuggestPath(name, "sprite");
        // The palette's name, packed colours, id and subtitle are stored with the art, so
        // FleckIO.Load can later return them along with the document.
        FleckIO.Save(path, doc, (palette.Name, palette.Packed()), name, palette.Id, palette.Subtitle);
        using var thumb = PaletteRecolor.Thumbnail(doc);
        // Registers the saved file with the project under its name, kind and thumbnail; this is
        // the entry the tree and palette tests look up.
        ProjectManager.NoteFileSaved(p.Id, path, "sprite", name, thumb);
        return path;
    }

    private static Task<GitResult> Git(string dir, params string[] args) =>
        GitCli.RunAsync(dir, TimeSpan.FromSeconds(30), false, ["-c", "user.name=b", "-c", "user.email=b@x", .. args]);

    [AvaloniaFact]
    public void CreateAndReopen_IsListedInRecentProjects()
    {
        var created = NewProject();
        ProjectManager.Close();
        // Reopening from disk after Close makes the checks below compare loaded values, not the
        // object Create returned.
        var reopened = ProjectManager.OpenFolder(created.Dir);

        Assert.Equal((created.Id, "Demo", "Duo"), (reopened.Id, reopened.Name, reopened.Palette.Name));
        // The MRU stores the full path, and the reopened project is now the newest entry.
        Assert.Equal(Path.GetFullPath(created.Dir), ProjectMru.List()[0].Dir);

        // A manifest with no palette still opens, on the default palette.
        File.WriteAllText(created.ManifestPath, "{\"Version\":2,\"Id\":\"x\",\"Name\":\"n\",\"Palette\":null}");
        // Builtins[0] is the palette expected when the manifest's palette is null.
        Assert.Equal(FleckPalettes.Builtins[0].Colors, FleckProject.Load(created.Dir).Palette.Colors);
    }

    [AvaloniaFact]
    public void SavedFile_AppearsInTree_WithThumbnail_AndRemoveDropsIt()
    {
        var p = NewProject();
        Directory.CreateDirectory(Path.Combine(p.Dir, "art"));
        File.WriteAllText(Path.Combine(p.Dir, "art", "notes.txt"), "x");
        string path = SaveSprite(p, "hero", Red, Pal);

        var file = Assert.Single(ProjectManager.Current!.Files);
        // SuggestPath placed the file at the project root, so RelPath is the bare file name and
        // the Id is derived from that relative path.
        Assert.Equal(("hero", "sprite", "hero.fleck", ProjectScanner.IdFor("hero.fleck")), (file.Name, file.Kind, file.RelPath, file.Id));
        Assert.True(File.Exists(p.ThumbPath(file)));
        // Every file is in the tree (the note without an asset entry), hidden folders are not.
        Assert.Contains(ProjectManager.Current.Tree.Children, n => n.IsFolder && n.RelPath == "art" && n.Children.Single().File is null);
        Assert.DoesNotContain(ProjectManager.Current.Tree.Children, n => n.RelPath.StartsWith('.'));

        // Removing deletes the file on disk and drops it from the project's file list.
        ProjectManager.RemoveFile(file);
        Assert.False(File.Exists(path));
        Assert.Empty(ProjectManager.Current.Files);
    }

    [AvaloniaFact]
    public void ProjectTab_ShowsTheOpenProject_AndItsFiles()
    {
        var p = NewProject();
        SaveSprite(p, "hero", Red, Pal);
        // Clears windows and the lifetime left by earlier tests so the shell starts alone.
        TestApp.CloseAll();
        TestApp.Lifetime();
        var shell = new ShellWindow();
        shell.Show();
        shell.OpenProject();
        // Flushes posted UI work so the project view has built its texts before they are read.
        Dispatcher.UIThread.RunJobs();

        var view = shell.GetVisualDescendants().OfType<ProjectView>().Single();
        var texts = view.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Demo", texts);
        Assert.Contains("hero", texts);
        Assert.Contains(p.Dir, texts);

        // The next project's remote box starts empty.
        var remote = (TextBox)typeof(ProjectView).GetField("RemoteBox", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(view)!;
        remote.Text = "file:///demo.git";
        // Creating another project replaces the current one, and the open view is expected to
        // reset its remote box.
        ProjectManager.Create(_dir, "Other", Pal);
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("", remote.Text);
        shell.Close();
    }

    [AvaloniaFact]
    public void PaletteChange_RepaintsItsArt_AndUndoBringsItBack()
    {
        var p = NewProject();
        string mine = SaveSprite(p, "mine", Red, Pal);
        // Built without an id, so the foreign sprite is not tied to the project palette even
        // though it uses Red too.
        var other = new FleckPalette("Other", "", new[] { Red, Green });
        string foreign = SaveSprite(p, "foreign", Red, other);

        // The with-copy keeps Pal's id and swaps Red for Green in slot 0, so only the sprite saved
        // under that id is planned for a repaint.
        var plan = ProjectManager.PlanPalette(Pal with { Colors = new[] { Green, Blue } });
        Assert.Equal("mine", Assert.Single(plan.Affected).Name);

        // ApplyPalette returns the number of files repainted: mine's slot-0 pixel turns from Red
        // to Green, while foreign keeps Red.
        Assert.Equal(1, ProjectManager.ApplyPalette(plan));
        Assert.Equal(Green.PackedValue, FleckIO.Load(mine).Document.Layers[0].Pixels[0]);
        Assert.Equal(Red.PackedValue, FleckIO.Load(foreign).Document.Layers[0].Pixels[0]);

        // Undo returns how many files it restored and also brings back the old project palette; a
        // second call finds nothing to restore and returns 0.
        Assert.Equal(1, ProjectManager.UndoRecolor());
        Assert.Equal(Red.PackedValue, FleckIO.Load(mine).Document.Layers[0].Pixels[0]);
        Assert.Equal(Pal.Colors, ProjectManager.Current!.Palette.Colors);
        Assert.Equal(0, ProjectManager.UndoRecolor());
    }

    [AvaloniaFact]
    public void PaletteChange_AndUndo_KeepAnOpenEditorEqualToItsFile()
    {
        var p = NewProject();
        string mine = SaveSprite(p, "mine", Red, Pal);
        TestApp.CloseAll();
        TestApp.Lifetime();
        var shell = new ShellWindow();
        shell.Show();
        var loaded = FleckIO.Load(mine);
        // The editor is opened on the file's own loaded contents and path, and is tied to the
        // project by its id.
        var view = new SpriteEditorView(loaded.Document, loaded.Palette, loaded.Name, null, mine, loaded.PaletteId, loaded.PaletteSubtitle);
        shell.OpenSpriteEditor(view, p.Id);
        Dispatcher.UIThread.RunJobs();
        var editor = (IProjectDocument)view;
        // Shown renders the editor's in-memory document and OnDisk reloads the file, so each
        // assertion compares the editor with its file.
        Rgba32 Shown() { using var t = editor.RenderThumbnail()!; return t[0, 0]; }
        Rgba32 OnDisk() { using var t = PaletteRecolor.Thumbnail(FleckIO.Load(mine).Document); return t[0, 0]; }

        // Swapped slots: the repaint turns red into blue, where a nearest-colour snap would keep red.
        ProjectManager.ApplyPalette(ProjectManager.PlanPalette(Pal with { Colors = new[] { Blue, Red } }));
        // Pal was [Red, Blue] and becomes [Blue, Red]; the pixel sits in slot 0, so the file and
        // the editor both turn Blue.
        Assert.Equal((Blue, Blue), (OnDisk(), Shown()));
        ProjectManager.UndoRecolor();
        Assert.Equal((Red, Red), (OnDisk(), Shown()));
        shell.Close();
    }

    [AvaloniaFact]
    public async Task Git_SendThenConflictingChange_IsSettledByChoice()
    {
        // A bare repository inside _dir serves as the remote and is removed along with the folder.
        string remote = Path.Combine(_dir, "remote.git");
        Assert.True((await Git(_dir, "init", "--bare", remote)).Ok);
        var p = NewProject();
        // This content becomes the shared base that both sides later change.
        File.WriteAllText(Path.Combine(p.Dir, "a.txt"), "base");

        Assert.True((await ProjectGit.InitAsync()).Ok);
        Assert.True((await ProjectGit.SetRemoteAsync(remote)).Ok);
        var sent = await ProjectGit.SyncAsync(false, true, null, null);
        Assert.Equal(GitSyncOutcome.Done, sent.Outcome);

        // A second clone changes the same file and pushes first.
        var (clone, other) = await ProjectGit.CloneAsync(remote, _dir, "other");
        Assert.True(clone.Ok);
        File.WriteAllText(Path.Combine(other!, "a.txt"), "theirs");
        Assert.True((await Git(other!, "commit", "-am", "theirs")).Ok);
        Assert.True((await Git(other!, "push")).Ok);

        // The local edit touches the same file as the pushed "theirs" commit, so the sync has to
        // stop on a conflict.
        File.WriteAllText(Path.Combine(p.Dir, "a.txt"), "mine");
        IReadOnlyList<GitConflict>? asked = null;
        // The callback records the conflict list and answers Theirs for every repo path, which
        // settles the merge without any UI.
        var synced = await ProjectGit.SyncAsync(true, true, "mine", c =>
        {
            asked = c;
            return Task.FromResult<IReadOnlyDictionary<string, ConflictChoice>?>(c.ToDictionary(x => x.RepoPath, _ => ConflictChoice.Theirs));
        });

        // One commit for the local edit, and one pulled commit from the other clone.
        Assert.Equal((GitSyncOutcome.Done, 1, 1), (synced.Outcome, synced.Committed, synced.Pulled));
        Assert.Equal("a.txt", Assert.Single(asked!).Path);
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(p.Dir, "a.txt")));
        await ProjectGit.RefreshAsync();
        // Zero ahead and zero behind after the refresh shows that the merge result was pushed as
        // well.
        Assert.Equal((0, 0), (ProjectGit.Snapshot!.Ahead, ProjectGit.Snapshot.Behind));

        // A branch that lost its upstream still pulls what origin holds.
        Assert.True((await Git(p.Dir, "branch", "--unset-upstream")).Ok);
        // The other clone first fast-forwards to the merged history so that its next push is
        // accepted.
        Assert.True((await Git(other!, "pull", "--ff-only")).Ok);
        File.WriteAllText(Path.Combine(other!, "c.txt"), "c");
        Assert.True((await Git(other!, "add", "c.txt")).Ok);
        Assert.True((await Git(other!, "commit", "-m", "c")).Ok);
        Assert.True((await Git(other!, "push")).Ok);
        // Only the commit adding c.txt is new on origin, so the pull count is 1 even though there
        // is no upstream.
        Assert.Equal(1, (await ProjectGit.SyncAsync(true, false, null, null)).Pulled);
        Assert.True(File.Exists(Path.Combine(p.Dir, "c.txt")));
    }

    [AvaloniaFact]
    public async Task Git_Discard_RevertsTrackedEdits_AndKeepsNewFiles()
    {
        var p = NewProject();
        string tracked = Path.Combine(p.Dir, "a.txt");
        File.WriteAllText(tracked, "base");
        // InitAsync records "base" as the tracked state, as the discard below shows by restoring
        // it.
        Assert.True((await ProjectGit.InitAsync()).Ok);
        File.WriteAllText(tracked, "edit");
        File.WriteAllText(Path.Combine(p.Dir, "new.txt"), "new");

        // Discard resets edits to tracked files but leaves untracked files such as new.txt in
        // place.
        Assert.True((await ProjectGit.DiscardAsync()).Ok);
        Assert.Equal("base", File.ReadAllText(tracked));
        Assert.True(File.Exists(Path.Combine(p.Dir, "new.txt")));
    }

    /// <summary>
    /// Each row gives a report's outcome, committed, pulled and pushed counts, and error, followed
    /// by the expected text; for example, Failed with 2 committed still mentions the commits before
    /// the error.
    /// </summary>
    [Theory]
    [InlineData(GitSyncOutcome.Done, 2, 3, 4, null, "Synced ✓ · ↓3 ↑4")]
    [InlineData(GitSyncOutcome.Done, 0, 3, 0, null, "Received ↓3 ✓")]
    [InlineData(GitSyncOutcome.Done, 2, 0, 1, null, "Sent ↑1 ✓")]
    [InlineData(GitSyncOutcome.Done, 2, 0, 0, null, "Committed 2 ✓")]
    [InlineData(GitSyncOutcome.NothingToDo, 0, 0, 0, null, "Already up to date.")]
    [InlineData(GitSyncOutcome.Failed, 0, 0, 0, "boom", "Git: boom")]
    [InlineData(GitSyncOutcome.Failed, 2, 0, 0, "boom", "Committed 2 ✓ — but: boom")]
    [InlineData(GitSyncOutcome.Rejected, 1, 0, 0, "x", "The server has moved on — press SYNC.")]
    [InlineData(GitSyncOutcome.Cancelled, 0, 0, 0, null, "Cancelled — nothing was merged.")]
    public void GitReports_DescribeEachOutcome(GitSyncOutcome outcome, int committed, int pulled, int pushed, string? error, string text)
    {
        // Localizer is shared across tests, and other tests change the language, so English is set
        // before the texts are compared.
        Localizer.Instance.Language = AppLang.En;
        Assert.Equal(text, GitReports.Describe(new GitSyncReport(outcome, committed, pulled, pushed, error)));
    }
}
