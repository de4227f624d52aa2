using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Pixelizer.Desktop.I18n;

namespace Pixelizer.Desktop.Projects;

/// <summary>
/// The git engine: what the open project is under version control, and the user's commands over it.
/// Every command is a direct git call. One current snapshot, one <see cref="Changed"/> event; the toolbar,
/// the Versions section and the prompts read <see cref="Snapshot"/>.
/// </summary>
public static class ProjectGit
{
    // --- timeouts ---
    static readonly TimeSpan Quick = TimeSpan.FromSeconds(15);     // rev-parse, remote get-url, config, log
    static readonly TimeSpan Local = TimeSpan.FromSeconds(60);     // add, commit, status — disk-bound
    static readonly TimeSpan Network = TimeSpan.FromSeconds(180);  // push/pull/fetch can stall on auth prompts
    static readonly TimeSpan CloneTimeout = TimeSpan.FromMinutes(10);

    /// <summary>Time limit of the remote-version poll's fetch.</summary>
    static readonly TimeSpan PollFetch = TimeSpan.FromSeconds(30);
    static readonly DispatcherTimer PollTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    /// <summary>The folder this snapshot describes. Project switches arrive late, so a refresh that lands after the
    /// switch is dropped rather than replacing the new project's snapshot.</summary>
    static string? _dir;

    /// <summary>The remote version the user saw and dismissed ("Later"), so the same one does not re-ring every poll.</summary>
    static string? _snoozedSha;

    /// <summary>The last remote version already announced, so each version rings once.</summary>
    static string? _notifiedSha;

    static bool _polling;   // reentrancy guard: a slow fetch must not stack a second one behind it

    public static GitSnapshot? Snapshot { get; private set; }
    public static bool Busy { get; private set; }
    public static event Action? Changed;

    /// <summary>A remote version the user has not seen: the project's name, and how many versions it is made of.</summary>
    public static event Action<string, int>? UpdatesAvailable;

    static ProjectGit()
    {
        ProjectManager.Changed += OnProjectChanged;
        PollTimer.Tick += async (_, _) => await PollRemoteAsync();
        OnProjectChanged();
    }

    /// <summary>
    /// Calling this forces the static constructor to run, which subscribes to project changes and
    /// reads the first snapshot.
    /// </summary>
    public static void Start() { }   // class-load hook, like ProjectManager.Start

    static void OnProjectChanged()
    {
        var dir = ProjectManager.Current?.Dir;
        // Closing a project counts as a switch only from a non-null folder; two nulls compare
        // equal.
        var switched = !PathEquals(dir, _dir);
        _dir = dir;
        if (dir == null)
        {
            PollTimer.Stop();
            Snapshot = null;
            Changed?.Invoke();
            return;
        }

        if (switched)
        {
            // Another project's status must never stick to this one.
            Snapshot = null;
            _snoozedSha = null;
            _notifiedSha = null;
            Changed?.Invoke();
        }

        // Fire and forget: RunQueuedRefresh catches every read error itself, so the discarded task
        // never faults.
        _ = RefreshAsync(pollAfter: switched);   // a new project may be behind
    }

    /// <summary>Read-only snapshots never overlap: a second one queues behind the first instead of running its own pass.</summary>
    static Task? _refreshChain;
    static TaskCompletionSource? _queuedRefresh;
    static bool _queuedPoll;

    /// <summary>Re-read repo state: index-direct status (.gitignore alone decides what changes), the remote URL, the unpushed set. At most one refresh pass stays queued.</summary>
    public static Task RefreshAsync(bool pollAfter = false)
    {
        if (_queuedRefresh is { } queued)
        {
            _queuedPoll |= pollAfter;   // a refresh is already queued: ride it
            return queued.Task;
        }

        // Continuations run asynchronously, so the next chained pass and every awaiter resume
        // after TrySetResult returns rather than inside this pass's finally.
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _queuedRefresh = gate;
        _queuedPoll = pollAfter;
        var prev = _refreshChain ?? Task.CompletedTask;
        // Each pass awaits the one before it, so at most one snapshot read runs at a time and they
        // land in call order.
        _refreshChain = gate.Task;
        _ = RunQueuedRefresh(prev, gate);
        return gate.Task;
    }

    static async Task RunQueuedRefresh(Task prev, TaskCompletionSource gate)
    {
        try
        {
            await prev;
            // Read before the slot is cleared, so a poll request that rode this gate while it
            // waited is carried into this pass.
            var poll = _queuedPoll;
            // Only the newest gate can sit in the slot; once this pass starts it leaves the slot,
            // so a later RefreshAsync queues a fresh pass that reads state newer than this one.
            if (ReferenceEquals(_queuedRefresh, gate))
            {
                _queuedRefresh = null;
                _queuedPoll = false;
            }

            var dir = _dir;
            if (dir == null)
                return;   // the project closed while queued; OnProjectChanged already reset the snapshot
            var snap = await ReadSnapshotAsync(dir);
            // A read that outlives its project is dropped, because the new folder's pass is
            // already chained behind this one.
            if (!PathEquals(_dir, dir))
                return;   // switched while reading — another refresh was already queued for the new project
            Apply(snap, poll);
        }
        catch (Exception ex)
        {
            // A thrown read shows up as an error line instead of leaving the previous snapshot on
            // screen.
            Apply(new GitSnapshot { GitInstalled = true, Error = ex.Message }, pollAfter: false);
        }
        finally
        {
            gate.TrySetResult();
        }
    }

