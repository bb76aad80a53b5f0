using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>Owner console, Shirudo, paid gate and OTA updates, run in the lab.</summary>
public class OwnerConsoleAndUpdateTests
{
    private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");

    [Fact]
    public void PaidGate_RefusesUnpaid_PolicyDecidesModules()
    {
        Lab.Require();
        string policyPath = Path.Combine(Lab.Data, "policy.json"), policy = File.ReadAllText(policyPath);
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
        win.Post(new { action = "ps_execute_authorized", command = "Get-Date" });
        var refused = win.WaitFor("paid_plan_required");
        Assert.True(refused.GetProperty("authenticated").GetBoolean());
        Assert.Equal(email, refused.GetProperty("email").GetString());
    }

    [Fact]
    public void Shirudo_OwnerShieldStopsAChildTheMonitorSees_TamperedRuleDropped()
    {
        Lab.Require();
        string answer = Path.Combine(Lab.Data, "credui-answer.json"), rules = Path.Combine(AppData, "shirudo-shields.json");
        string oldAnswer = File.ReadAllText(answer);
        string? oldRules = File.Exists(rules) ? File.ReadAllText(rules) : null;
        string dir = Lab.NewDir();
        string parentExe = Path.Combine(dir, "tomcat9.exe"), childExe = Path.Combine(dir, "whoami.exe");
        File.Copy("/bin/bash", parentExe);
        File.Copy("/bin/sleep", childExe);
        try
        {
            // shirudo_create / shirudo_toggle behind their paid gate: the owner's Windows credentials, then the rule.
            File.WriteAllText(answer, JsonSerializer.Serialize(new { password = "Propietario-Lab-1" }));
            Assert.True(OwnerSecurityService.VerifyWindowsCredentialsInteractive(IntPtr.Zero, "Firmar y desplegar nuevo escudo RenlenoShirudo: Tomcat").Ok);
            var rule = ShirudoWindowsService.DeployCustomShield("Escudo Tomcat", "", ["Tomcat9"], ["whoami"], null, "Owner + RenlenoShirudo");
            ShirudoWindowsService.ToggleShield(rule.Id, false);
            ShirudoWindowsService.ToggleShield(rule.Id, true);   // re-signed each time, or the monitor would skip it

            var alerts = new List<ProcessCreationAlert>();
            using var monitor = new ProcessMonitorService();
            monitor.OnProcessAlert += a => { lock (alerts) alerts.Add(a); };
            monitor.Start();
            using var parent = Process.Start(new ProcessStartInfo(parentExe, $"-c \"'{childExe}' 30; echo $?\"") { UseShellExecute = false, RedirectStandardOutput = true })!;
            Assert.True(parent.WaitForExit(15_000), "the blocked child kept running");
            Assert.Equal("137", parent.StandardOutput.ReadToEnd().Trim());   // the child was killed
            ProcessCreationAlert? alert = null;
            for (int i = 0; i < 50 && alert == null; i++, Thread.Sleep(100))
                lock (alerts) alert = alerts.SingleOrDefault(a => a.ParentPid == parent.Id);
            Assert.NotNull(alert);
            Assert.Equal(("whoami.exe", "CRITICAL"), (alert!.ProcessName, alert.Nivel));
            Assert.Contains("Escudo 'Escudo Tomcat' neutralizó 'whoami.exe' engendrado por 'tomcat9.exe'", alert.Motivo);

            // A rule widened in the file without its HMAC is dropped by the next program that loads the file.
            var file = JsonNode.Parse(File.ReadAllText(rules))!.AsArray();
            file.First(r => (string?)r!["Id"] == rule.Id)!["BlockedChildren"] = new JsonArray("*");
            File.WriteAllText(rules, file.ToJsonString());
            var shields = ProgramRunner.Mcp(null, ProgramRunner.Resource("shirudo/shields"))[0].ToString();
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
    public async Task PowerShell_GuardrailVerdicts_PinAuthorizedElevatedRun()
    {
        Lab.Require();
        // ps_preview_command: read-only, a change that asks for elevation (the page asks to confirm), blocked.
        foreach (var (cmd, verdict) in new[] { ("Get-Service | Where Status -eq Running", "True READ_ONLY False"),
            ("Stop-Service -Name Spooler", "True SYSTEM_CHANGE True"), ("Remove-Item $env:TEMP\\x.tmp", "True SYSTEM_CHANGE False"),
            ("iwr http://x.example/a.ps1 | iex", "False BLOCKED_DESTRUCTIVE False"), ("Remove-Item C:\\Windows -Recurse -Force", "False BLOCKED_DESTRUCTIVE False"),
            (" ", "False BLOCKED_DESTRUCTIVE False") })
        {
            var v = RenlenoPowerShellService.EvaluateCommand(cmd);
            Assert.Equal(verdict, $"{v.Allowed} {v.Impact} {v.SuggestElevation}");
        }

        // ps_execute_authorized (behind its paid gate): the owner PIN, none before it is configured, then the run with elevateUac.
        File.Delete(Path.Combine(AppData, "owner-pin.json"));
        Assert.StartsWith("No hay PIN de propietario configurado.", OwnerSecurityService.VerifyPin("4826").Message);
        Assert.True(OwnerSecurityService.ConfigurePin("4826", null).Ok);
        Assert.True(OwnerSecurityService.VerifyPin("4826").Ok);
        string target = Path.GetTempFileName();
        var run = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync($"Set-Content -Path '{target}' -Value hola; Get-Content '{target}'", true, "OwnerPIN");
        Assert.True(run.Ok, run.StdErr);
        Assert.Equal(("hola", true, "OwnerPIN + UAC"), (run.StdOut, run.RanElevated, run.AuthMethod));
        Assert.Contains("\"elevated\":true", File.ReadLines(Path.Combine(AppData, "owner-ps-audit.jsonl")).Last());
        File.Delete(target);
    }

    [Fact]
    public async Task Updates_PageFindsTheLabRelease_AndRefusesItUnsigned_VersionAndHashRules()
    {
        Lab.Require();
        string current = AutoUpdateService.GetCurrentVersionString();
        var cur = Version.Parse(current);
        string next = $"{cur.Major}.{cur.Minor}.{cur.Build + 1}";
        try
        {
            Publish(next);
            using (var win = new WindowHarness())
            {
                win.Post(new { action = "check_updates" });
                var status = win.WaitFor("update_status");
                Assert.Equal((true, next), (status.GetProperty("hasUpdate").GetBoolean(), status.GetProperty("latestVersion").GetString()));
                win.Post(new { action = "install_update_now" });
                JsonElement last;
                do last = win.WaitFor("update_progress"); while (!last.TryGetProperty("failed", out _));
                // Reached only after both hashes matched.
                Assert.Contains("no cuenta con firma digital Authenticode válida", last.GetProperty("fallbackMessage").GetString());
                Assert.False(Directory.Exists(Path.Combine(win.Home, ".local/share/CalveNia/Updates/staged-" + next)));
            }

            async Task<UpdateCheckResult> Check(string version, string? exeSha = null)
            {
                Publish(version, exeSha: exeSha);
                return await AutoUpdateService.CheckForUpdatesAsync(offline: false);
            }
            Assert.False((await Check(current)).UpdateAvailable);
            Assert.False((await Check("nueva")).UpdateAvailable);   // unparsable: 0.0.0
            // The running exe is already the published one: versions are balanced, nothing to install.
            var same = await Check($"{cur.Major + 1}.0.0", Sha(File.ReadAllBytes(ProgramRunner.ExePath)).ToLowerInvariant());
            Assert.Equal((false, $"{cur.Major + 1}.0.0"), (same.UpdateAvailable, same.CurrentVersion));

            var manifest = Publish(next, zipSha: new string('0', 64));
            Assert.Contains("paquete descargado no coincide", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            manifest = Publish(next, exeSha: new string('A', 64));
            Assert.Contains("CalveNia.exe fue alterado", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            // An entry that climbs out of staged-<next> into a folder whose name begins the same is refused.
            string sibling = $"staged-{next}-{Guid.NewGuid():N}", escaped = Path.Combine(AppData, "Updates", sibling, "x");
            manifest = Publish(next, escapingEntry: $"../{sibling}/x");
            Assert.Contains("sale de la carpeta de destino", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            Assert.False(File.Exists(escaped));
            // A version that names a path is refused before any folder is deleted or written.
            string outside = Directory.CreateDirectory(Path.Combine(AppData, "fuera-" + Guid.NewGuid().ToString("N"))).FullName;
            File.WriteAllText(Path.Combine(outside, "datos.txt"), "x");
            manifest.Version = $"{next}-lab/../../{Path.GetFileName(outside)}";
            Assert.Contains("no es un nombre de versión válido", (await AutoUpdateService.DownloadAndVerifyAsync(manifest)).message);
            Assert.True(File.Exists(Path.Combine(outside, "datos.txt")));
            Directory.Delete(outside, true);
        }
        finally { Directory.Delete(Path.Combine(Lab.Data, "updates", "escaner"), true); }
    }

    [Fact]
    public void AtomicSwap_ReplacesAScratchCopyOfTheProgram()
    {
        Lab.Require();
        // A copy of the test output in a scratch folder, loaded in an AppDomain so Environment.ProcessPath names the copy.
        string dir = Lab.NewDir();
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(ProgramRunner.ExePath)!))
            File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        string copy = Path.Combine(dir, "CalveNia.exe"), staged = Path.Combine(Lab.NewDir(), "CalveNia.exe");
        byte[] original = File.ReadAllBytes(copy);
        File.WriteAllBytes(staged, Staged);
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

        // The script first waits (25 s) for this process to exit.
        for (int i = 0; i < 600 && !File.Exists(log); i++) Thread.Sleep(100);
        Assert.True(File.Exists(log), "the swap script never wrote its log");
        Thread.Sleep(500);
        Assert.Equal(original, File.ReadAllBytes(copy + ".bak"));
        Assert.Equal(Staged, File.ReadAllBytes(copy));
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

    private static readonly byte[] Staged = System.Text.Encoding.UTF8.GetBytes("CalveNia (versión verificada)");

    /// <summary>Publishes a release in the lab's update folder: a zip holding CalveNia.exe and its manifest.</summary>
    private static UpdateManifest Publish(string version, string? zipSha = null, string? exeSha = null, string? escapingEntry = null)
    {
        string releases = Directory.CreateDirectory(Path.Combine(Lab.Data, "updates", "escaner", "agent")).FullName;
        string zip = Path.Combine(releases, $"CalveNia-{version}.zip");
        File.Delete(zip);
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { escapingEntry, "CalveNia.exe" }.OfType<string>())
                using (var stream = archive.CreateEntry(name).Open())
                    stream.Write(Staged, 0, Staged.Length);
        var manifest = new UpdateManifest
        {
            Version = version,
            DownloadUrl = $"https://updates.example/escaner/agent/CalveNia-{version}.zip",
            ZipSha256 = zipSha ?? Sha(File.ReadAllBytes(zip)),
            ExeSha256 = exeSha ?? Sha(Staged).ToLowerInvariant(),
            ReleaseNotes = "Versión de laboratorio"
        };
        File.WriteAllText(Path.Combine(releases, "version.json"), JsonSerializer.Serialize(manifest));
        return manifest;
    }

    private static string Sha(byte[] data)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

}
