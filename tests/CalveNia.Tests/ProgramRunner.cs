using System.Diagnostics;

namespace CalveNia.Tests;

/// <summary>Starts the built CalveNia.exe the way the README does (under Mono here).</summary>
internal static class ProgramRunner
{
    public static string ExePath => typeof(CalveNia.MainForm).Assembly.Location;

    public static (int ExitCode, string StdOut, string StdErr) Run(string args, string? stdin = null, string? workDir = null, int timeoutMs = 120_000)
    {
        bool mono = Type.GetType("Mono.Runtime") != null;
        var psi = new ProcessStartInfo
        {
            FileName = mono ? "mono" : ExePath,
            Arguments = mono ? $"\"{ExePath}\" {args}" : args,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = workDir ?? Path.GetDirectoryName(ExePath)!
        };
        using var proc = Process.Start(psi)!;
        var outTask = proc.StandardOutput.ReadToEndAsync();
        var errTask = proc.StandardError.ReadToEndAsync();
        try
        {
            if (stdin != null) proc.StandardInput.Write(stdin);
            proc.StandardInput.Close();
        }
        catch (IOException) { /* the program stopped reading; its exit code tells why */ }
        if (!proc.WaitForExit(timeoutMs))
        {
            proc.Kill();
            throw new TimeoutException("CalveNia " + args + " did not exit");
        }
        return (proc.ExitCode, outTask.Result, errTask.Result);
    }
}
