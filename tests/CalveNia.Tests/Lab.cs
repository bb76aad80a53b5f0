using System.Diagnostics;

namespace CalveNia.Tests;

/// <summary>The lab's folders (stubs/lab/run exports them). Tests that reach the network or processes call Require first.</summary>
internal static class Lab
{
    public static string Dir => Var("CALVENIA_LAB_DIR");
    public static string Data => Var("CALVENIA_LAB_DATA");
    public static string Log => Var("CALVENIA_LAB_LOG");
    public static string Home => Environment.GetEnvironmentVariable("HOME")!;
    public static string Repo => Var("CALVENIA_REPO");

    public static void Require() => Var("CALVENIA_LAB_DATA");

    /// <summary>A new scratch folder under the temporary folder.</summary>
    public static string NewDir() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvenia-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;

    /// <summary>Runs a command and returns its standard output.</summary>
    public static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    private static string Var(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } v
            ? v
            : throw new InvalidOperationException("Esta prueba solo corre dentro del laboratorio: stubs/lab/run ...");
}
