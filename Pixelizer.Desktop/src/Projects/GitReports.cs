/*
 * Turns a git sync report into one localized status line, picking the message key from the outcome
 * and its counts.
 */
using Pixelizer.Desktop.I18n;
using Pixelizer.Desktop.Projects;

namespace Pixelizer.Desktop;

/// <summary>A sync report as one status line.</summary>
public static class GitReports
{
    /// <summary>
    /// Arms are tried in order, so for Done a report with pulls and pushes gets the combined
    /// counts, then pulls outrank pushes and pushes outrank commits. Any other unlisted outcome
    /// mentions commits already made when Committed is above zero, with a null Error shown as empty
    /// text.
    /// </summary>
    public static string Describe(GitSyncReport report) => report.Outcome switch
    {
        GitSyncOutcome.Done when report.Pulled > 0 && report.Pushed > 0 => Localizer.T("GitSyncCounts", report.Pulled, report.Pushed),
        GitSyncOutcome.Done when report.Pulled > 0 => Localizer.T("GitPullDone", report.Pulled),
        GitSyncOutcome.Done when report.Pushed > 0 => Localizer.T("GitPushDone", report.Pushed),
        GitSyncOutcome.Done when report.Committed > 0 => Localizer.T("GitCommitDone", report.Committed),
        GitSyncOutcome.Done => Localizer.T("GitSyncDone"),
        GitSyncOutcome.NothingToDo => Localizer.T("GitUpToDate"),
        GitSyncOutcome.Rejected => Localizer.T("GitPushRejected"),
        GitSyncOutcome.Cancelled => Localizer.T("GitSyncCancelled"),
        _ when report.Committed > 0 => Localizer.T("GitFailedAfterCommit", report.Committed, report.Error ?? ""),
        _ => Localizer.T("GitFailed", report.Error ?? ""),
    };
}
