/*
 * Starts a child process inside a job object that kills it when the job handle closes, and relays
 * standard input, output and error between this console and the child. The child is either Windows
 * PowerShell, for the probe argument, or an engine whose path and SHA-256 come from a manifest
 * beside the launcher. Arguments are re-quoted with Quote, and PATH is rewritten by CompatiblePath
 * unless an environment variable opts out. A separate mode runs the Office window host on an STA
 * thread instead. Failures print a marker to stderr and return 78; otherwise the child's exit code
 * is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CodexShellBridge;

internal static class CodexShellLauncher
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateJobObject(IntPtr security, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Limits value, uint length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr handle);

    private const string ProbeArgument = "--ai-token-shell-probe-v1";
    private const string ManifestName = "codex-shell-launcher.engine";

    /// <summary>
    /// The manifest must have exactly three lines: a header, a 64-character hex SHA-256, and an
    /// absolute engine path. Reparse points are rejected, as is an engine path that resolves to the
    /// launcher itself. Any mismatch throws IOException, which Main turns into Fail.
    /// </summary>
    private static string BoundEngine(string launcher)
    {
        string manifest = Path.Combine(Path.GetDirectoryName(launcher), ManifestName);
        if ((File.GetAttributes(manifest) & FileAttributes.ReparsePoint) != 0) throw new IOException();
        string[] lines = File.ReadAllLines(manifest, new UTF8Encoding(false, true));
        if (lines.Length != 3 || lines[0] != "AI_TOKEN_CODEX_ENGINE_V1" || lines[1].Length != 64) throw new IOException();
        string engine = lines[2];
        if (!Path.IsPathRooted(engine) || !File.Exists(engine) || string.Equals(Path.GetFullPath(engine), launcher, StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(engine) & FileAttributes.ReparsePoint) != 0) throw new IOException();
        using (FileStream stream = File.OpenRead(engine))
        using (SHA256 sha = SHA256.Create())
        {
            // The hash is rendered as lowercase hex and compared ordinally, so an uppercase hash
            // in the manifest never matches.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            if (!string.Equals(actual, lines[1], StringComparison.Ordinal)) throw new IOException();
        }
        return engine;
    }

    /// <summary>
    /// Backslashes only need escaping before a quote or the closing quote. For example, C:\dir\
    /// becomes "C:\dir\\", and a\" becomes "a\\\"" (the backslash doubled, plus one to escape the
    /// quote).
    /// </summary>
    internal static string Quote(string value)
    {
        StringBuilder result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (char character in value)
        {
            if (character == '\\') { backslashes++; continue; }
            result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
            result.Append(character);
            backslashes = 0;
        }
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// The shell directory goes first. Empty entries, entries holding pwsh.exe, and repeats of the
    /// shell directory are dropped, while kept entries keep their untrimmed text. Example: with
    /// C:\pw holding pwsh.exe, C:\a; ;"C:\pw" becomes shellDir;C:\a.
    /// </summary>
    private static string CompatiblePath(string original, string shellDirectory)
    {
        List<string> entries = new List<string> { shellDirectory };
        foreach (string item in (original ?? "").Split(';'))
        {
            string trimmed = item.Trim().Trim('"');
            if (trimmed.Length == 0 || File.Exists(Path.Combine(trimmed, "pwsh.exe")) || string.Equals(trimmed, shellDirectory, StringComparison.OrdinalIgnoreCase)) continue;
            entries.Add(item);
        }
        return string.Join(";", entries.ToArray());
    }

    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--ai-token-office-window-guard-v1")
        {
            int guardStatus = 1;
            // Join blocks until the host finishes; guardStatus stays 1 if the thread never assigns
            // it.
            Thread guard = new Thread(delegate() { guardStatus = CodexOfficeWindowHost.Run(); });
            guard.SetApartmentState(ApartmentState.STA);
            guard.Start();
            guard.Join();
            return guardStatus;
        }
        IntPtr job = IntPtr.Zero;
        Process engine = null;
        try
        {
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string shell = Path.Combine(system, "WindowsPowerShell", "v1.0", "powershell.exe");
            if (!File.Exists(shell)) return Fail();
            bool probe = args.Length == 1 && args[0] == ProbeArgument;
            // Outside probe mode, the manifest is resolved relative to this executable's own path.
            string executable = probe ? shell : BoundEngine(Process.GetCurrentProcess().MainModule.FileName);
            if (probe) args = new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", "[Console]::Out.Write('AI_TOKEN_CODEX_SHELL_OK:'+$PSVersionTable.PSVersion.Major)" };
            job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) return Fail();
            Limits limits = new Limits();
            limits.basic.flags = 0x2000 | 0x1000; // kill-on-close, silent breakaway
            // Class 9 is the extended-limit information class whose layout Limits mirrors.
            if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Limits)))) return Fail();
            List<string> engineArgs = new List<string>();
            foreach (string argument in args) engineArgs.Add(Quote(argument));
            ProcessStartInfo psi = new ProcessStartInfo(executable, string.Join(" ", engineArgs.ToArray()));
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardInput = true; psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            // Setting this variable to 1 leaves PATH and SHELL inherited unchanged.
            if (Environment.GetEnvironmentVariable("AI_TOKEN_CODEX_KEEP_NATIVE_SHELL") != "1")
            {
                psi.EnvironmentVariables["PATH"] = CompatiblePath(psi.EnvironmentVariables["PATH"], Path.GetDirectoryName(shell));
                psi.EnvironmentVariables["SHELL"] = shell;
            }
            psi.EnvironmentVariables["CODEX_CLI_PATH"] = executable;
            // Removed so the child does not inherit the launcher's own settings.
            psi.EnvironmentVariables.Remove("AI_TOKEN_CODEX_ENGINE");
            psi.EnvironmentVariables.Remove("AI_TOKEN_CODEX_KEEP_NATIVE_SHELL");
            engine = Process.Start(psi);
            // The child is killed if it cannot be put in the job, because otherwise the job could
            // not end it.
            if (!AssignProcessToJobObject(job, engine.Handle)) { engine.Kill(); engine.WaitForExit(); return Fail(); }
            // The bridge replaces the plain pumps only outside probe mode and when Enabled accepts
            // the arguments.
            CodexUserInputBridge userInput = !probe && CodexUserInputBridge.Enabled(args) ? new CodexUserInputBridge(engine) : null;
            Task standardOutput = userInput != null ? userInput.PumpOutput() : engine.StandardOutput.BaseStream.CopyToAsync(Console.OpenStandardOutput());
            Task standardError = engine.StandardError.BaseStream.CopyToAsync(Console.OpenStandardError());
            if (userInput != null) userInput.PumpInput();
            else Task.Run(async delegate()
            {
                try
                {
                    Stream input = Console.OpenStandardInput();
                    Stream engineInput = engine.StandardInput.BaseStream;
                    byte[] buffer = new byte[16384];
                    for (int n; (n = await input.ReadAsync(buffer, 0, buffer.Length)) > 0; )
                    {
                        await engineInput.WriteAsync(buffer, 0, n);
                        await engineInput.FlushAsync();
                    }
                    engine.StandardInput.Close();
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            });
            engine.WaitForExit();
            int status = engine.ExitCode;
            if (userInput != null) userInput.Dispose();
            // Closing the job kills anything still in it, which also ends the pipes the copy tasks
            // are reading.
            CloseHandle(job); job = IntPtr.Zero;
            // If the output copies do not drain within two seconds, the run counts as failed even
            // though the child exited.
            if (!Task.WaitAll(new Task[] { standardOutput, standardError }, 2000)) return Fail();
            return status;
        }
        catch { return Fail(); }
        finally { if (job != IntPtr.Zero) CloseHandle(job); if (engine != null) engine.Dispose(); }
    }

    /// <summary>
    /// 78 marks a launcher failure, distinct from codes relayed from the child.
    /// </summary>
    private static int Fail() { Console.Error.WriteLine("AI_TOKEN_CODEX_SHELL_ADAPTER_FAILED"); return 78; }

    /// <summary>
    /// The field order and types of these structs must match the native extended-limit layout,
    /// since Marshal.SizeOf supplies the length passed to SetInformationJobObject.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct BasicLimits { public long processTime, jobTime; public uint flags; public UIntPtr min, max; public uint active; public UIntPtr affinity; public uint priority, scheduling; }
    [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong readOperations, writeOperations, otherOperations, readBytes, writeBytes, otherBytes; }
    [StructLayout(LayoutKind.Sequential)] private struct Limits { public BasicLimits basic; public IoCounters io; public UIntPtr processMemory, jobMemory, peakProcess, peakJob; }
}
