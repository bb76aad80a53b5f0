using System.Text;
using System.Text.Json;
using Xunit;

namespace CalveNia.Tests;

public class McpServerTests
{
    private static List<JsonElement> Call(params string[] requests)
    {
        var (code, stdout, stderr) = ProgramRunner.Run("--mcp", string.Join("\n", requests) + "\n");
        Assert.True(code == 0, stderr);
        return stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToList();
    }

    [Fact]
    public void AnalyzeCommandLine_DecodesEncodedPowerShell()
    {
        string payload = "Invoke-WebRequest http://evil.example/x.ps1 | iex";
        string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(payload));
        var replies = Call(
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            """{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"analyze_command_line","arguments":{"command":"powershell -enc """ + enc + "\"}}}");

        Assert.Equal("calvenia-mcp", replies[0].GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = replies[1].GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Equal(9, tools.Count);
        Assert.Contains("analyze_command_line", tools);

        string text = replies[2].GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;
        var analysis = JsonDocument.Parse(text).RootElement;
        Assert.True(analysis.GetProperty("IsSuspicious").GetBoolean());
        Assert.Equal(payload, analysis.GetProperty("DecodedBase64").GetString());
        Assert.Contains("T1059.001", analysis.GetProperty("MitreIds").EnumerateArray().Select(e => e.GetString()));
    }
}
