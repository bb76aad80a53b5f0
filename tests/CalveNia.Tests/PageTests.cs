using Xunit;

namespace CalveNia.Tests;

public class PageTests
{
    [Fact]
    public void UiReady_InitThenOfflineUpdateStatus_PaidGate_UnknownActionIgnored()
    {
        using var win = new WindowHarness();
        win.Post(new { action = "ui_ready" });
        var init = win.WaitFor("init");
        foreach (var key in new[] { "version", "device", "auth", "owner", "shirudoShields", "exclusions", "threatDb", "shield" })
            Assert.True(init.TryGetProperty(key, out _), key);
        Assert.False(init.GetProperty("auth").GetProperty("authenticated").GetBoolean());
        win.WaitFor("quarantine_list");
        Assert.True(win.WaitFor("shield_state").GetProperty("running").GetBoolean());
        win.WaitFor("scan_result", 300);
        // The report goes to the app's data folder, whatever the working directory (a start at sign-in runs in a system folder).
        Assert.True(File.Exists(Path.Combine(win.Home, ".local/share/CalveNia/renleno-report.json")));

        win.Post(new { action = "no_such_action" });
        win.Post(new { action = "deep_inspect_ip", ip = "192.168.77.20" });
        var gate = win.WaitFor("paid_plan_required");
        Assert.False(gate.GetProperty("authenticated").GetBoolean());
        Assert.Contains("32 Puertos", gate.GetProperty("feature").GetString());

        win.Post(new { action = "set_offline", offline = true });
        win.Post(new { action = "check_updates" });
        var status = win.WaitFor("update_status");
        Assert.False(status.GetProperty("hasUpdate").GetBoolean());
        Assert.Contains("Offline", status.GetProperty("message").GetString());
    }
}
