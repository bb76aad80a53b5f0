using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace CalveNia.Tests;

/// <summary>Starts the built CalveNia.exe the way the README does (under Mono here).</summary>
internal static class ProgramRunner
{
    public static string ExePath => typeof(MainForm).Assembly.Location;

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

    /// <summary>One --mcp session, a request a line; each answer's result, or the JSON its first text (tool result or resource) holds.</summary>
    public static List<JsonElement> Mcp(string? workDir, params (string Method, object Params)[] calls)
    {
        var lines = calls.Select((c, i) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id = i + 1, method = c.Method, @params = c.Params }));
        var (code, stdout, stderr) = Run("--mcp", string.Join("\n", lines) + "\n", workDir);
        Assert.True(code == 0, stderr);
        return stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l =>
        {
            var result = JsonDocument.Parse(l).RootElement.GetProperty("result");
            var text = result.TryGetProperty("contents", out var c) ? c[0] : result.TryGetProperty("content", out c) ? c[0] : default;
            return text.ValueKind == JsonValueKind.Undefined ? result.Clone() : JsonDocument.Parse(text.GetProperty("text").GetString()!).RootElement.Clone();
        }).ToList();
    }

    public static (string, object) Tool(string name, object arguments) => ("tools/call", new { name, arguments });
    public static (string, object) Resource(string uri) => ("resources/read", new { uri = "renleno://" + uri });
}
