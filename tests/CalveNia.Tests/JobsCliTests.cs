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

    /// <summary>One --mcp session: each request a line, each answer's text parsed (tool results and resources alike).</summary>
    private static List<JsonElement> Mcp(string? workDir, params (string Method, object Params)[] calls)
    {
        var lines = calls.Select((c, i) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id = i + 1, method = c.Method, @params = c.Params }));
        var (code, stdout, stderr) = ProgramRunner.Run("--mcp", string.Join("\n", lines) + "\n", workDir);
        Assert.True(code == 0, stderr);
        return stdout.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l =>
        {
            var result = JsonDocument.Parse(l).RootElement.GetProperty("result");
            var text = result.TryGetProperty("contents", out var c) ? c[0] : result.GetProperty("content")[0];
            return JsonDocument.Parse(text.GetProperty("text").GetString()!).RootElement.Clone();
        }).ToList();
    }

    private static (string, object) Tool(string name, object arguments) => ("tools/call", new { name, arguments });
    private static (string, object) Resource(string uri) => ("resources/read", new { uri });
    private static char ProcState(int pid) => File.ReadAllText($"/proc/{pid}/stat").Split(')')[1][1];

    [Fact]
    public void Mcp_QuarantineKillSuspendAndDeployShield_ShowInTheirResources()
    {
        Lab.Require();
        string file = Path.Combine(NewDir(), "payload.vbs");
        File.WriteAllText(file, "CreateObject(\"WScript.Shell\").Run \"calc\"");
        using var toSuspend = Sleeper();
        using var toKill = Sleeper();
        try
        {
            var r = Mcp(null,
                Tool("quarantine_or_kill", new { action = "quarantine", target = file, userConfirmed = true }),
                Resource("renleno://quarantine/list"),
                Tool("quarantine_or_kill", new { action = "suspend", target = toSuspend.Id.ToString(), userConfirmed = true }),
                Tool("quarantine_or_kill", new { action = "kill", target = toKill.Id.ToString(), userConfirmed = true }),
                Tool("deploy_shirudo_shield", new { name = "Word sin consola", parentProcesses = new[] { "WINWORD.EXE" }, blockedChildren = new[] { "powershell.exe" }, ownerVerified = true }),
                Resource("renleno://shirudo/shields"));

            string qid = r[0].GetProperty("entry").GetProperty("Id").GetString()!;
            Assert.False(File.Exists(file));
            Assert.Contains(r[1].EnumerateArray(), e => e.GetProperty("Id").GetString() == qid && e.GetProperty("RutaOriginal").GetString() == file);
            Assert.True(r[2].GetProperty("success").GetBoolean());
            Assert.Equal('T', ProcState(toSuspend.Id));
            Assert.True(r[3].GetProperty("success").GetBoolean());
            Assert.True(toKill.WaitForExit(5000));
            var shield = r[4].GetProperty("shield");
            Assert.Equal("winword.exe", shield.GetProperty("ProtectedParents")[0].GetString());
            Assert.Contains(r[5].EnumerateArray(), s => s.GetProperty("Id").GetString() == shield.GetProperty("Id").GetString()
                && s.GetProperty("SignatureHmac").GetString() == shield.GetProperty("SignatureHmac").GetString());
        }
        finally { toSuspend.Kill(); }
    }

    [Fact]
    public void Mcp_DocumentAndFolderScans_FindTheScriptPdfAndTheWebShell()
    {
        Lab.Require();
        string dir = NewDir(), site = Directory.CreateDirectory(Path.Combine(dir, "www")).FullName, pdf = Path.Combine(dir, "factura.pdf");
        File.WriteAllText(Path.Combine(site, "index.html"), "<html><body>Inicio</body></html>");
        File.WriteAllText(Path.Combine(site, "up.php"), "<?php eval(base64_decode($_POST['x'])); ?>");
        File.WriteAllText(pdf, "%PDF-1.4\n1 0 obj << /Type /Catalog /OpenAction 2 0 R >> endobj\n2 0 obj << /S /JavaScript /JS (app.alert(1)) >> endobj\n%%EOF");

        var r = Mcp(null, Tool("inspect_document_security", new { path = pdf }), Tool("scan_target_path", new { path = site }));

        Assert.True(r[0].GetProperty("HasMacrosOrScripts").GetBoolean());
        Assert.NotEqual("NONE", r[0].GetProperty("RiskLevel").GetString());
        Assert.Equal("directory", r[1].GetProperty("mode").GetString());
        var finding = Assert.Single(r[1].GetProperty("findings").EnumerateArray());
        Assert.Equal(("up.php", "CRITICAL"), (finding.GetProperty("Archivo").GetString(), finding.GetProperty("Severidad").GetString()));
        Assert.Equal(1, r[1].GetProperty("suspiciousCount").GetInt32());
    }

    [Fact]
    public void Mcp_Guards_RefuseWithoutOwnerVerifiedOrUserConfirmed()
    {
        Lab.Require();
        string dir = NewDir(), file = Path.Combine(dir, "keep.txt"), marker = Path.Combine(dir, "ps-ran.txt");
        File.WriteAllText(file, "sigue aquí");
        using var proc = Sleeper();
        try
        {
            var r = Mcp(null,
                Tool("deploy_shirudo_shield", new { name = "Sin owner", parentProcesses = new[] { "a.exe" }, blockedChildren = new[] { "b.exe" }, ownerVerified = false }),
                Tool("run_owner_powershell", new { command = $"Set-Content -Path '{marker}' -Value x", ownerVerified = false }),
                Tool("run_owner_powershell", new { command = $"Set-Content -Path '{marker}' -Value x" }),
                Tool("quarantine_or_kill", new { action = "quarantine", target = file, userConfirmed = false }),
                Tool("quarantine_or_kill", new { action = "kill", target = proc.Id.ToString() }),
                Resource("renleno://shirudo/shields"));

            Assert.All(r.Take(5), e => Assert.True(e.GetProperty("error").GetBoolean()));
            Assert.All(r.Take(3), e => Assert.StartsWith("Salvaguarda Owner:", e.GetProperty("message").GetString()));
            Assert.DoesNotContain(r[5].EnumerateArray(), s => s.GetProperty("Name").GetString() == "Sin owner");
            Assert.False(File.Exists(marker));
            Assert.True(File.Exists(file));
            Assert.False(proc.HasExited);
        }
        finally { proc.Kill(); }
    }
}
