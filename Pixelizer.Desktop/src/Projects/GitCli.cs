using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pixelizer.Desktop.Projects;

/// <summary>
/// One git call's outcome. <see cref="FullError"/> reads stderr first, then stdout: git prints
/// refusals on stderr but "nothing to commit" on stdout.
/// </summary>
public sealed record GitResult(int ExitCode, string StdOut, string StdErr)
{
    public bool Ok => ExitCode == 0;

    public string FullError => string.Join("\n", new[] { StdErr.Trim(), StdOut.Trim() }.Where(s => s.Length > 0));

    /// <summary>One line for a toast: the first "fatal:"/"error:" line, else the first line of <see cref="FullError"/>.</summary>
    public string FirstError
    {
        get
        {
            var lines = FullError.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return lines.FirstOrDefault(l => l.StartsWith("fatal:", StringComparison.Ordinal) || l.StartsWith("error:", StringComparison.Ordinal))
                ?? lines.FirstOrDefault()
                ?? $"git exited with code {ExitCode}";
        }
    }
}

/// <summary>
/// The git command line. Every call runs in the C locale, because the engine matches git's English
/// messages. <c>trust</c> marks background reads and housekeeping: they run without any prompt and
/// without optional index locks. Nothing here overrides safe.directory — a refused folder stays
/// refused until the user trusts it.
/// </summary>
public static class GitCli
{
    static Task<bool>? _available;

    /// <summary>Whether a <c>git</c> program answers <c>--version</c>; asked once per run.</summary>
    public static Task<bool> IsAvailableAsync() =>
        _available ??= Task.Run(async () => (await RunAsync(null, TimeSpan.FromSeconds(15), true, "--version")).Ok);

    /// <summary>Run git in <paramref name="dir"/> (null: wherever the program runs). Never throws; on timeout git is killed.</summary>
    public static async Task<GitResult> RunAsync(string? dir, TimeSpan timeout, bool trust, params string[] args)
    {
        using var process = Start(dir, trust, args, out var error);
        if (process is null) return new GitResult(-1, "", error);

        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        var exited = await WaitAsync(process, timeout).ConfigureAwait(false);
        var output = await stdout.ConfigureAwait(false);
        var errors = await stderr.ConfigureAwait(false);
        return exited
            ? new GitResult(process.ExitCode, output, errors)
            : new GitResult(-1, output, $"git {args.FirstOrDefault()} timed out after {timeout.TotalSeconds:0} s");
    }

    /// <summary>Run git and write its stdout's raw bytes to <paramref name="destPath"/> (stage files are images).</summary>
    public static async Task<GitResult> RunToFileAsync(string dir, TimeSpan timeout, string destPath, params string[] args)
    {
        using var process = Start(dir, true, args, out var error);
        if (process is null) return new GitResult(-1, "", error);

        var stderr = process.StandardError.ReadToEndAsync();
        try
        {
            await using (var file = File.Create(destPath))
            {
                var copy = process.StandardOutput.BaseStream.CopyToAsync(file);
                var exited = await WaitAsync(process, timeout).ConfigureAwait(false);
                await copy.ConfigureAwait(false);
                if (!exited)
                    return new GitResult(-1, "", $"git {args.FirstOrDefault()} timed out after {timeout.TotalSeconds:0} s");
            }
            return new GitResult(process.ExitCode, "", await stderr.ConfigureAwait(false));
        }
        catch (Exception ex)
        {
            Kill(process);
            return new GitResult(-1, "", ex.Message);
        }
    }

    static Process? Start(string? dir, bool trust, string[] args, out string error)
    {
        error = "";
        var info = new ProcessStartInfo("git")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (dir is not null) info.WorkingDirectory = dir;
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["LC_ALL"] = "C";
        info.Environment["LANGUAGE"] = "C";
        if (trust)
        {
            info.Environment["GIT_TERMINAL_PROMPT"] = "0";
            info.Environment["GIT_OPTIONAL_LOCKS"] = "0";
        }
        try
        {
            var process = Process.Start(info);
            if (process is null) { error = "git is not installed"; return null; }
            process.StandardInput.Close();   // git never waits on input
            return process;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            error = "git is not installed";
            return null;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }

    static async Task<bool> WaitAsync(Process process, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await process.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            Kill(process);
            return false;
        }
    }

    static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); } catch { }
    }
}
