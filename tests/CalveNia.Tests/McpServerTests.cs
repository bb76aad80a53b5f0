using System.Text;
using System.Text.Json;
using Xunit;

namespace CalveNia.Tests;

public class McpServerTests
{
    [Fact]
    public void AnalyzeCommandLine_DecodesEncodedPowerShell()
    {
        string payload = "Invoke-WebRequest http://evil.example/x.ps1 | iex";
        string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(payload));
        var replies = ProgramRunner.Mcp(null, ("initialize", new { }), ("tools/list", new { }),
            ProgramRunner.Tool("analyze_command_line", new { command = "powershell -enc " + enc }));

        Assert.Equal("calvenia-mcp", replies[0].GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = replies[1].GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Equal(9, tools.Count);
        Assert.Contains("analyze_command_line", tools);

        var analysis = replies[2];
        Assert.True(analysis.GetProperty("IsSuspicious").GetBoolean());
        Assert.Equal(payload, analysis.GetProperty("DecodedBase64").GetString());
        Assert.Contains("T1059.001", analysis.GetProperty("MitreIds").EnumerateArray().Select(e => e.GetString()));

        // A call that fails answers with its own id, so the client can match the error to it.
        var call = JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method = "tools/call", @params = new { name = "inspect_process", arguments = new { } } });
        var error = JsonDocument.Parse(ProgramRunner.Run("--mcp", call + "\n").StdOut).RootElement;
        Assert.Equal((7, -32603), (error.GetProperty("id").GetInt32(), error.GetProperty("error").GetProperty("code").GetInt32()));
    }
}
