using System.Diagnostics;
using System.Text.Json;
using CalveNia.Models;
using CalveNia.Services;
using Microsoft.Win32;
using Xunit;

namespace CalveNia.Tests;

/// <summary>Issue 11, CLI part (in the lab): --cli online, --remediate for each action, the window's remediate_finding, MCP.</summary>
public class JobsCliTests
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string NewDir() =>
        Directory.CreateDirectory(Path.Combine(Lab.Home, "jobs-cli-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;

    private static Process Sleeper() => Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false })!;

    /// <summary>--remediate on a plan written as RemediationService.ExecuteWithUacAsync writes it; the result file it leaves.</summary>
    private static (int Code, RemediationResult Result) Remediate(RemediationPlan plan)
    {
        string dir = NewDir(), planPath = Path.Combine(dir, "remediate-plan.json");
        plan.ResultPath = Path.Combine(dir, "remediate-result.json");
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
        var (code, _, stderr) = ProgramRunner.Run($"--remediate \"{planPath}\"");
        Assert.True(File.Exists(plan.ResultPath), stderr);
        return (code, JsonSerializer.Deserialize<RemediationResult>(File.ReadAllText(plan.ResultPath))!);
    }

    [Fact]
    public void Remediate_RemovePersistence_DeletesRunValueWithBackup_QuarantinesFile_KillsProcess()
    {
        Lab.Require();
        string dir = NewDir(), exe = Path.Combine(dir, "evilupd.exe"), name = "JobsCli" + Path.GetFileName(dir);
        File.WriteAllText(exe, "MZ actualizador falso");
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, $"\"{exe}\" --silent");
        using var proc = Sleeper();

        var (code, r) = Remediate(new RemediationPlan
        {
            Action = "remove_persistence", RegistryHive = "HKCU", RegistryKeyPath = RunKey, RegistryValueName = name,
            FilePath = exe, ProcessId = proc.Id, Motivo = "jobs-cli " + name
        });

        Assert.Equal(0, code);
        Assert.True(r.Ok, r.Message);
        Assert.Equal(3, r.Steps.Count);
        Assert.True(proc.WaitForExit(5000));
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.Null(k!.GetValue(name));
        Assert.False(File.Exists(exe));
        Assert.Contains(QuarantineService.ListEntries(), e => e.RutaOriginal == exe && e.Motivo == "jobs-cli " + name);
        string backups = Path.Combine(Lab.Home, ".local", "share", "CalveNia", "Quarantine", "reg-backups.json");
        var backup = JsonDocument.Parse(File.ReadAllText(backups)).RootElement.EnumerateArray().Single(b => b.GetProperty("Name").GetString() == name);
        Assert.Equal($"\"{exe}\" --silent", backup.GetProperty("Value").GetString());
        Assert.Equal("HKCU", backup.GetProperty("Hive").GetString());
    }

    [Fact]
    public void Remediate_QuarantineFileAndKillProcess()
    {
        Lab.Require();
        string file = Path.Combine(NewDir(), "dropper.js");
        File.WriteAllText(file, "new ActiveXObject('WScript.Shell').Run('calc');");
        using var owner = Sleeper();
        var (code, r) = Remediate(new RemediationPlan { Action = "quarantine_file", FilePath = file, ProcessId = owner.Id });
        Assert.Equal(0, code);
        Assert.True(r.Ok, r.Message);
        Assert.False(File.Exists(file));
        Assert.True(owner.WaitForExit(5000));
        Assert.Contains(QuarantineService.ListEntries(), e => e.RutaOriginal == file);

        using var target = Sleeper();
        (code, r) = Remediate(new RemediationPlan { Action = "kill_process", ProcessId = target.Id });
        Assert.Equal(0, code);
        Assert.Equal($"Proceso PID {target.Id} terminado con privilegios de Administrador.", r.Message);
        Assert.True(target.WaitForExit(5000));
    }

    [Fact]
    public void Remediate_BlockIpAndDisconnectWifi_ThroughTheCli()
    {
        Lab.Require();
        const string ip = "192.168.77.21";
        string radioPath = Path.Combine(Lab.Data, "radio.json"), radio = File.ReadAllText(radioPath);
        try
        {
            var (code, r) = Remediate(new RemediationPlan { Action = "block_ip_firewall", TargetIp = " " + ip + " " });
            Assert.Equal(0, code);
            Assert.True(r.Ok, r.Message);
            string rules = File.ReadAllText(Path.Combine(Lab.Log, "netsh-rules.log"));
            Assert.Contains($"\"name\": \"CalveNia_Block_{ip}_IN\", \"dir\": \"in\", \"action\": \"block\", \"remoteip\": \"{ip}\"", rules);

            Assert.Contains("\"connected\"", radio);
            (code, r) = Remediate(new RemediationPlan { Action = "disconnect_wifi" });
            Assert.Equal(0, code);
            Assert.True(r.Ok, r.Message);
            var iface = JsonDocument.Parse(File.ReadAllText(radioPath)).RootElement.GetProperty("interface");
            Assert.Equal("disconnected", iface.GetProperty("state").GetString());
        }
        finally
        {
            File.WriteAllText(radioPath, radio);
            foreach (var dir in new[] { "IN", "OUT" })
                Process.Start(new ProcessStartInfo("netsh", $"advfirewall firewall delete rule name=CalveNia_Block_{ip}_{dir}")
                    { UseShellExecute = false, RedirectStandardOutput = true })!.WaitForExit();
        }
    }

    [Fact]
    public void Remediate_RefusesUnknownActionBadAddressAndVanishedProcess_WithExitOne()
    {
        Lab.Require();
        var (code, r) = Remediate(new RemediationPlan { Action = "format_disk" });
        Assert.Equal((1, "Acción no reconocida: format_disk"), (code, r.Message));
        (code, r) = Remediate(new RemediationPlan { Action = "block_ip_firewall", TargetIp = "192.168.77" + ".x" });
        Assert.Equal((1, "Dirección IP inválida para bloqueo de Firewall."), (code, r.Message));
        using var gone = Sleeper();
        gone.Kill();
        gone.WaitForExit();
        (code, r) = Remediate(new RemediationPlan { Action = "kill_process", ProcessId = gone.Id });
        Assert.Equal(1, code);
        Assert.StartsWith("Error ejecutando remediación:", r.Message);
        (code, r) = Remediate(new RemediationPlan { Action = "remove_persistence", FilePath = "/no/existe.exe" });
        Assert.Equal((1, "No se encontraron elementos activos para eliminar."), (code, r.Message));
        Assert.Equal(1, ProgramRunner.Run("--remediate /no/existe/plan.json").ExitCode);
    }

    [Fact]
    public void Window_RemediateFinding_RelaunchesWithRemediateAndReadsItsResult()
    {
        using var win = new WindowHarness();
        win.Post(new { action = "auth_register", email = $"jobs-cli-{Guid.NewGuid():N}@mail.example", password = "Lab-remedia-1", displayName = "Jobs CLI" });
        Assert.True(win.WaitFor("auth_result").GetProperty("ok").GetBoolean());

        string exe = Path.Combine(win.Home, "AppData-upd.exe");
        File.WriteAllText(exe, "MZ persistencia de prueba");
        using var proc = Sleeper();
        win.Post(new { action = "remediate_finding", filePath = exe, pid = proc.Id, motivo = "jobs-cli ventana" });
        WindowHarness.Answer("Autorización de Remediación");

        var result = win.WaitFor("remediation_result");
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        Assert.Equal(2, result.GetProperty("steps").GetArrayLength());
        Assert.True(proc.WaitForExit(5000));
        Assert.False(File.Exists(exe));
        var items = win.WaitFor("quarantine_list").GetProperty("items").EnumerateArray();
        Assert.Contains(items, i => i.GetProperty("rutaOriginal").GetString() == exe && i.GetProperty("motivo").GetString() == "jobs-cli ventana");
        // The window deletes the plan and the result file once it has read them.
        Assert.Empty(Directory.GetFiles(Path.Combine(win.Home, ".local", "share", "CalveNia"), "remediate-*"));
    }
}
