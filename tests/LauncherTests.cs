/*
 * Builds the launcher's folder from the test output path and runs it under Mono through a helper
 * that feeds stdin and returns exit code, stdout and stderr. The tests cover argument passing,
 * exit codes, running from a copied folder whose path has a space, a missing child program, and
 * stream naming under a terminal.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Runs the built launcher under Mono as a user does, with WhisperArc.exe's stand-in beside it.
public class LauncherTests {
    /// <summary>
    /// Swaps the test build's path segments for the launcher's, so each test runs the built net48
    /// binaries.
    /// </summary>
    static readonly string Folder = AppContext.BaseDirectory.Replace("tests/bin", "src/bin").Replace("net10.0", "net48");

    static (int Code, string Output, string Error) Run(string file, string input, params string[] args) {
        var start = new ProcessStartInfo(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing stdin lets the child see end of input.
        process.StandardInput.Close();
        // Reading stderr asynchronously while stdout is read keeps either full pipe from stalling
        // the child.
        var error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void PassesArgumentsStreamsAndExitCode() {
        Assert.Equal((2, "[one]\n[two words]\ntyped\n", "streams: \n"),
            Run("mono", "typed\n", Folder + "WhisperArcConsole.exe", "one", "two words"));
    }

    [Fact]
    public void RunsFromAPathWithASpaceAndReportsAMissingChild() {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "with space");
        Directory.CreateDirectory(folder);
        foreach (var file in Directory.GetFiles(Folder)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        string launcher = Path.Combine(folder, "WhisperArcConsole.exe");
        var run = Run("mono", "", launcher, "x y", "z");
        Assert.Equal((2, "[x y]\n[z]\n"), (run.Code, run.Output));
        File.Delete(Path.Combine(folder, "WhisperArc.exe"));
        // With WhisperArc.exe deleted, expects exit code 1, no output and an error line naming the
        // missing path.
        Assert.Equal((1, "", $"Could not start WhisperARC (error 2): {folder}/WhisperArc.exe\n"), Run("mono", "", launcher, "x"));
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }

    [Fact]
    public void NamesTheStreamsOnAConsole() {
        // script -qec runs the command under a pseudo-terminal and sends its transcript to
        // /dev/null, so the launcher sees console streams.
        var run = Run("script", "", "-qec", $"echo typed | mono '{Folder}WhisperArcConsole.exe'", "/dev/null");
        Assert.Contains("streams: stdout,stderr", run.Output);
    }
}
