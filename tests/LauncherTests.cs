/*
 * Runs the built launcher as a child process from stubs/ and checks its standard output, standard
 * error and exit code. The covered paths are the shell probe, an engine bound by a hashed
 * manifest, the app-server line bridge, and the window guard's handshake and shutdown. Start and
 * Run share the process setup. BoundLauncher builds a fresh temp folder holding an engine script,
 * its manifest and copies of the launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built native launcher, as the desktop app does, from stubs/ as working directory.
public class LauncherTests
{
    /// <summary>
    /// Build is the parent of the test output directory, and both the launcher and stubs/ are
    /// located relative to it.
    /// </summary>
    private static readonly string Build = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
    private static readonly string Launcher = Path.Combine(Build, "CodexShellLauncher");

    private static Process Start(string launcher, string arguments, Dictionary<string, string> environment = null)
    {
        ProcessStartInfo psi = new ProcessStartInfo(launcher, arguments);
        psi.UseShellExecute = false; psi.WorkingDirectory = Path.Combine(Build, "..", "stubs");
        psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
        // Each given pair overrides any inherited variable with the same name.
        if (environment != null) foreach (KeyValuePair<string, string> pair in environment) psi.EnvironmentVariables[pair.Key] = pair.Value;
        return Process.Start(psi);
    }

    private static (int status, string output, string error) Run(string launcher, string arguments, string input, Dictionary<string, string> environment = null)
    {
        using (Process process = Start(launcher, arguments, environment))
        {
            // Both streams are drained asynchronously before input is written, so a child that
            // fills one pipe cannot stall while the test waits on the other.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task<string> error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing stdin gives the child end of input, which engines that read with cat need in
            // order to finish.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000));
            return (process.ExitCode, output.Result, error.Result);
        }
    }

    // A copy of the launcher in a folder of its own, bound by its manifest to the engine script; null hash: the script's own.
    private static string BoundLauncher(string script, string hash = null)
    {
        // A fresh GUID folder per call keeps copies and their engines apart.
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string engine = Path.Combine(folder, "engine");
        File.WriteAllText(engine, "#!/bin/sh\n" + script);
        // The script runs through its shebang line, so it must be executable.
        using (Process chmod = Process.Start("chmod", "+x \"" + engine + "\"")) chmod.WaitForExit();
        using (SHA256 sha = SHA256.Create())
            hash = hash ?? BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(engine))).Replace("-", "").ToLowerInvariant();
        // The manifest has three newline-terminated lines: the marker, the hash and the engine's
        // absolute path.
        File.WriteAllText(Path.Combine(folder, "codex-shell-launcher.engine"), "AI_TOKEN_CODEX_ENGINE_V1\n" + hash + "\n" + engine + "\n");
        File.Copy(Launcher, Path.Combine(folder, "CodexShellLauncher"));
        File.Copy(Launcher + ".exe", Path.Combine(folder, "CodexShellLauncher.exe"));
        return Path.Combine(folder, "CodexShellLauncher");
    }

    [Fact]
    public void ShellProbePrintsThePowerShellMajorVersion()
    {
        var result = Run(Launcher, "--ai-token-shell-probe-v1", "");
        // The probe is expected to report PowerShell major version 7 and nothing else.
        Assert.Equal("AI_TOKEN_CODEX_SHELL_OK:7", result.output);
        Assert.Equal(0, result.status);
    }

    [Fact]
    public void BoundEngineGetsArgumentsInputAndEnvironmentAndItsExitCodeComesBack()
    {
        string launcher = BoundLauncher("for a in \"$@\"; do echo \"[$a]\"; done\necho \"$CODEX_CLI_PATH|$SHELL\"\ncat\necho engine-error >&2\nexit 5\n");
        // The two quoted arguments must each reach the engine whole, and the engine prints each
        // one in brackets.
        var result = Run(launcher, "\"two words\" \"say \\\"hi\\\"\"", "from stdin\n");
        string engine = Path.Combine(Path.GetDirectoryName(launcher), "engine");
        // CODEX_CLI_PATH must be the engine's own path, and SHELL the Windows PowerShell path.
        Assert.Equal("[two words]\n[say \"hi\"]\n" + engine + "|WindowsPowerShell/v1.0/powershell.exe\nfrom stdin\n", result.output);
        Assert.Equal("engine-error\n", result.error);
        Assert.Equal(5, result.status);
    }

    [Fact]
    public void EngineWhoseHashDoesNotMatchIsNotStarted()
    {
        // The supplied hash differs from the script's digest; if the engine ran anyway, it would
        // create "started" next to itself.
        string launcher = BoundLauncher("touch \"$(dirname \"$0\")/started\"\n", new string('0', 64));
        var result = Run(launcher, "--version", "");
        // A mismatch ends with status 78 and a single adapter-failed line, and the engine never
        // starts.
        Assert.Equal(78, result.status);
        Assert.Equal("AI_TOKEN_CODEX_SHELL_ADAPTER_FAILED\n", result.error);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(launcher), "started")));
    }

    [Fact]
    public void AppServerLinesPassBothWaysThroughTheUserInputBridge()
    {
        string launcher = BoundLauncher("cat\nsleep 1\n"); // the bridge registers while its engine runs
        string home = Path.Combine(Path.GetDirectoryName(launcher), "home");
        string lines = "{\"id\":1,\"method\":\"initialize\",\"params\":{}}\n{\"id\":1,\"result\":{\"userAgent\":\"echo/1\"}}\n{\"id\":2,\"method\":\"thread/start\"}\n";
        var environment = new Dictionary<string, string> { { "CODEX_APP_TOOLS_PIPE_PATH", "tools" }, { "CODEX_HOME", home } };
        // The engine echoes stdin back, so all three lines must come out unchanged in order.
        var result = Run(launcher, "app-server", lines, environment);
        Assert.Equal(lines, result.output);
        Assert.Equal(0, result.status);
        // The bridge saw the initialize reply and began its record (Mono stops it at the access control).
        Assert.True(Directory.Exists(Path.Combine(home, ".ai-token-user-input")));
    }

    private static string Envelope(int parentPid)
    {
        string wake = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // background is false, so the guard should end as soon as its parent ends.
        return "{\"executable\":\"" + Launcher + "\",\"desktopData\":\"\",\"parentPid\":" + parentPid + ",\"background\":false,\"wakeFile\":\"" + wake + "\",\"trayGuid\":\"" + Guid.NewGuid() + "\"}";
    }

    [Fact]
    public void WindowGuardIsReadyAndEndsWithItsParent()
    {
        using (Process parent = Process.Start("sleep", "300"))
        using (Process guard = Start(Launcher, "--ai-token-office-window-guard-v1"))
        {
            // The guard prints the input phase before it reads the envelope line.
            Assert.Equal("{\"phase\":\"input\"}", guard.StandardOutput.ReadLine());
            guard.StandardInput.WriteLine(Envelope(parent.Id));
            guard.StandardInput.Flush();
            Assert.Equal("{\"phase\":\"ready\"}", guard.StandardOutput.ReadLine());
            // While the parent sleeps, the guard must still be running after one second.
            Assert.False(guard.WaitForExit(1000));
            parent.Kill();
            parent.WaitForExit();
            // Once the parent is killed, the 500 ms timer should end the loop and the guard should
            // exit with 0.
            Assert.True(guard.WaitForExit(30000));
            Assert.Equal(0, guard.ExitCode);
        }
    }

    [Fact]
    public void WindowGuardReportsAParentThatDoesNotRun()
    {
        int gone;
        // The id of a process that has already exited is used as the parent.
        using (Process parent = Process.Start("true")) { parent.WaitForExit(); gone = parent.Id; }
        var result = Run(Launcher, "--ai-token-office-window-guard-v1", Envelope(gone) + "\n");
        // A parent lookup failure still prints the input phase first, then the failed phase naming
        // ArgumentException, and exits with status 1.
        Assert.Equal("{\"phase\":\"input\"}\n{\"phase\":\"failed\",\"error\":\"ArgumentException\"}\n", result.output);
        Assert.Equal(1, result.status);
    }
}