    static void Apply(GitSnapshot next, bool pollAfter)
    {
        // Compared before assigning; an identical re-read raises no Changed, so listeners do not
        // redraw on every poll.
        var changed = !SnapshotEquals(Snapshot, next);
        Snapshot = next;

        // Only a project that can sync has a remote version to poll for.
        if (next.CanSync)
            PollTimer.Start();
        else
            PollTimer.Stop();

        if (changed)
            Changed?.Invoke();
        // The poll reads Snapshot, so it is started only after the new snapshot is in place.
        if (pollAfter && next.CanSync)
            _ = PollRemoteAsync();
    }

    static async Task<GitSnapshot> ReadSnapshotAsync(string dir)
    {
        if (!await GitCli.IsAvailableAsync())
            return new GitSnapshot { GitInstalled = false };

        // 1 — repo check. A repo refused for dubious ownership still owns its branch and commits, so it classifies
        //     as a trust gate, not as "not a repo".
        var inside = await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--is-inside-work-tree");
        // The dubious-ownership check must come before the plain failure check, because that
        // refusal is also a failed run.
        var gated = Classify(inside, dir);
        if (gated != null)
            return gated;

        // 2 — the branch...
        var head = await GitCli.RunAsync(dir, Quick, trust: true, "symbolic-ref", "--short", "-q", "HEAD");
        var branch = head.StdOut.Trim();
        if (branch.Length == 0)   // detached HEAD: no branch, the short sha names the spot
        {
            head = await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--short", "HEAD");
            branch = head.StdOut.Trim();
        }

        // 3 — the remote.
        var remote = await GitCli.RunAsync(dir, Quick, trust: true, "remote", "get-url", "origin");
        // Empty output counts as no remote.
        string? remoteUrl = remote.Ok && remote.StdOut.Trim().Length > 0 ? remote.StdOut.Trim() : null;

        // 4 — the prefix paths are rebased through, then the folder-scoped index-direct status. `.` scopes every
        //     git call to the subtree: one change set, one commit per folder.
        var prefixRes = await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--show-prefix");
        // Empty at the repo root; otherwise it ends in '/'.
        var prefix = prefixRes.StdOut.Trim().Replace('\\', '/');
        var (changes, ignored, statusError) = await ReadStatusAsync(dir, prefix);
        if (statusError != null)
            return new GitSnapshot { GitInstalled = true, Error = statusError };

        // 5 — ahead/behind against the @{u} token.
        var (hasUpstream, ahead, behind) = await ReadAheadBehindAsync(dir);

        // 6 — the unpushed set, present only when there is a remote for a right arrow to point at.
        var unpushed = await ReadUnpushedAsync(dir, prefix, hasUpstream, remoteUrl != null);

        return new GitSnapshot
        {
            GitInstalled = true, IsRepo = true, Branch = branch, RemoteUrl = remoteUrl,
            HasUpstream = hasUpstream, Ahead = ahead, Behind = behind,
            Changes = changes.Select(c => new GitChange(c.Key, c.Value)).ToList(),
            Codes = CodeMap(changes), IgnoredPaths = ignored, Unpushed = unpushed,
        };
    }

