using System.Collections.Generic;
using System.Threading.Tasks;

namespace Pixelizer.Desktop.Projects;

/// <summary>One changed path of the project: porcelain code ("M", "??", "D", …) and folder-relative path.</summary>
public sealed record GitChange(string Code, string Path);

/// <summary>An unmerged path: the repo root, its repo-relative path, the path shown, and which sides still hold it.</summary>
public sealed record GitConflict(string Root, string RepoPath, string Path, bool HasOurs, bool HasTheirs);

public enum ConflictChoice { Ours, Theirs }

/// <summary>Asks the user which side each conflicted path keeps; null cancels the merge.</summary>
public delegate Task<IReadOnlyDictionary<string, ConflictChoice>?> ConflictResolver(IReadOnlyList<GitConflict> conflicts);

public enum GitSyncOutcome { Done, NothingToDo, Failed, Rejected, Cancelled }

/// <summary>What a sync did: files committed, commits pulled and pushed, and the error that stopped it.</summary>
public sealed record GitSyncReport(GitSyncOutcome Outcome, int Committed, int Pulled, int Pushed, string? Error = null);

/// <summary>What the open project is under git, as last read.</summary>
public sealed class GitSnapshot
{
    public bool GitInstalled { get; init; }
    public bool IsRepo { get; init; }
    public string? Branch { get; init; }
    public string? RemoteUrl { get; init; }
    public bool HasUpstream { get; init; }
    public int Ahead { get; init; }
    public int Behind { get; init; }
    public string? Error { get; init; }

    /// <summary>The folder git refused for dubious ownership (what TRUST adds to safe.directory).</summary>
    public string? TrustPath { get; init; }

    public List<GitChange> Changes { get; init; } = new();

    /// <summary>Folder-relative path → porcelain code.</summary>
    public Dictionary<string, string> Codes { get; init; } = new();
    public List<string> IgnoredPaths { get; init; } = new();

    /// <summary>Paths committed here but not on the remote yet.</summary>
    public HashSet<string> Unpushed { get; init; } = new();

    public bool CanSync => GitInstalled && IsRepo && Error is null && RemoteUrl is not null;
}
