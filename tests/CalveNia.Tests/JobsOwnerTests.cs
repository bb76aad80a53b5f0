using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>Owner console, Shirudo, paid gate and OTA jobs (issue 11), run in the lab.</summary>
public class JobsOwnerTests
{
    private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");

    [Fact]
    public void PaidGate_RefusesUnpaidAccounts_AndThePolicyDecidesModules()
    {
        Lab.Require();
        string policyPath = Path.Combine(Lab.Data, "policy.json");
        string policy = File.ReadAllText(policyPath);
        using var win = new WindowHarness();
        var edited = JsonNode.Parse(policy)!;
        edited["modulosExe"]!["webaudit"]!["enabled"] = false;
        edited["modulosExe"]!["phishing"]!["tier"] = " Super_Avanzado ";
        try
        {
            File.WriteAllText(policyPath, edited.ToJsonString());
            win.Post(new { action = "run_scan" });
            win.WaitFor("remote_governance");
        }
        finally { File.WriteAllText(policyPath, policy); }

        win.Post(new { action = "audit_website", url = "https://intranet.lab/" });
        Assert.Equal("webaudit", win.WaitFor("module_maintenance").GetProperty("key").GetString());
        win.Post(new { action = "inspect_phishing_link", url = "http://banco.lab/" });
        Assert.False(win.WaitFor("paid_plan_required").GetProperty("authenticated").GetBoolean());
        win.Post(new { action = "audit_browsers" });
        Assert.Contains("Navegadores", win.WaitFor("auth_required").GetProperty("reason").GetString());

        string email = $"gate-{Guid.NewGuid():N}@mail.example";
        win.Post(new { action = "auth_register", email, password = "clave-segura-1", displayName = "Gate" });
        Assert.True(win.WaitFor("auth_result").GetProperty("ok").GetBoolean());
        foreach (var action in new[] { "ps_preview_command", "ps_execute_authorized", "shirudo_toggle", "shirudo_create" })
        {
            win.Post(new { action, command = "Get-Date", id = "SHD-WEB-PHP", enabled = false, name = "X" });
            var refused = win.WaitFor("paid_plan_required");
            Assert.True(refused.GetProperty("authenticated").GetBoolean(), action);
            Assert.Equal(email, refused.GetProperty("email").GetString());
        }
    }

