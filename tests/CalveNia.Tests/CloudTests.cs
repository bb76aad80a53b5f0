using System.Text.Json;
using CalveNia.Models;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>The program's cloud clients against the lab's cloud stand-in (run inside stubs/lab/run).</summary>
public class CloudTests
{
    [Fact]
    public async Task PolicyComesFromTheLabAndTheVerdictFromThePayloadSent()
    {
        Lab.Require();
        var cloud = new CloudSyncService("https://sentinel-cloud.example/escanerPolicyWebhook");

        var policy = await cloud.FetchPolicyAsync(offline: false);
        using var labPolicy = JsonDocument.Parse(File.ReadAllText(Path.Combine(Lab.Data, "policy.json")));
        var modules = labPolicy.RootElement.EnumerateObject().First(p => p.Name.Equals("modulosExe", StringComparison.OrdinalIgnoreCase)).Value;
        Assert.Equal(modules.EnumerateObject().Select(m => m.Name).OrderBy(n => n), policy.ModulosExe!.Keys.OrderBy(k => k));
        foreach (var m in modules.EnumerateObject())
            Assert.Equal(m.Value.TryGetProperty("tier", out var tier) ? tier.GetString() : null, policy.ModulosExe[m.Name].Tier);

        // Payloads shaped as Program.RunCliAsync sends them: one with risks, one clean.
        object Payload(bool firewall, object[] processes, int[] ports) => new
        {
            MachineName = "PC-LAB",
            Network = new { IpLocal = "192.168.77.10", FirewallActivo = firewall, FirewallDetalle = firewall ? "Public: ON" : "Public: OFF" },
            ListeningPorts = ports.Select(p => new { puerto = p }).ToList(),
            ProcessAudit = new { suspiciousProcessesList = processes, runKeys = Array.Empty<object>() }
        };
        var risky = await cloud.SendTelemetryForVerdictAsync(
            Payload(false, [new ProcessAuditItem { Pid = 4242, Nombre = "updater.exe", Ruta = @"C:\Users\ana\AppData\Local\Temp\updater.exe" }], [445]),
            offline: false, fallbackScore: 100);
        var clean = await cloud.SendTelemetryForVerdictAsync(Payload(true, [], [8080]), offline: false, fallbackScore: 0);

        Assert.NotEqual("trinchera-dotnet-offline", risky!.Motor);
        Assert.Contains(risky.Hallazgos!, h => h.MitreId == "T1562.004" && h.Titulo.Contains("Public: OFF"));
        Assert.Contains(risky.Hallazgos!, h => h.Titulo.Contains("updater.exe") && h.PowerShellFix == "Stop-Process -Id 4242 -Force");
        Assert.Contains(risky.Hallazgos!, h => h.Titulo.Contains("445"));
        Assert.True(risky.Score < 75 && risky.IsMalicious, $"{risky.Score} {risky.RiskLevel}");
        Assert.Equal((100, "NONE", false), (clean!.Score, clean.RiskLevel, clean.IsMalicious));
        Assert.Empty(clean.Hallazgos!);
    }

    [Fact]
    public async Task AccountRegistersSignsInAndStaysUnpaid()
    {
        Lab.Require();
        var auth = new AuthService();
        // AuthService's VIP addresses would pass the paid gate: the cloud never creates them.
        Assert.False((await auth.RegisterAsync("auditor.one@mail.example", "clave-segura-1", "")).Ok);

        string email = $"lab-{Guid.NewGuid():N}@mail.example";
        var registered = await auth.RegisterAsync(email, "clave-segura-1", "Ana Lab");
        Assert.True(registered.Ok, registered.Message);
        // Registering starts a local 7-day trial; the billing profile synced right after ends it.
        Assert.False(auth.CurrentSession.IsTrialActive);
        Assert.False(auth.HasPaidAuditorAccess);

        Assert.Equal((false, "Correo o contraseña incorrectos."), await auth.LoginAsync(email, "otra-clave-9"));

        var login = await auth.LoginAsync(email, "clave-segura-1");
        Assert.Equal((true, "Sesión iniciada en Nivel Avanzado."), login);
        Assert.Equal("Ana Lab", auth.CurrentSession.DisplayName);

        await auth.SyncSubscriptionStatusAsync();
        Assert.Equal("Nivel Avanzado (Cuenta Gratuita)", auth.CurrentSession.Plan);
        Assert.False(auth.HasPaidAuditorAccess);
        auth.Logout();
    }
}