    static Dictionary<string, string> CodeMap(List<KeyValuePair<string, string>> changes)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // KeyValuePair deconstructs as (Key, Value), which here is (code, path).
        foreach (var (code, path) in changes)
            map[path] = code;
        return map;
    }

    /// <summary>Turn a <c>rev-parse --is-inside-work-tree</c> result into the refusal it means, or null for a normal run of it.</summary>
    static GitSnapshot? Classify(GitResult inside, string dir)
    {
        // Dubious ownership (CVE-2022-24765) still owns a repo whose branch and commits are real,
        // so it is a trust sentence, not "not a repo".
        if (inside.FullError.Contains("dubious ownership", StringComparison.OrdinalIgnoreCase))
            return new GitSnapshot { GitInstalled = true, Error = inside.FullError, TrustPath = TrustPathFrom(inside.FullError, dir) };

        // Not a repo gives a plain snapshot; any other failure surfaces its error.
        if (!inside.Ok)
            return inside.FullError.StartsWith("fatal: not a git repository (or any of the parent directories)", StringComparison.Ordinal)
                ? new GitSnapshot { GitInstalled = true }
                : new GitSnapshot { GitInstalled = true, Error = inside.FullError };

        // "false" inside the gitdir itself: every status answer would describe some other scope, so refuse rather than guess.
        return inside.StdOut.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)
            ? null
            : new GitSnapshot { GitInstalled = true, Error = Localizer.T("GitNoWorkTree") };
    }

    /// <summary>The quoted directory inside CVE-2022-24765's <c>fatal: detected dubious ownership in repository at '<b>…</b>'</c>; the project folder when a git build words it unquoted.</summary>
    static string TrustPathFrom(string message, string dir)
    {
        var start = message.IndexOf('\'');
        var end = start >= 0 ? message.IndexOf('\'', start + 1) : -1;
        // "end > start + 1" rejects an empty quoted pair. "at '/srv/p'" yields "/srv/p"; without a
        // quoted path the project folder is used with forward slashes.
        return start >= 0 && end > start + 1
            ? message[(start + 1)..end]
            : dir.Replace('\\', '/');
    }

    /// <summary>
    /// <c>git status --porcelain -z --ignored=traditional</c> over the folder: toplevel-relative NUL output,
    /// rebased through the <c>--show-prefix</c> the caller passed in.
    /// </summary>
    /// <returns>The scoped changes, the scoped ignored paths, and an error line (null when the call succeeded).</returns>
    static async Task<(List<KeyValuePair<string, string>> Changes, List<string> Ignored, string? Error)> ReadStatusAsync(string dir, string prefix)
    {
        var status = await GitCli.RunAsync(
            dir, Local, trust: true,
            "status", "--porcelain", "-z", "--ignored=traditional", "--", ".");
        // On the fallback run ignored paths are not listed, so the ignored set comes back empty.
        if (!status.Ok)
            // An older git cannot take --ignored=traditional.
            status = await GitCli.RunAsync(dir, Local, trust: true, "status", "--porcelain", "-z", "--", ".");
        if (!status.Ok)
            return ([], [], status.FullError);

        var changes = new List<KeyValuePair<string, string>>();   // (code, scoped path)
        var ignored = new List<string>();

        var entries = status.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < entries.Length; i++)
        {
            var entry = entries[i];
            // A porcelain entry is two status letters, a space, then at least one path character;
            // anything shorter or differently shaped is skipped.
            if (entry.Length < 4 || entry[2] != ' ')
                continue;

            var code = entry[..2];
            // Rename/copy carry a second NUL field: the original path, which is skipped.
            if (code[0] is 'C' or 'R')
                i++;

            var repoRelative = entry[3..];
            var scoped = Rebase(repoRelative, prefix);
            if (scoped == null)
                continue;   // outside the scope

            if (code == "!!")
                ignored.Add(scoped);
            else
                changes.Add(new KeyValuePair<string, string>(code.Trim(), scoped));
        }

        return (changes, ignored, null);
    }

    /// <summary>
    /// Ahead and behind against the literal <c>@{u}</c> token (<c>rev-list --left-right --count</c> prints
    /// "ahead&lt;tab&gt;behind"). The flag tells whether the branch has an upstream at all.
    /// </summary>
    static async Task<(bool, int Ahead, int Behind)> ReadAheadBehindAsync(string dir)
    {
        // With HEAD...@{u}, the left count is commits only on HEAD (ahead) and the right is
        // commits only on the upstream (behind); "2\t5" gives ahead 2, behind 5.
        var counts = await GitCli.RunAsync(dir, Quick, trust: true, "rev-list", "--left-right", "--count", "HEAD...@{u}");
        if (!counts.Ok)
            return (false, 0, 0);   // no upstream yet

        var parts = counts.StdOut.Trim().Split(['\t', ' '], StringSplitOptions.RemoveEmptyEntries);
        // Output that does not split into two numbers still means an upstream exists; it counts as
        // zero both ways.
        if (parts.Length != 2)
            return (true, 0, 0);
        int.TryParse(parts[0], out var ahead);
        int.TryParse(parts[1], out var behind);
        return (true, ahead, behind);
    }

    /// <summary>
    /// Unpushed files for the project: everything that differs from its remote, as a scoped path set. Without an
    /// upstream there is no remote-tracking ref to diff against, so every tracked file in scope counts as
    /// unpushed (<c>ls-files</c>, repo-root form).
    /// </summary>
    static async Task<HashSet<string>> ReadUnpushedAsync(string dir, string prefix, bool hasUpstream, bool hasRemote)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!hasRemote)
            return set;   // no remote means no right arrows at all

        var list = hasUpstream
            ? await GitCli.RunAsync(dir, Local, trust: true, "diff", "--name-only", "-z", "@{u}...HEAD", "--", ".")
            : await GitCli.RunAsync(dir, Local, trust: true, "ls-files", "-z", "--full-name", "--", ".");
        if (!list.Ok)
            return set;

        foreach (var path in list.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries))
            if (Rebase(path, prefix) is { } scoped)
                set.Add(scoped);
        return set;
    }

    /// <summary>Rebase a toplevel-relative path onto the project folder: the prefix comes off, paths outside the scope look like nothing.</summary>
    static string? Rebase(string rootRelative, string prefix)
    {
        var p = rootRelative.Replace('\\', '/');
        if (prefix.Length == 0)
            return p;   // the project is the repo root
        // The prefix from --show-prefix ends in '/', so prefix "art/" maps "art/a.png" to "a.png"
        // and rejects both "docs/x.png" and "artwork/b.png".
        return p.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? p[prefix.Length..] : null;
    }

    static bool SnapshotEquals(GitSnapshot? a, GitSnapshot? b)
    {
        if (ReferenceEquals(a, b))
            return true;
        if (a == null || b == null)
            return false;
        return a.GitInstalled == b.GitInstalled
            && a.IsRepo == b.IsRepo
            && a.Branch == b.Branch
            && a.RemoteUrl == b.RemoteUrl
            && a.HasUpstream == b.HasUpstream
            && a.Error == b.Error
            && a.Ahead == b.Ahead
            && a.Behind == b.Behind
            && a.Changes.Count == b.Changes.Count
            && a.Changes.SequenceEqual(b.Changes)
            && a.Unpushed.Count == b.Unpushed.Count
            && a.Unpushed.SetEquals(b.Unpushed)
            && a.IgnoredPaths.SequenceEqual(b.IgnoredPaths);
    }

    /// <summary>
    /// The remote-version poll: while the project can sync, <c>fetch</c> keeps the tracking ref current and
    /// a nonzero behind count rings once per new version.
    /// </summary>
    static async Task PollRemoteAsync()
    {
        var dir = _dir;
        // Busy keeps the poll from fetching in the middle of a user command. The CanSync test
        // reads the last snapshot, so a project that has not been read yet is not polled.
        if (_polling || Busy || dir == null || Snapshot is not { CanSync: true })
            return;

        _polling = true;
        try
        {
            if (!(await GitCli.RunAsync(dir, PollFetch, trust: true, "fetch", "--quiet")).Ok)
                return;   // no connectivity is the idle state — the badge keeps its last count, nothing rings
            if (!PathEquals(_dir, dir))
                return;   // the fetch outran a project switch
            // Awaited, so the snapshot read below reflects the tracking ref this fetch just moved.
            await RefreshAsync();

            var snapshot = Snapshot;
            if (snapshot is not { Behind: > 0 })
                return;

            // The remote tip identifies a version. Each new tip rings once even when the behind
            // count stays the same.
            var sha = (await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "@{u}")).StdOut.Trim();
            if (sha.Length == 0 || sha == _snoozedSha || sha == _notifiedSha)
                return;   // this version was already announced — or the user snoozed it
            _notifiedSha = sha;
            UpdatesAvailable?.Invoke(ProjectManager.Current?.Name ?? "", snapshot.Behind);
        }
        finally
        {
            _polling = false;
        }
    }

    /// <summary>The version on the screen is no longer interesting: the next remote version still rings.</summary>
    public static void SnoozeUpdates() => _snoozedSha = _notifiedSha;

    /// <summary>Create a repo here: .gitignore first, a default identity, the first changes commit (folder-scoped). The command layer never pushes.</summary>
    public static Task<GitResult> InitAsync() => RunUserOpAsync(async dir =>
    {
        var init = await GitCli.RunAsync(dir, Local, trust: false, "init");
        if (!init.Ok)
            return init;

        // Ignore the cache folder and system litter before the first `add -A` can stage it.
        WriteDefaultGitIgnore(dir);
        await EnsureIdentityAsync(dir);   // commit would otherwise die on a missing identity

        var add = await GitCli.RunAsync(dir, Local, trust: false, "add", "-A", "--", ".");
        if (!add.Ok)
            return add;
        return await GitCli.RunAsync(dir, Local, trust: false, "commit", "-m", Localizer.T("GitMsgInit"));
    });

    /// <summary>
    /// Run a changes commit, then the selected sides in this order: pull (fetch + merge), then push. A merge
    /// stop is settled through <paramref name="resolve"/> — the conflict sheet supplies it.
    /// </summary>
    public static async Task<GitSyncReport> SyncAsync(bool pull, bool push, string? message, ConflictResolver? resolve)
    {
        var dir = _dir;   // null when no project is open
        if (dir == null)
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, "no project open");

        Busy = true;
        Changed?.Invoke();
        try
        {
            var result = await RunSyncAsync(dir, pull, push, message, resolve);
            // A pull that landed changes swaps files under the open project, like any save. Only real changes reload.
            if (result.Pulled > 0)
                ProjectManager.ReloadFromDisk();
            return result;
        }
        finally
        {
            Busy = false;
            await RefreshAsync();
            // RefreshAsync raises Changed only when the snapshot differs, so this call is what
            // carries Busy going back to false.
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The folder-scoped sync against <paramref name="dir"/>: changes commit, then pull and push as selected.
    /// Every staging call is scoped by <c>.</c>, so a commit never takes in what lies outside the folder.
    /// </summary>
    internal static async Task<GitSyncReport> RunSyncAsync(string dir, bool pull, bool push, string? message, ConflictResolver? resolve)
    {
        if (!await GitCli.IsAvailableAsync())
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, "git is not installed");

        await EnsureIdentityAsync(dir);   // commit would otherwise die on a missing identity
        var prefix = (await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--show-prefix")).StdOut.Trim().Replace('\\', '/');
        var (changes, _, statusError) = await ReadStatusAsync(dir, prefix);
        if (statusError != null)
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, statusError);

        // Phase 1 — changes.
        var committed = 0;
        if (changes.Count > 0)
        {
            var add = await GitCli.RunAsync(dir, Local, trust: false, "add", "-A", "--", ".");
            if (!add.Ok)
                return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, add.FirstError);

            var listed = changes.Select(c => new GitChange(c.Key, c.Value)).ToList();
            var text = string.IsNullOrWhiteSpace(message) ? AutoMessage(listed) : message.Trim();
            var commit = await GitCli.RunAsync(dir, Local, trust: false, "commit", "-m", text);
            // Committed counts the files listed by status, not commits.
            if (commit.Ok)
                committed = listed.Count;
            else if (!IsEmptyCommit(commit))   // a race earlier can leave nothing staged — not an error
                return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, commit.FirstError);
        }

        // Pull and push need a remote; without one the commit alone is the result.
        var hasRemote = (await GitCli.RunAsync(dir, Quick, trust: true, "remote", "get-url", "origin")).Ok;
        // A repo without origin reports NothingToDo when nothing was committed, even if a pull or
        // push was asked for.
        if (!hasRemote)
            return new GitSyncReport(committed > 0 ? GitSyncOutcome.Done : GitSyncOutcome.NothingToDo, committed, 0, 0);

        // Phase 2 — pull. The fetch-then-merge pair stays explicit so the merge learns how many commits landed,
        // and a stopped merge is settled through the conflict sheet.
        var pulled = 0;
        if (pull)
        {
            var fetch = await GitCli.RunAsync(dir, Network, trust: false, "fetch");
            if (!fetch.Ok)
                return new GitSyncReport(GitSyncOutcome.Failed, committed, 0, 0, fetch.FirstError);
            await LinkUpstreamAsync(dir);

            // Behind is read after the fetch, so it counts commits that landed in the tracking
            // ref, and the merge runs only when there are some.
            var (_, _, behind) = await ReadAheadBehindAsync(dir);
            if (behind > 0)
            {
                var merge = await GitCli.RunAsync(dir, Local, trust: false, "merge", "--no-edit", "@{u}");
                // SettleMergeAsync returns zero counts, so the commit count from phase 1 is put
                // back into the stop report.
                if (!merge.Ok && await SettleMergeAsync(dir, merge, resolve) is { } stopped)
                    return stopped with { Committed = committed };
                // Pulled counts commits merged and Committed counts files, so the two report
                // fields are in different units.
                pulled = behind;
            }
        }

        // Phase 3 — push. The upstream is re-read (the fetch above may have moved it);
        // a branch without one publishes with -u.
        var pushed = 0;
        if (push)
        {
            // The upstream is read again here, because a pull's merge has just changed how far
            // HEAD is ahead.
            var (hasUpstream, ahead, _) = await ReadAheadBehindAsync(dir);
            // Without an upstream every commit on HEAD counts as ahead: a fresh repo with 3
            // commits pushes with -u and reports 3. An unreadable count leaves 0, so nothing is
            // pushed.
            if (!hasUpstream)
                int.TryParse((await GitCli.RunAsync(dir, Quick, trust: true, "rev-list", "--count", "HEAD")).StdOut.Trim(), out ahead);

            if (ahead > 0)
            {
                var pushResult = hasUpstream
                    ? await GitCli.RunAsync(dir, Network, trust: false, "push")
                    : await GitCli.RunAsync(dir, Network, trust: false, "push", "-u", "origin", "HEAD");
                if (!pushResult.Ok)
                    return new GitSyncReport(IsRejected(pushResult) ? GitSyncOutcome.Rejected : GitSyncOutcome.Failed, committed, pulled, 0, pushResult.FirstError);
                pushed = ahead;
            }
        }

        var outcome = committed > 0 || pulled > 0 || pushed > 0 ? GitSyncOutcome.Done : GitSyncOutcome.NothingToDo;
        return new GitSyncReport(outcome, committed, pulled, pushed);
    }

    /// <summary>A remote set after the branch was made leaves it without an upstream, so nothing would ever be
    /// pulled: a branch of the same name on origin becomes its upstream.</summary>
    static async Task LinkUpstreamAsync(string dir)
    {
        if ((await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--verify", "-q", "@{u}")).Ok)
            return;
        var branch = (await GitCli.RunAsync(dir, Quick, trust: true, "symbolic-ref", "--short", "-q", "HEAD")).StdOut.Trim();
        if (branch.Length > 0
            && (await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--verify", "-q", "refs/remotes/origin/" + branch)).Ok)
            await GitCli.RunAsync(dir, Quick, trust: false, "branch", "--set-upstream-to=origin/" + branch);
    }

    /// <returns>The stop to hand up, or null when the merge committed and the push may continue.</returns>
    static async Task<GitSyncReport?> SettleMergeAsync(string dir, GitResult merge, ConflictResolver? resolve)
    {
        var conflicts = await ReadConflictsAsync(dir);
        // A failed merge with no unmerged paths, or with no resolver to ask, is aborted so the
        // work tree returns to its pre-merge state.
        if (conflicts.Count == 0 || resolve == null)
        {
            await GitCli.RunAsync(dir, Local, trust: true, "merge", "--abort");
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, merge.FirstError);
        }

        // A null answer means the user cancelled the sheet; the merge is aborted and the result
        // reports Cancelled, not Failed.
        var choices = await resolve(conflicts);
        if (choices == null)
        {
            await GitCli.RunAsync(dir, Local, trust: true, "merge", "--abort");
            return new GitSyncReport(GitSyncOutcome.Cancelled, 0, 0, 0);
        }

        var failed = await ApplyChoicesAsync(conflicts, choices);
        if (failed is { Ok: false })
        {
            await GitCli.RunAsync(dir, Local, trust: true, "merge", "--abort");
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, failed.FirstError);
        }

        // --no-edit keeps the message git prepared for the stopped merge.
        var commit = await GitCli.RunAsync(dir, Local, trust: false, "commit", "--no-edit");
        if (!commit.Ok)
        {
            await GitCli.RunAsync(dir, Local, trust: true, "merge", "--abort");
            return new GitSyncReport(GitSyncOutcome.Failed, 0, 0, 0, commit.FirstError);
        }

        return null;   // merged clean; the caller's push leg takes over
    }

    /// <summary>The unmerged paths and which sides hold them, listed from the repo root in repo-relative names
    /// and rebased onto the folder for display.</summary>
    static async Task<IReadOnlyList<GitConflict>> ReadConflictsAsync(string dir)
    {
        var rootRes = await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--show-toplevel");
        var root = rootRes.StdOut.Trim();
        if (!rootRes.Ok || root.Length == 0)
            return Array.Empty<GitConflict>();

        // The prefix rebases the repo-relative names for display.
        var prefixRes = await GitCli.RunAsync(dir, Quick, trust: true, "rev-parse", "--show-prefix");
        var prefix = prefixRes.StdOut.Trim().Replace('\\', '/');

        // Run from the repo root with --full-name, so the names match the paths that checkout, add
        // and rm take at conflict.Root.
        var list = await GitCli.RunAsync(root, Local, trust: true, "ls-files", "-u", "-z", "--full-name");
        if (!list.Ok)
            return Array.Empty<GitConflict>();

        var sides = new Dictionary<string, (bool Ours, bool Theirs)>(StringComparer.Ordinal);
        foreach (var entry in list.StdOut.Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            // Stage 2 is ours, 3 theirs.
            var tab = entry.IndexOf('\t');
            if (tab < 0)
                continue;
            // An entry is "mode sha stage<TAB>path". Stage 1 is the common base and sets neither
            // flag, so a path listed only at stages 1 and 2 was deleted on their side.
            var meta = entry[..tab].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (meta.Length < 3 || !int.TryParse(meta[^1], out var stage))
                continue;
            var path = entry[(tab + 1)..];
            sides.TryGetValue(path, out var cur);
            // A path appears once per stage it holds, so the flags accumulate across its entries.
            sides[path] = (cur.Ours || stage == 2, cur.Theirs || stage == 3);
        }

        return sides
            .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kv => new GitConflict(root, kv.Key, Rebase(kv.Key, prefix) ?? kv.Key, kv.Value.Ours, kv.Value.Theirs))
            .ToList();
    }

    /// <summary>
    /// Apply the user's row-by-row choices: the chosen side lands in the work copy and the index; where that side
    /// deleted the file, it is removed. The first failing call stops the pass and is returned.
    /// </summary>
    static async Task<GitResult?> ApplyChoicesAsync(IReadOnlyList<GitConflict> conflicts, IReadOnlyDictionary<string, ConflictChoice> choices)
    {
        foreach (var conflict in conflicts)
        {
            // A row with no recorded choice takes ours.
            var theirs = choices.TryGetValue(conflict.RepoPath, out var choice) && choice == ConflictChoice.Theirs;
            // When the chosen side deleted the file, the file is removed from the work copy and
            // the index instead of checked out.
            var result = await ((theirs ? conflict.HasTheirs : conflict.HasOurs)
                ? TakeSideAsync(conflict, theirs)
                : GitCli.RunAsync(conflict.Root, Local, trust: false, "rm", "-f", "-q", "--", conflict.RepoPath));
            if (!result.Ok)
                return result;
        }
        // Exit code 0 with empty output marks that every row applied.
        return new GitResult(0, "", "");
    }

    /// <summary>Take one side into both the work copy and the index (<c>checkout --theirs/--ours</c>, then <c>add</c>).</summary>
    static async Task<GitResult> TakeSideAsync(GitConflict conflict, bool theirs)
    {
        var checkout = await GitCli.RunAsync(conflict.Root, Local, trust: false, "checkout", theirs ? "--theirs" : "--ours", "--", conflict.RepoPath);
        return checkout.Ok
            ? await GitCli.RunAsync(conflict.Root, Local, trust: false, "add", "--", conflict.RepoPath)
            : checkout;
    }

    /// <summary>A side's file copied out of its unmerged stage to one shared TEMP folder, for the conflict sheet's previews; null when that side does not hold the file or the copy failed.</summary>
    public static async Task<string?> ExtractSideAsync(GitConflict conflict, bool theirs)
    {
        if (theirs ? !conflict.HasTheirs : !conflict.HasOurs)
            return null;   // this side deleted the file

        var dest = "";
        try
        {
            var folder = Path.Combine(ConflictTemp, theirs ? "theirs" : "ours");
            Directory.CreateDirectory(folder);
            dest = Path.Combine(folder, TempNameFor(conflict.RepoPath));
            // ":2:path" names our unmerged stage in the index and ":3:path" names theirs.
            if ((await GitCli.RunToFileAsync(conflict.Root, Local, dest, "show", $":{(theirs ? 3 : 2)}:{conflict.RepoPath}")).Ok)
                return dest;

            // A failed show can leave a partial file behind, so it is removed before returning
            // null.
            File.Delete(dest);
            return null;
        }
        catch
        {
            try { if (dest.Length > 0) File.Delete(dest); } catch { }
            return null;
        }
    }

    /// <summary>One shared TEMP folder of the conflict sheet's stage files — never inside a project tree.</summary>
    static string ConflictTemp => Path.Combine(Path.GetTempPath(), "Fleck", "conflict");

    /// <summary>Wipe the conflict sheet's stage files.</summary>
    public static void ClearConflictTemp()
    {
        try { if (Directory.Exists(ConflictTemp)) Directory.Delete(ConflictTemp, true); } catch { }
    }

    /// <summary>The temp copy's name: the repo path with invalid filename characters replaced, cut to its last 80 characters so the extension stays.</summary>
    static string TempNameFor(string repoPath)
    {
        // Path separators are invalid filename characters, so "art/a.png" becomes "art_a.png" and
        // files with the same name in different folders do not collide.
        var safe = new string(repoPath.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
        // Keeping the tail rather than the head preserves the extension the preview needs to
        // pick a loader.
        return safe.Length <= 80 ? safe : safe[^80..];
    }

    /// <summary>
    /// The auto commit message: up to three files name the change in a comma list; four or more get a count
    /// headline and a body of up to <see cref="BodyLines"/> lines (<c>\n\n</c> + lines + "… (N more)").
    /// </summary>
    public static string AutoMessage(IReadOnlyList<GitChange> changes)
    {
        if (changes.Count == 0)
            return Localizer.T("GitMsgUpdate", Localizer.T("GitMsgFiles", 0));

        // All untracked means an add and all deletions means a delete; any mix counts as an
        // update.
        var verb = changes.All(c => c.Code == "??") ? "GitMsgAdd"
            : changes.All(c => c.Code.StartsWith('D')) ? "GitMsgDelete"
            : "GitMsgUpdate";

        // Up to three changes fit in the headline itself, for example "a.png, b.png".
        if (changes.Count <= 3)
            return Localizer.T(verb, string.Join(", ", changes.Select(c => c.Path)));

        // 45 changes give a "45 files" headline, 40 "~ path" lines, then one line for the
        // remaining 5.
        var shown = changes.Take(BodyLines).Select(c => Sign(c.Code) + " " + c.Path);
        if (changes.Count > BodyLines)
            shown = shown.Append(Localizer.T("GitMsgMore", changes.Count - BodyLines));
        return Localizer.T(verb, Localizer.T("GitMsgFiles", changes.Count)) + "\n\n" + string.Join('\n', shown);
    }

    /// <summary>Shorthand for a change's kind: add, delete, rename, change.</summary>
    static string Sign(string code) => code switch
    {
        "??" or "A" => "+",
        _ when code.StartsWith('D') => "-",
        _ when code.StartsWith('R') => "→",
        _ => "~",
    };

    /// <summary>Lines the body lists before "… (N more)".</summary>
    const int BodyLines = 40;

    static bool IsEmptyCommit(GitResult result) =>
        result.FullError.Contains("nothing to commit", StringComparison.OrdinalIgnoreCase)
     || result.FullError.Contains("nothing added to commit", StringComparison.OrdinalIgnoreCase);

    /// <summary>A push the remote refused: rejected branch, non-fast-forward, or a per-ref failure.</summary>
    static bool IsRejected(GitResult result) =>
        result.FullError.Contains("[rejected]", StringComparison.OrdinalIgnoreCase)
     || result.FullError.Contains("failed to push", StringComparison.OrdinalIgnoreCase)
     || result.FullError.Contains("non-fast-forward", StringComparison.OrdinalIgnoreCase);

    /// <summary>Throw away the project's changes to tracked files, back to HEAD: staged changes are unstaged, edits and deletions come back.</summary>
    public static async Task<GitResult> DiscardAsync()
    {
        var result = await RunUserOpAsync(RunDiscardAsync);
        if (result.Ok)
            ProjectManager.ReloadFromDisk();   // files move under the open project the way a save or a newer version lands
        return result;
    }

    /// <summary>The verb's literal form: <c>restore --staged --worktree -- .</c> over the project's folder; a git without <c>restore</c> falls back to <c>reset</c> and <c>checkout</c>.</summary>
    internal static async Task<GitResult> RunDiscardAsync(string dir)
    {
        // restore does not touch untracked files, so new files in the folder survive a discard.
        var restore = await GitCli.RunAsync(dir, Local, trust: false, "restore", "--staged", "--worktree", "--", ".");
        if (restore.Ok)
            return restore;
        // git without restore: `reset -q HEAD` for the staged level, then checkout for the work tree.
        var unstage = await GitCli.RunAsync(dir, Local, trust: false, "reset", "-q", "HEAD", "--", ".");
        return unstage.Ok
            ? await GitCli.RunAsync(dir, Local, trust: false, "checkout", "--", ".")
            : unstage;
    }

    /// <summary>Record a repo as trusted: runs against no project, then re-reads the open one.</summary>
    public static async Task<GitResult> TrustAsync(string path)
    {
        Busy = true;
        Changed?.Invoke();
        try
        {
            // Global config, --add: adding an entry beside the user's existing safe.directory list.
            return await GitCli.RunAsync(null, Quick, trust: true, "config", "--global", "--add", "safe.directory", path);
        }
        finally
        {
            Busy = false;
            // Re-reading the open project lets a trust gate on it clear at once.
            await RefreshAsync();
            Changed?.Invoke();
        }
    }

    /// <summary>Point the project's remote at <paramref name="url"/> (adds origin if missing). Direct git, quick.</summary>
    public static Task<GitResult> SetRemoteAsync(string url) => RunUserOpAsync(async dir =>
    {
        var trimmed = url.Trim();
        if (trimmed.Length == 0)
            return new GitResult(-1, "", "empty remote url");

        var exists = await GitCli.RunAsync(dir, Quick, trust: true, "remote", "get-url", "origin");
        return exists.Ok
            ? await GitCli.RunAsync(dir, Quick, trust: false, "remote", "set-url", "origin", trimmed)
            : await GitCli.RunAsync(dir, Quick, trust: false, "remote", "add", "origin", trimmed);
    });

    /// <summary>
    /// Clone <paramref name="url"/> into <paramref name="parentDir"/> under <paramref name="folderName"/>.
    /// Clone runs against no project.
    /// </summary>
    /// <returns>The clone result and the cloned folder (null when it failed).</returns>
    public static async Task<(GitResult Result, string? Folder)> CloneAsync(string url, string parentDir, string folderName)
    {
        var input = url.Trim();
        if (input.Length == 0)
            return (new GitResult(-1, "", "empty url"), null);
        if (!await GitCli.IsAvailableAsync())
            return (new GitResult(-1, "", "git is not installed"), null);

        string target;
        try
        {
            Directory.CreateDirectory(parentDir);
            target = UniqueTarget(parentDir, folderName, input);
        }
        catch (Exception ex)
        {
            return (new GitResult(-1, "", ex.Message), null);
        }

        Busy = true;
        Changed?.Invoke();
        try
        {
            // "--" keeps a source that starts with '-' from being read as a clone option.
            var result = await GitCli.RunAsync(parentDir, CloneTimeout, trust: false, "clone", "--", input, target);
            // The folder is returned only on success; the caller opens it.
            return (result, result.Ok ? target : null);
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Repo name guessed from a clone source: the repository segment, <c>.git</c> away, and nothing else cut.</summary>
    public static string NameFromUrl(string url)
    {
        var trimmed = url.Trim().Replace('\\', '/').TrimEnd('/');
        if (trimmed.Length == 0)
            return "";
        var slash = trimmed.LastIndexOf('/');
        var name = slash < 0 ? trimmed : trimmed[(slash + 1)..];
        // Handles a scp-style source with no slash: "git@host:repo.git" gives "repo".
        var colon = name.LastIndexOf(':');   // git@host:owner/repo
        if (colon >= 0)
            name = name[(colon + 1)..];
        if (name.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        return name.Trim();
    }

    /// <summary>Sanitized target path; existing non-empty targets get a _2, _3 suffix.</summary>
    static string UniqueTarget(string parentDir, string folderName, string url)
    {
        var name = SafeFolderName(folderName);
        if (name.Length == 0)
            name = SafeFolderName(NameFromUrl(url));   // an emptied field falls back to the URL's
        if (name.Length == 0)
            name = "repo";

        var target = Path.Combine(parentDir, name);
        var suffix = 2;
        // An existing empty folder is reused, since clone accepts an empty target; "repo" that
        // holds files becomes "repo_2", then "repo_3".
        while (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
            target = Path.Combine(parentDir, $"{name}_{suffix++}");
        return target;
    }

    /// <summary>Invalid filename characters become underscores, keeping repository names without creating
    /// unrelated nested folders outside the selected parent directory. No trailing dot or space, at most 64 characters.</summary>
    static string SafeFolderName(string name)
    {
        // "my:repo." becomes "my_repo".
        var safe = new string(name.Trim().Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray()).Trim().TrimEnd('.');
        // The cut can end on a dot, so trailing dots are trimmed again after it.
        return (safe.Length > 64 ? safe[..64].TrimEnd('.') : safe).Trim();
    }

    // --- plumbing ---

    /// <summary>Run <paramref name="op"/> against the open project, busy-guarded and refreshed after.</summary>
    static async Task<GitResult> RunUserOpAsync(Func<string, Task<GitResult>> op)
    {
        var dir = _dir;   // null when no project is open
        if (dir == null)
            return new GitResult(-1, "", "no project open");

        Busy = true;
        Changed?.Invoke();
        try
        {
            return await op(dir);
        }
        finally
        {
            Busy = false;
            await RefreshAsync();
            Changed?.Invoke();
        }
    }

    /// <summary>A commit needs an identity; repos without one get the local defaults (never global config).</summary>
    static async Task EnsureIdentityAsync(string dir)
    {
        // Read without a scope, so an identity in global config already counts as present; only a
        // missing one is written, and a write without --global goes to this repo's config.
        var name = await GitCli.RunAsync(dir, Quick, trust: true, "config", "user.name");
        if (!name.Ok || name.StdOut.Trim().Length == 0)
            await GitCli.RunAsync(dir, Quick, trust: true, "config", "user.name", Environment.UserName);

        var email = await GitCli.RunAsync(dir, Quick, trust: true, "config", "user.email");
        if (!email.Ok || email.StdOut.Trim().Length == 0)
            await GitCli.RunAsync(dir, Quick, trust: true, "config", "user.email", $"{Environment.UserName}@fleck.local");
    }

    /// <summary>Fresh repos ignore the cache folder and system litter, so only real project changes need deciding.</summary>
    static void WriteDefaultGitIgnore(string dir)
    {
        try
        {
            var path = Path.Combine(dir, ".gitignore");
            // An existing .gitignore is left untouched.
            if (!File.Exists(path))
                File.WriteAllText(path, "# fleck cache\n.thumbs/\nThumbs.db\n.DS_Store\n");
        }
        catch { /* advisory */ }
    }

    static bool PathEquals(string? a, string? b)
    {
        if (a == null || b == null)
            return a == null && b == null;
        try
        {
            // Full paths with trailing separators removed, compared case-insensitively, so "C:\P\"
            // and "c:\p" are equal.
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // GetFullPath throws on a malformed path; the raw strings are then compared instead.
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