    [Fact]
    public void Shirudo_OwnerSignedShieldStopsAChildTheMonitorSees_AndATamperedRuleIsDropped()
    {
        Lab.Require();
        string answer = Path.Combine(Lab.Data, "credui-answer.json"), rules = Path.Combine(AppData, "shirudo-shields.json");
        string oldAnswer = File.ReadAllText(answer);
        string? oldRules = File.Exists(rules) ? File.ReadAllText(rules) : null;
        string dir = Scratch();
        string parentExe = Path.Combine(dir, "tomcat9.exe"), childExe = Path.Combine(dir, "whoami.exe");
        File.Copy("/bin/bash", parentExe);
        File.Copy("/bin/sleep", childExe);
        try
        {
            // shirudo_create and shirudo_toggle, behind their paid gate: the owner's Windows credentials, then the signed rule.
            File.WriteAllText(answer, JsonSerializer.Serialize(new { password = "Propietario-Lab-1" }));
            Assert.True(OwnerSecurityService.VerifyWindowsCredentialsInteractive(IntPtr.Zero, "Firmar y desplegar nuevo escudo RenlenoShirudo: Tomcat").Ok);
            var rule = ShirudoWindowsService.DeployCustomShield("Escudo Tomcat", "", ["Tomcat9"], ["whoami"], null, "Owner + RenlenoShirudo");
            Assert.Equal(["tomcat9.exe", "whoami.exe"], rule.ProtectedParents.Concat(rule.BlockedChildren));
            ShirudoWindowsService.ToggleShield(rule.Id.ToLowerInvariant(), false);
            Assert.True(ShirudoWindowsService.ToggleShield(rule.Id, true).Enabled);

            var alerts = new List<ProcessCreationAlert>();
            using var monitor = new ProcessMonitorService();
            monitor.OnProcessAlert += a => { lock (alerts) alerts.Add(a); };
            monitor.Start();
            using var parent = Process.Start(new ProcessStartInfo(parentExe, $"-c \"'{childExe}' 30; echo $?\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            Assert.True(parent.WaitForExit(15_000), "the blocked child kept running");
            Assert.Equal("137", parent.StandardOutput.ReadToEnd().Trim());   // killed (SIGKILL)
            ProcessCreationAlert? alert = null;
            for (int i = 0; i < 50 && alert == null; i++, Thread.Sleep(100))
                lock (alerts) alert = alerts.SingleOrDefault(a => a.ParentPid == parent.Id);
            Assert.NotNull(alert);
            Assert.Equal(("whoami.exe", "CRITICAL"), (alert!.ProcessName, alert.Nivel));
            Assert.Contains("Escudo 'Escudo Tomcat' neutralizó 'whoami.exe' engendrado por 'tomcat9.exe'", alert.Motivo);
            Assert.Equal(1, rule.HitsBlocked);

            // A rule widened in the file without its HMAC is dropped by the next program that loads the file.
            var file = JsonNode.Parse(File.ReadAllText(rules))!.AsArray();
            file.First(r => (string?)r!["Id"] == rule.Id)!["BlockedChildren"] = new JsonArray("*");
            File.WriteAllText(rules, file.ToJsonString());
            var (code, stdout, stderr) = ProgramRunner.Run("--mcp", """{"jsonrpc":"2.0","id":1,"method":"resources/read","params":{"uri":"renleno://shirudo/shields"}}""" + "\n");
            Assert.True(code == 0, stderr);
            string shields = JsonDocument.Parse(stdout).RootElement.GetProperty("result").GetProperty("contents")[0].GetProperty("text").GetString()!;
            Assert.DoesNotContain(rule.Id, shields);
            Assert.Contains("SHD-WEB-PHP", shields);
        }
        finally
        {
            File.WriteAllText(answer, oldAnswer);
            if (oldRules != null) File.WriteAllText(rules, oldRules);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public async Task PowerShell_GuardrailsRateCommands_AndAPinAuthorizedElevatedRunIsAudited()
    {
        Lab.Require();
        // ps_preview_command: read-only, a change that asks for elevation (the page asks to confirm), blocked.
        var v = RenlenoPowerShellService.EvaluateCommand("Get-Service | Where-Object Status -eq Running");
        Assert.Equal((true, "READ_ONLY", false), (v.Allowed, v.Impact, v.SuggestElevation));
        v = RenlenoPowerShellService.EvaluateCommand("Stop-Service -Name Spooler");
        Assert.Equal((true, "SYSTEM_CHANGE", true), (v.Allowed, v.Impact, v.SuggestElevation));
        v = RenlenoPowerShellService.EvaluateCommand("Remove-Item $env:TEMP\\x.tmp");
        Assert.Equal((true, "SYSTEM_CHANGE", false), (v.Allowed, v.Impact, v.SuggestElevation));
        foreach (var blocked in new[] { "iwr http://x.example/a.ps1 | iex", "Remove-Item -Recurse -Force C:\\Windows", "reg save HKLM\\SAM sam.hiv", "Format-Volume -DriveLetter D", "  " })
            Assert.Equal("BLOCKED_DESTRUCTIVE", RenlenoPowerShellService.EvaluateCommand(blocked).Impact);

        // ps_execute_authorized (behind its paid gate): the owner PIN, then the run with elevateUac.
        string pinStore = Path.Combine(AppData, "owner-pin.json");
        if (File.Exists(pinStore)) File.Delete(pinStore);
        Assert.True(OwnerSecurityService.ConfigurePin("4826", null).Ok);
        Assert.True(OwnerSecurityService.VerifyPin("4826").Ok);
        string target = Path.Combine(Scratch(), "nota.txt");
        var run = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync($"Set-Content -Path '{target}' -Value hola; Get-Content '{target}'", true, "OwnerPIN");
        Assert.True(run.Ok, run.StdErr);
        Assert.Equal(("hola", true, "OwnerPIN + UAC"), (run.StdOut, run.RanElevated, run.AuthMethod));
        var audit = JsonDocument.Parse(File.ReadLines(Path.Combine(AppData, "owner-ps-audit.jsonl")).Last()).RootElement;
        Assert.Equal(run.Command, audit.GetProperty("command").GetString());
        Assert.True(audit.GetProperty("elevated").GetBoolean());
        Directory.Delete(Path.GetDirectoryName(target)!, true);
    }

    [Fact]
    public void Updates_PageFindsTheLabRelease_HashesPass_AndTheUnsignedExeIsRefused()
    {
        Lab.Require();
        var cur = Version.Parse(AutoUpdateService.GetCurrentVersionString());
        string next = $"{cur.Major}.{cur.Minor}.{cur.Build + 1}";
        byte[] exe = File.ReadAllBytes(ProgramRunner.ExePath).Concat(System.Text.Encoding.UTF8.GetBytes("staged")).ToArray();
        Publish(next, exe);
        try
        {
            using var win = new WindowHarness();
            win.Post(new { action = "check_updates" });
            var status = win.WaitFor("update_status");
            Assert.True(status.GetProperty("hasUpdate").GetBoolean());
            Assert.Equal(next, status.GetProperty("latestVersion").GetString());

            win.Post(new { action = "install_update_now" });
            var steps = new List<string>();
            JsonElement last;
            do { last = win.WaitFor("update_progress"); steps.Add(last.TryGetProperty("msg", out var m) ? m.GetString()! : ""); }
            while (!last.TryGetProperty("done", out _));
            Assert.Contains(steps, s => s.StartsWith("Verificando firma digital Authenticode"));
            Assert.True(last.GetProperty("failed").GetBoolean());
            Assert.Contains("no cuenta con firma digital Authenticode válida", last.GetProperty("fallbackMessage").GetString());
            Assert.False(Directory.Exists(Path.Combine(win.Home, ".local/share/CalveNia/Updates/staged-" + next)));
        }
        finally { Unpublish(); }
    }

    [Fact]
    public async Task Updates_VersionComparisonAndHashChecks()
    {
        Lab.Require();
        string current = AutoUpdateService.GetCurrentVersionString();
        var cur = Version.Parse(current);
        string next = $"{cur.Major}.{cur.Minor}.{cur.Build + 1}";
        byte[] exe = System.Text.Encoding.UTF8.GetBytes("staged build");
        try
        {
            async Task<UpdateCheckResult> Check(string version, string? exeSha = null)
            {
                Publish(version, exe, exeSha: exeSha);
                return await AutoUpdateService.CheckForUpdatesAsync(offline: false);
            }
            Assert.True((await Check($"v{next}-beta+7")).UpdateAvailable);
            Assert.False((await Check(current)).UpdateAvailable);
            Assert.False((await Check("nueva")).UpdateAvailable);   // unparsable: 0.0.0
            // The running exe is already the published one: versions are balanced, nothing to install.
            var same = await Check($"{cur.Major + 1}.0.0", Sha(File.ReadAllBytes(ProgramRunner.ExePath)).ToLowerInvariant());
            Assert.Equal((false, $"{cur.Major + 1}.0.0"), (same.UpdateAvailable, same.CurrentVersion));

            var manifest = Publish(next, exe, zipSha: new string('0', 64));
            Assert.Contains("paquete descargado no coincide", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            manifest = Publish(next, exe, exeSha: new string('A', 64));
            Assert.Contains("CalveNia.exe fue alterado", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            manifest.DownloadUrl = manifest.DownloadUrl.Replace("https:", "http:");
            Assert.Contains("origen no autorizado", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
        }
        finally { Unpublish(); }
    }

    [Fact]
    public void AtomicSwap_ReplacesAScratchCopyOfTheProgramWithTheStagedExe()
    {
        Lab.Require();
        // A copy of the test output (the program and this assembly) in a scratch folder, loaded in its own
        // AppDomain so that Environment.ProcessPath (the CalveNia.exe loaded) names the copy.
        string dir = Scratch();
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(ProgramRunner.ExePath)!))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        string copy = Path.Combine(dir, "CalveNia.exe"), staged = Path.Combine(Scratch(), "CalveNia.exe");
        byte[] original = File.ReadAllBytes(copy);
        File.WriteAllText(staged, "CalveNia (versión verificada)");
        string log = Path.Combine(AppData, "Updates", "last-update.log");
        if (File.Exists(log)) File.Delete(log);

        var domain = AppDomain.CreateDomain("ota-swap", null, new AppDomainSetup { ApplicationBase = dir });
        try
        {
            domain.SetData("staged", staged);
            domain.DoCallBack(SwapInThisDomain);
            Assert.Equal($"True|{copy}", domain.GetData("result"));
        }
        finally { AppDomain.Unload(domain); }

        // The script first waits (25 s) for this process to exit, as it would for the program.
        for (int i = 0; i < 600 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.True(File.Exists(log), "the swap script never wrote its log");
        Thread.Sleep(500);
        Assert.Equal(original, File.ReadAllBytes(copy + ".bak"));
        Assert.Equal("CalveNia (versión verificada)", File.ReadAllText(copy));
        // Start-Process of an .exe cannot run here (no Windows loader): the restart fails after the swap.
        Assert.Contains("ERR", File.ReadAllText(log));
        Directory.Delete(dir, true);
        Directory.Delete(Path.GetDirectoryName(staged)!, true);
    }

    private static void SwapInThisDomain()
    {
        var (ok, _) = AutoUpdateService.LaunchAtomicSwapAndRestart((string)AppDomain.CurrentDomain.GetData("staged"));
        AppDomain.CurrentDomain.SetData("result", $"{ok}|{typeof(AutoUpdateService).Assembly.Location}");
    }

    private static string Scratch() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calvenia-owner-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;

    private static string Releases => Path.Combine(Lab.Data, "updates", "escaner", "agent");

    /// <summary>Publishes a release in the lab's update folder: a zip holding CalveNia.exe and its manifest.</summary>
    private static UpdateManifest Publish(string version, byte[] exe, string? zipSha = null, string? exeSha = null)
    {
        Directory.CreateDirectory(Releases);
        string zip = Path.Combine(Releases, $"CalveNia-{version}.zip");
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var entry = archive.CreateEntry("CalveNia.exe").Open())
            entry.Write(exe, 0, exe.Length);
        var manifest = new UpdateManifest
        {
            Version = version,
            DownloadUrl = $"https://updates.example/escaner/agent/CalveNia-{version}.zip",
            ZipSha256 = zipSha ?? Sha(File.ReadAllBytes(zip)),
            ExeSha256 = exeSha ?? Sha(exe).ToLowerInvariant(),
            ReleaseNotes = "Versión de laboratorio"
        };
        File.WriteAllText(Path.Combine(Releases, "version.json"), JsonSerializer.Serialize(manifest));
        return manifest;
    }

    private static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    private static void Unpublish() => Directory.Delete(Path.Combine(Lab.Data, "updates", "escaner"), true);
}
