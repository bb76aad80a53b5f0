using System.Diagnostics;
using System.Text.Json;
using CalveNia.Models;
using CalveNia.Services;
using Microsoft.Win32;
using Xunit;
using static CalveNia.Tests.ProgramRunner;

namespace CalveNia.Tests;

/// <summary>In the lab: --cli online, --remediate for each action, the window's remediate_finding, MCP.</summary>
public class CliAndRemediationTests
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static Process Sleeper() => Process.Start(new ProcessStartInfo("sleep", "600") { UseShellExecute = false })!;

    private static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();
    private static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    /// <summary>--remediate on a plan written as RemediationService.ExecuteWithUacAsync writes it; the result file it leaves.</summary>
    private static (int Code, RemediationResult Result) Remediate(RemediationPlan plan)
    {
        string dir = Lab.NewDir(), planPath = Path.Combine(dir, "remediate-plan.json");
        plan.ResultPath = Path.Combine(dir, "remediate-result.json");
        File.WriteAllText(planPath, JsonSerializer.Serialize(plan, new JsonSerializerOptions { WriteIndented = true }));
        var (code, _, stderr) = ProgramRunner.Run($"--remediate \"{planPath}\"");
        Assert.True(File.Exists(plan.ResultPath), stderr);
        return (code, JsonSerializer.Deserialize<RemediationResult>(File.ReadAllText(plan.ResultPath))!);
    }

    [Fact]
    public void CliOnline_FetchesThePolicy_VerdictFromTheCloudOnItsPayload_ThenMcpServesIt()
    {
        Lab.Require();
        string work = Lab.NewDir(), name = "CliVbs" + Path.GetFileName(work);
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, @"wscript.exe C:\Users\Public\upd.vbs");
        using var proc = Sleeper();
        try
        {
            var (code, _, stderr) = ProgramRunner.Run("--cli --accept-privacy", workDir: work);
            Assert.True(code == 0, stderr);
            // Consent is kept in the app's data folder, not in the working directory (which may not be writable).
            Assert.True(File.Exists(Path.Combine(Lab.Home, ".local/share/CalveNia/renleno-consent.json")));
            Assert.Equal(Str(Json(Path.Combine(Lab.Data, "policy.json")), "fuente"), Str(Json(Path.Combine(work, "rules-cache-dotnet.json")), "Fuente"));
            var report = Json(Path.Combine(work, "renleno-report.json"));
            Assert.False(report.GetProperty("telemetryPayload").GetProperty("OfflineMode").GetBoolean());
            var verdict = report.GetProperty("verdict");
            Assert.Equal("nube-laboratorio-heuristico", Str(verdict, "Motor"));
            // The Run value sent in the payload comes back as a finding.
            Assert.Single(verdict.GetProperty("Hallazgos").EnumerateArray(), h => Str(h, "Id") == "CLOUD-RUN-" + name);

            var r = ProgramRunner.Mcp(work, Resource("telemetry/latest"), Resource("network/connections"), Tool("inspect_process", new { pid = proc.Id }));
            Assert.Equal(report.ToString(), r[0].ToString());
            Assert.Equal(("192.168.77.10", "192.168.77.1"), (Str(r[1], "IpLocal"), Str(r[1], "Gateway")));
            Assert.Equal(Process.GetCurrentProcess().Id, r[2].GetProperty("parentPid").GetInt32());
            Assert.EndsWith("sleep 600", Str(r[2], "commandLine"));
            Assert.Equal(Str(r[2], "path"), Str(r[2].GetProperty("audit"), "Ruta"));
        }
        finally
        {
            proc.Kill();
            using var k = Registry.CurrentUser.CreateSubKey(RunKey);
            k.DeleteValue(name, false);
        }
    }

    [Fact]
    public void Remediate_RemovePersistence_DeletesRunValueWithBackup_QuarantinesFile_KillsProcess()
    {
        Lab.Require();
        string dir = Lab.NewDir(), exe = Path.Combine(dir, "evilupd.exe"), name = "Cli" + Path.GetFileName(dir);
        File.WriteAllText(exe, "MZ actualizador falso");
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.SetValue(name, $"\"{exe}\" --silent");
        using var proc = Sleeper();

        var (code, r) = Remediate(new RemediationPlan
        {
            Action = "remove_persistence", RegistryHive = "HKCU", RegistryKeyPath = RunKey, RegistryValueName = name,
            FilePath = exe, ProcessId = proc.Id, Motivo = "cli " + name
        });

        Assert.Equal((0, 3), (code, r.Steps.Count));
        Assert.True(r.Ok, r.Message);
        Assert.True(proc.WaitForExit(5000));
        using (var k = Registry.CurrentUser.OpenSubKey(RunKey)) Assert.True(k!.GetValue(name) == null && !File.Exists(exe));
        Assert.Contains(QuarantineService.ListEntries(), e => e.RutaOriginal == exe && e.Motivo == "cli " + name);
        string backups = Path.Combine(Lab.Home, ".local", "share", "CalveNia", "Quarantine", "reg-backups.json");
        var backup = Json(backups).EnumerateArray().Single(b => Str(b, "Name") == name);
        Assert.Equal(("HKCU", $"\"{exe}\" --silent"), (Str(backup, "Hive"), Str(backup, "Value")));
    }

    [Fact]
    public void Remediate_QuarantineFileAndKillProcess()
    {
        Lab.Require();
        string file = Path.Combine(Lab.NewDir(), "dropper.js");
        File.WriteAllText(file, "new ActiveXObject('WScript.Shell').Run('calc');");
        using var owner = Sleeper();
        var (code, r) = Remediate(new RemediationPlan { Action = "quarantine_file", FilePath = file, ProcessId = owner.Id });
        Assert.True(code == 0 && r.Ok, r.Message);
        Assert.True(owner.WaitForExit(5000) && !File.Exists(file));
        Assert.Contains(QuarantineService.ListEntries(), e => e.RutaOriginal == file);

        using var target = Sleeper();
        (code, r) = Remediate(new RemediationPlan { Action = "kill_process", ProcessId = target.Id });
        Assert.Equal((0, $"Proceso PID {target.Id} terminado con privilegios de Administrador."), (code, r.Message));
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
            Assert.True(code == 0 && r.Ok, r.Message);
            Assert.Contains($"CalveNia_Block_{ip}_OUT", File.ReadAllText(Path.Combine(Lab.Log, "netsh-rules.log")));

            Assert.Contains("\"connected\"", radio);
            (code, r) = Remediate(new RemediationPlan { Action = "disconnect_wifi" });
            Assert.True(code == 0 && r.Ok, r.Message);
            Assert.Equal("disconnected", Str(Json(radioPath).GetProperty("interface"), "state"));
            // No Wi-Fi adapter: netsh fails, and so does the step.
            File.WriteAllText(radioPath, "{\"interface\": null, \"networks\": []}");
            (code, r) = Remediate(new RemediationPlan { Action = "disconnect_wifi" });
            Assert.Equal((1, false), (code, r.Ok));
        }
        finally
        {
            File.WriteAllText(radioPath, radio);
            foreach (var dir in new[] { "IN", "OUT" })
                Process.Start("netsh", $"advfirewall firewall delete rule name=CalveNia_Block_{ip}_{dir}").WaitForExit();
        }
    }

    [Fact]
    public void Remediate_ExitsOne_OnAnUnknownActionAMissingOrChangedPlan_OrNothingRemoved()
    {
        Lab.Require();
        var (code, r) = Remediate(new RemediationPlan { Action = "format_disk" });
        Assert.Equal((1, "Acción no reconocida: format_disk"), (code, r.Message));
        Assert.Equal(1, ProgramRunner.Run("--remediate /no/existe/plan.json").ExitCode);

        // A process already gone and a Run value that does not exist: warnings only, nothing removed.
        using var gone = Sleeper();
        gone.Kill();
        gone.WaitForExit();
        (code, r) = Remediate(new RemediationPlan { Action = "remove_persistence", ProcessId = gone.Id, RegistryHive = "HKCU", RegistryKeyPath = RunKey, RegistryValueName = "NoExiste" + gone.Id });
        Assert.Equal((1, false, 2), (code, r.Ok, r.Steps.Count));

        // The window passes the plan's SHA-256: a plan file changed after that is not run.
        string dir = Lab.NewDir(), kept = Path.Combine(dir, "kept.txt"), planPath = Path.Combine(dir, "plan.json");
        File.WriteAllText(kept, "sigue aquí");
        File.WriteAllText(planPath, JsonSerializer.Serialize(new RemediationPlan { Action = "disconnect_wifi" }));
        string sha;
        using (var sha256 = System.Security.Cryptography.SHA256.Create()) sha = BitConverter.ToString(sha256.ComputeHash(File.ReadAllBytes(planPath))).Replace("-", "");
        File.WriteAllText(planPath, JsonSerializer.Serialize(new RemediationPlan { Action = "quarantine_file", FilePath = kept }));
        Assert.Equal(1, ProgramRunner.Run($"--remediate \"{planPath}\" --plan-sha256 {sha}").ExitCode);
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public void Window_RemediateFinding_RelaunchesWithRemediateAndReadsItsResult()
    {
        using var win = new WindowHarness();
        win.Post(new { action = "auth_register", email = $"cli-{Guid.NewGuid():N}@mail.example", password = "Lab-remedia-1" });
        Assert.True(win.WaitFor("auth_result").GetProperty("ok").GetBoolean());

        string exe = Path.Combine(win.Home, "AppData-upd.exe");
        File.WriteAllText(exe, "MZ persistencia de prueba");
        using var proc = Sleeper();
        win.Post(new { action = "remediate_finding", filePath = exe, pid = proc.Id, motivo = "cli ventana" });
        // xdotool does not match the non-ASCII letters of Mono's window titles: an ASCII part of the title.
        WindowHarness.Answer("Autorizaci");

        var result = win.WaitFor("remediation_result");
        Assert.True(result.GetProperty("ok").GetBoolean(), result.ToString());
        Assert.Equal(2, result.GetProperty("steps").GetArrayLength());
        Assert.True(proc.WaitForExit(5000) && !File.Exists(exe));
        // The relaunched program shares the window's HOME: its vault, and no plan or result file left once read.
        string appData = Path.Combine(win.Home, ".local", "share", "CalveNia");
        var entry = Json(Path.Combine(appData, "Quarantine", "manifest.json"))[0];
        Assert.Equal((exe, "cli ventana"), (Str(entry, "RutaOriginal"), Str(entry, "Motivo")));
        Assert.Empty(Directory.GetFiles(appData, "remediate-*"));
    }

    [Fact]
    public void Mcp_ToolsActOnTheHost_AndTheResourcesShowIt()
    {
        Lab.Require();
        string dir = Lab.NewDir(), file = Path.Combine(dir, "payload.vbs"), site = Directory.CreateDirectory(Path.Combine(dir, "www")).FullName;
        File.WriteAllText(file, "CreateObject(\"WScript.Shell\").Run \"calc\"");
        File.WriteAllText(Path.Combine(site, "index.html"), "<p>Inicio</p>");
        File.WriteAllText(Path.Combine(site, "up.php"), "<?php eval(base64_decode($_POST['x'])); ?>");
        using var toSuspend = Sleeper();
        using var toKill = Sleeper();
        string answer = Path.Combine(Lab.Data, "credui-answer.json"), oldAnswer = File.ReadAllText(answer), marker = Path.Combine(dir, "ps-ran.txt");
        File.Delete(Path.Combine(Lab.Home, ".local", "share", "CalveNia", "owner-pin.json"));
        Assert.True(OwnerSecurityService.ConfigurePin("4826", null).Ok);
        try
        {
            // The owner proves it: the shield with the Windows password typed at the prompt, PowerShell with the PIN.
            File.WriteAllText(answer, JsonSerializer.Serialize(new { password = "Propietario-Lab-1" }));
            var r = ProgramRunner.Mcp(null,
                Tool("quarantine_or_kill", new { action = "quarantine", target = file, userConfirmed = true }),
                Resource("quarantine/list"),
                Tool("quarantine_or_kill", new { action = "suspend", target = toSuspend.Id.ToString(), userConfirmed = true }),
                Tool("quarantine_or_kill", new { action = "kill", target = toKill.Id.ToString(), userConfirmed = true }),
                Tool("deploy_shirudo_shield", new { name = "Word sin consola", parentProcesses = new[] { "WINWORD.EXE" }, blockedChildren = new[] { "powershell.exe" }, ownerVerified = true }),
                Resource("shirudo/shields"),
                Tool("scan_target_path", new { path = site }),
                Tool("run_owner_powershell", new { command = $"Set-Content -Path '{marker}' -Value x", ownerVerified = true, ownerPin = "4826" }));

            Assert.False(File.Exists(file));
            Assert.Contains(r[1].EnumerateArray(), e => Str(e, "Id") == Str(r[0].GetProperty("entry"), "Id") && Str(e, "RutaOriginal") == file);
            Assert.True(r[2].GetProperty("success").GetBoolean() && r[3].GetProperty("success").GetBoolean());
            Assert.Equal('T', File.ReadAllText($"/proc/{toSuspend.Id}/stat").Split(')')[1][1]);
            Assert.True(toKill.WaitForExit(5000));
            var shield = r[4].GetProperty("shield");
            Assert.Equal("winword.exe", shield.GetProperty("ProtectedParents")[0].GetString());
            Assert.Contains(r[5].EnumerateArray(), s => Str(s, "Id") == Str(shield, "Id") && Str(s, "SignatureHmac") == Str(shield, "SignatureHmac"));
            var finding = Assert.Single(r[6].GetProperty("findings").EnumerateArray());
            Assert.Equal(("up.php", "CRITICAL", "1"), (Str(finding, "Archivo"), Str(finding, "Severidad"), Str(r[6], "suspiciousCount")));
            Assert.True(r[7].GetProperty("Ok").GetBoolean() && File.Exists(marker), r[7].ToString());
        }
        finally
        {
            toSuspend.Kill();
            File.WriteAllText(answer, oldAnswer);
        }
    }

    [Fact]
    public void Mcp_Guards_RefuseWithoutOwnerVerifiedOrUserConfirmed()
    {
        Lab.Require();
        string dir = Lab.NewDir(), file = Path.Combine(dir, "keep.txt"), marker = Path.Combine(dir, "ps-ran.txt");
        File.WriteAllText(file, "sigue aquí");
        var r = ProgramRunner.Mcp(null,
            Tool("deploy_shirudo_shield", new { name = "Sin owner", parentProcesses = new[] { "a.exe" }, blockedChildren = new[] { "b.exe" }, ownerVerified = false }),
            Tool("run_owner_powershell", new { command = $"Set-Content -Path '{marker}' -Value x", ownerVerified = false }),
            // ownerVerified is only the client's word: a wrong owner PIN stops both.
            Tool("deploy_shirudo_shield", new { name = "Sin owner", parentProcesses = new[] { "a.exe" }, blockedChildren = new[] { "b.exe" }, ownerVerified = true, ownerPin = "0000" }),
            Tool("run_owner_powershell", new { command = $"Set-Content -Path '{marker}' -Value x", ownerVerified = true, ownerPin = "0000" }),
            Tool("quarantine_or_kill", new { action = "quarantine", target = file, userConfirmed = false }),
            Resource("shirudo/shields"));

        Assert.All(r.Take(5), e => Assert.True(e.GetProperty("error").GetBoolean()));
        Assert.All(r.Take(4), e => Assert.StartsWith("Salvaguarda Owner:", Str(e, "message")));
        Assert.DoesNotContain(r[5].EnumerateArray(), s => Str(s, "Name") == "Sin owner");
        Assert.True(!File.Exists(marker) && File.Exists(file));
    }
}
