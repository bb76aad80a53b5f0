using System.Collections.Concurrent;
using System.Diagnostics;
using CalveNia.Models;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>The guards MainForm starts at ui_ready, on input made in the lab's home (under Xvfb for the clipboard).</summary>
public class GuardsTests
{
    private static bool WaitFor(Func<bool> done, int ms = 10_000)
    {
        var sw = Stopwatch.StartNew();
        while (!done() && sw.ElapsedMilliseconds < ms) Thread.Sleep(100);
        return done();
    }

    [Fact]
    public void RealTimeShield_FlagsWebShellDroppedInDownloads()
    {
        Lab.Require();
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        string shell = Path.Combine(downloads, "cupon-" + Guid.NewGuid().ToString("N") + ".php");
        var events = new ConcurrentQueue<RealTimeEvent>();
        using var shield = new RealTimeShieldService(new CloudPolicy());
        shield.OnEvent += events.Enqueue;
        shield.Start();
        try
        {
            File.WriteAllText(shell, "<?php if(isset($_POST['k'])) eval(base64_decode($_POST['k'])); ?>");

            Assert.True(WaitFor(() => events.Any(e => e.Ruta == shell)), "no event for the dropped script");
            var ev = events.First(e => e.Ruta == shell);
            Assert.Equal("CRITICAL", ev.Nivel);
            Assert.Contains("WebShell", ev.Detalle);
        }
        finally { File.Delete(shell); }
    }

    [Fact]
    public void Canary_OverwrittenDecoyRaisesAlertWithItsPath()
    {
        Lab.Require();
        var alerts = new ConcurrentQueue<CanaryAlert>();
        using var canaries = new CanaryDefenseService();
        canaries.OnCanaryTriggered += alerts.Enqueue;
        canaries.Start();
        Assert.NotEmpty(canaries.DeployedCanaries);

        string decoy = canaries.DeployedCanaries[0];
        Assert.StartsWith("!", Path.GetFileName(decoy));
        File.WriteAllBytes(decoy, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF }); // as ransomware rewrites it

        Assert.True(WaitFor(() => !alerts.IsEmpty), "no canary alert");
        Assert.Equal(decoy, alerts.First().CanaryPath);
        Assert.Contains("ransomware", alerts.First().Message);
    }

    [Fact]
    public async Task AuditBrowsers_RatesSideloadedAllSitesNativeMessagingHigh_AndHarmlessStoreExtensionLow()
    {
        Lab.Require();
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Google", "Chrome", "User Data", "Profile " + Guid.NewGuid().ToString("N"));
        string Extension(string id, string manifest)
        {
            var dir = Directory.CreateDirectory(Path.Combine(profile, "Extensions", id, "1.0_0")).FullName;
            File.WriteAllText(Path.Combine(dir, "manifest.json"), manifest);
            return dir;
        }
        Extension("badbadbadbadbadbadbadbadbadbadba", """{"name":"PDF Rápido","version":"1.0","permissions":["<all_urls>","nativeMessaging","storage"]}""");
        var locale = Directory.CreateDirectory(Path.Combine(Extension("goodgoodgoodgoodgoodgoodgoodgood",
            """{"name":"__MSG_nombre__","default_locale":"es","version":"1.0","permissions":["storage","alarms"]}"""), "_locales", "es"));
        File.WriteAllText(Path.Combine(locale.FullName, "messages.json"), """{"nombre":{"message":"Notas Adhesivas"}}""");
        File.WriteAllText(Path.Combine(profile, "Preferences"),
            """{"extensions":{"settings":{"goodgoodgoodgoodgoodgoodgoodgood":{"from_webstore":true}}}}""");
        try
        {
            var report = await new BrowserAndClipboardShieldService().AuditBrowsersAsync();

            var bad = report.Extensions.Single(e => e.ExtensionId == "badbadbadbadbadbadbadbadbadbadba");
            Assert.Equal("HIGH", bad.RiskLevel);
            Assert.False(bad.FromOfficialStore);
            Assert.Equal(new[] { "<all_urls>", "nativeMessaging" }, bad.RiskyPermissions);
            Assert.Contains(report.Alerts, a => a.Severity == "HIGH" && a.Title.Contains("PDF Rápido"));

            var good = report.Extensions.Single(e => e.ExtensionId == "goodgoodgoodgoodgoodgoodgoodgood");
            Assert.Equal(("LOW", true, "Notas Adhesivas"), (good.RiskLevel, good.FromOfficialStore, good.Name));
            Assert.True(report.Score < 100);
        }
        finally { Directory.Delete(profile, true); }
    }

    private static string Xclip(string args, string? input = null)
    {
        var psi = new ProcessStartInfo("xclip", "-selection clipboard " + args)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = input == null };
        using var p = Process.Start(psi)!;
        if (input != null) p.StandardInput.Write(input);
        p.StandardInput.Close();
        string output = input == null ? p.StandardOutput.ReadToEnd() : "";
        p.WaitForExit(5000); // when setting, xclip forks a child that serves the selection until another program takes it
        return output;
    }

    [Fact]
    public void ClipboardGuard_RestoresAClabeSwappedByAnotherProgram_AndReportsItOnce()
    {
        Lab.Require();
        var hijacks = new ConcurrentQueue<(string Kind, string Masked, string Attacker)>();
        using var guard = new BrowserAndClipboardShieldService();
        guard.OnClipboardHijackDetected += (k, m, a) => hijacks.Enqueue((k, m, a));
        guard.Start();
        Thread.Sleep(800);

        Xclip("", "012180001234567891"); // the user copies their CLABE
        Thread.Sleep(700);
        Xclip("", "646180157000000004"); // a ClipBanker swaps it

        Assert.True(WaitFor(() => !hijacks.IsEmpty), "swap not detected");
        Thread.Sleep(1500);
        Assert.Equal(new[] { ("CLABE interbancaria", "0121**********7891", "646180157000000004") }, hijacks);
        Assert.Equal(1, guard.InterceptionsCount);
        Assert.Equal("012180001234567891", Xclip("-o"));
    }
}
