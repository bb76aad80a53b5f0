using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalveNia.Services;
using Microsoft.Win32;
using Xunit;

namespace CalveNia.Tests;

/// <summary>Files, findings and settings page actions in the real window (lab), then the rules they rest on.</summary>
public class FilesAndFindingsTests
{
    /// <summary>A reply's value by dotted path ("usb.summary"), as text.</summary>
    private static string S(JsonElement e, string path) => path.Split('.').Aggregate(e, (x, n) => x.GetProperty(n)).ToString();

    private static List<string> Each(JsonElement list, string name) => list.EnumerateArray().Select(e => S(e, name)).ToList();

    private static JsonElement Ask(WindowHarness win, object message, string reply, string? dialog = null)
    {
        win.Post(message);
        if (dialog != null) WindowHarness.Answer(dialog);
        return win.WaitFor(reply, 300);
    }

    private static void SignUp(WindowHarness win) =>
        Ask(win, new { action = "auth_register", email = $"files-{Guid.NewGuid():N}@mail.example", password = "clave-segura-1", displayName = "Ana" }, "auth_result");

    [Fact]
    public void Files_QuarantinePathRestorePick_KillPid_IgnoreFinding_ThroughThePage()
    {
        using var win = new WindowHarness();
        string desktop = Path.Combine(win.Home, "Desktop"), doc = Path.Combine(desktop, "cotizacion.docm");
        byte[] bytes = Encoding.UTF8.GetBytes("Sub AutoOpen(): Shell \"powershell -w hidden -enc SQBFAFgA\": End Sub");
        File.WriteAllBytes(doc, bytes);
        SignUp(win);

        var item = Ask(win, new { action = "quarantine_path", path = doc, motivo = "Macro" }, "quarantine_list", "Humana.*Cuarentena").GetProperty("items")[0];
        win.WaitFor("remediation_result");
        Assert.Equal((doc, "Macro", false), (S(item, "rutaOriginal"), S(item, "motivo"), File.Exists(doc)));
        Assert.Equal("[]", S(Ask(win, new { action = "quarantine_restore", id = S(item, "id") }, "quarantine_list", "Rollback"), "items"));
        Assert.Equal(bytes, File.ReadAllBytes(doc));

        win.Post(new { action = "quarantine_pick" });
        WindowHarness.Answer("Selecciona archivo", doc);
        WindowHarness.Answer("Humana.*Cuarentena");
        Assert.Equal("Aislado manualmente", S(win.WaitFor("quarantine_list").GetProperty("items")[0], "motivo"));
        Assert.Contains(doc, S(win.WaitFor("remediation_result"), "message"));

        // A PID that no longer exists: the direct kill throws and the elevated --remediate kill_process answers.
        using var gone = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        gone.WaitForExit();
        var fallback = Ask(win, new { action = "kill_pid", pid = gone.Id, nombre = "true" }, "remediation_result", "Terminar Proceso");
        Assert.Equal($"False Error ejecutando remediación: Can't find process with ID {gone.Id}", S(fallback, "ok") + " " + S(fallback, "message"));
        using var victim = Process.Start(new ProcessStartInfo("sleep", "300") { UseShellExecute = false })!;
        Assert.Equal("True", S(Ask(win, new { action = "kill_pid", pid = victim.Id, nombre = "sleep" }, "remediation_result", "Terminar Proceso"), "ok"));
        Assert.True(victim.WaitForExit(5000));

        // ignore_finding's cache entry makes the next folder scan skip the file.
        string shell = Path.Combine(desktop, "upload.php"), shell2 = Path.Combine(desktop, "cmd.php");
        File.WriteAllText(shell, "<?php eval(base64_decode($_POST['c'])); ?>");
        JsonElement ScanDesktop()
        {
            win.Post(new { action = "scan_folder" });
            // Mono's dialog opens on OK with no folder chosen: two tabs reach the tree, whose first node is Desktop.
            WindowHarness.Answer("Browse For Folder", "\t\t");
            return win.WaitFor("folder_scan_result");
        }
        Assert.Equal(new[] { shell }, Each(ScanDesktop().GetProperty("findings"), "ruta"));
        win.Post(new { action = "ignore_finding", path = shell });
        var again = ScanDesktop();
        Assert.Equal("[] 1", S(again, "findings") + " " + S(again, "cached"));

        // An exclusion with a path is cached as clean for folder scans; removing it brings the file back.
        File.WriteAllText(shell2, "<?php system($_GET['c']); ?>");
        string id = S(Ask(win, new { action = "verify_and_exclude", label = shell2, path = shell2 }, "exclusion_added"), "entry.id");
        Assert.Equal("[]", S(ScanDesktop(), "findings"));
        Ask(win, new { action = "remove_exclusion", id }, "exclusions_updated");
        Assert.Equal(new[] { shell2 }, Each(ScanDesktop().GetProperty("findings"), "ruta"));
    }

    [Fact]
    public void AccountSettingsBrowserAndUsb_ThroughThePage()
    {
        using var win = new WindowHarness();
        Ask(win, new { action = "toggle_clipboard_guard" }, "auth_required");
        string email = $"ajustes-{Guid.NewGuid():N}@mail.example";
        var reg = Ask(win, new { action = "auth_register", email, password = "clave-segura-1", displayName = "Luis" }, "auth_result");
        Assert.Equal("True False", S(reg, "auth.authenticated") + " " + S(reg, "auth.hasPaidAuditorAccess"));
        Assert.Equal("False", S(Ask(win, new { action = "auth_logout" }, "auth_result"), "auth.authenticated"));
        Assert.Equal("Correo o contraseña incorrectos.", S(Ask(win, new { action = "auth_login", email, password = "otra-clave-9" }, "auth_result"), "message"));
        Assert.Equal(email, S(Ask(win, new { action = "auth_login", email, password = "clave-segura-1" }, "auth_result"), "auth.email"));
        Assert.Equal("Cuenta activa en Nivel Avanzado Gratuito.", S(Ask(win, new { action = "refresh_subscription" }, "auth_result"), "message"));

        // Signing in started the clipboard guard; the page switches it off and on again.
        Assert.Equal("False", S(Ask(win, new { action = "toggle_clipboard_guard" }, "clipboard_guard_state"), "running"));
        Assert.Equal("True", S(Ask(win, new { action = "toggle_clipboard_guard" }, "clipboard_guard_state"), "running"));
        Assert.Equal("True", S(Ask(win, new { action = "audit_browsers" }, "browsers_audit_result"), "data.clipboardGuardActive"));

        var usb = Ask(win, new { action = "audit_usb_forensics" }, "usb_forensics_result");
        Assert.Equal("False  0", $"{S(usb, "unlocked")} {S(usb, "forensics")} {S(usb, "usb.connectedUsbStorageCount")}");
        win.Post(new { action = "set_auto_update", enabled = false });
        var dis = Ask(win, new { action = "disinfect_usb_drive", drive = "E:\\" }, "usb_disinfect_result");
        Assert.Equal("False La memoria USB ya no se encuentra conectada.", S(dis, "ok") + " " + S(dis, "message"));
        // Page messages run in order, so the preference was written before that reply.
        Assert.Contains("\"AutoUpdateEnabled\": false", File.ReadAllText(Path.Combine(win.Home, ".local/share/CalveNia/update-prefs.json")));
    }

    [Fact]
    public void Findings_ExcludeRemoveResolve_AndShieldToggle_ThroughThePage()
    {
        Lab.Require();
        string dir = Lab.NewDir(), updater = Path.Combine(dir, "LabUpdater.exe"), miner = Path.Combine(dir, "labminer");
        File.WriteAllText(updater, "MZ");
        File.Copy("/bin/sleep", miner);
        const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        using (var k = Registry.LocalMachine.CreateSubKey(runKey)) k.SetValue("LabUpdater", $"\"{updater}\" /silent");
        using var minerProc = Process.Start(new ProcessStartInfo(miner, "300") { UseShellExecute = false })!;
        using var win = new WindowHarness();
        try
        {
            int port = Ask(win, new { action = "ui_ready" }, "init").GetProperty("shield").GetProperty("portCanario").GetInt32();
            // Read from the kernel's table: a probe connection could leave TIME_WAIT on the port and move the restart to the next one.
            bool PortOpen() => File.ReadAllLines("/proc/net/tcp").Any(l => l.Contains($":{port:X4} 00000000:0000 0A"));
            string title = Each(Findings(win.WaitFor("scan_result", 300)), "titulo")[0];
            Assert.True(PortOpen());
            Assert.Equal("False", S(Ask(win, new { action = "toggle_shield" }, "shield_state"), "running"));
            Assert.False(PortOpen());
            Assert.Equal("True", S(Ask(win, new { action = "toggle_shield" }, "shield_state"), "running"));
            Assert.True(PortOpen());

            SignUp(win);
            var added = Ask(win, new { action = "verify_and_exclude", label = title }, "exclusion_added");
            Assert.Equal(title + " False", S(added, "entry.path") + " " + S(added, "signatureVerified"));
            List<string> Titles() => Each(Findings(Ask(win, new { action = "run_scan" }, "scan_result")), "titulo");
            Assert.DoesNotContain(title, Titles());
            Assert.Equal("[]", S(Ask(win, new { action = "remove_exclusion", id = S(added, "entry.id") }, "exclusions_updated"), "exclusions"));
            Assert.Contains(title, Titles());

            // The last audit's Run values feed resolve_finding_target; the page sends its fields on to remediate_finding.
            var target = Ask(win, new { action = "resolve_finding_target", titulo = "Persistencia (LabUpdater)", detalle = "" }, "finding_target_resolved");
            Assert.Equal($"HKLM {runKey} LabUpdater {updater} False", string.Join(" ", new[] { "registryHive", "registryKeyPath", "registryValueName", "filePath", "isSigned" }.Select(n => S(target, "target." + n))));
            target = Ask(win, new { action = "resolve_finding_target", titulo = "Minero oculto labminer.exe", detalle = "CPU al 100 %" }, "finding_target_resolved");
            Assert.Equal($"{minerProc.Id} labminer", S(target, "target.processId") + " " + S(target, "target.processName"));
        }
        finally
        {
            minerProc.Kill();
            using var k = Registry.LocalMachine.OpenSubKey(runKey, true);
            k?.DeleteValue("LabUpdater", false);
        }

        static JsonElement Findings(JsonElement scan) => scan.GetProperty("verdict").GetProperty("hallazgos");
    }

    [Fact]
    public void QuarantineVault_IsAes256UnderAKeyDerivedFromMachineUserAndCpus()
    {
        string file = Path.Combine(Lab.NewDir(), "factura.pdf.exe");
        byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(file, bytes);
        var entry = QuarantineService.QuarantineFile(file, "prueba");
        // "GEPIQ1", the IV, then AES-256-CBC under a key stored nowhere: derived again on each use.
        byte[] vault = File.ReadAllBytes(entry.RutaBoveda);
        Assert.Equal("GEPIQ1", Encoding.ASCII.GetString(vault, 0, 6));
        using var aes = Aes.Create();
        aes.Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes($"CALVENIA_VAULT_V7|{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}"));
        aes.IV = vault.Skip(6).Take(16).ToArray();
        Assert.Equal(bytes, aes.CreateDecryptor().TransformFinalBlock(vault, 22, vault.Length - 22));
        QuarantineService.RestoreFile(entry.Id);

        // A manifest that cannot be read stops the next quarantine before the file moves, and is not rewritten.
        string manifest = Path.Combine(Path.GetDirectoryName(entry.RutaBoveda)!, "manifest.json"), saved = File.ReadAllText(manifest);
        File.WriteAllText(manifest, saved + "{");
        try
        {
            Assert.ThrowsAny<JsonException>(() => QuarantineService.QuarantineFile(file, "prueba"));
            Assert.True(File.Exists(file));
            Assert.Equal(saved + "{", File.ReadAllText(manifest));
        }
        finally { File.WriteAllText(manifest, saved); }
    }

    [Fact]
    public void Exclusion_MatchesTheTitleOrAPathInTheFolder_IgnoringCase()
    {
        var entry = RemediationService.AddExclusion("Perfil de firewall PÚBLICO desactivado", "/opt/contabilidad", "Aprobado por operador");
        try
        {
            Assert.True(RemediationService.IsExcluded("Perfil de Firewall público desactivado"));
            Assert.False(RemediationService.IsExcluded("Perfil de Firewall público desactivado y sin reglas"));
            Assert.True(RemediationService.IsExcluded("Binario sin firma", "/OPT/Contabilidad/bin/nomina.exe"));
            Assert.False(RemediationService.IsExcluded("Binario sin firma", "/opt/otra/nomina.exe"));
            Assert.False(RemediationService.IsExcluded("Binario sin firma", "/opt/contabilidad-vieja/nomina.exe"));
        }
        finally { RemediationService.RemoveExclusion(entry.Id); }
    }

    [Fact]
    public void UsbInspection_OnAFolderMountedAsADrive()
    {
        Lab.Require();
        // Mono reports no drive as removable, so the filter in front of the inspection never passes here;
        // a bind mount (the lab has its own mount namespace) makes the folder a drive for DriveInfo.
        string root = Lab.NewDir();
        File.WriteAllText(Path.Combine(root, "autorun.inf"), "[autorun]\r\nopen=wscript.exe ~$WPS.vbs\r\n");
        byte[] Lnk(string target) => new byte[] { 0x4C, 0, 0, 0 }.Concat(Encoding.Unicode.GetBytes(target)).ToArray();
        File.WriteAllBytes(Path.Combine(root, "Fotos.lnk"), Lnk(@"C:\Windows\System32\cmd.exe /c start wscript.exe ~$WPS.vbs & explorer Fotos"));
        File.WriteAllBytes(Path.Combine(root, "Escuela.lnk"), Lnk(@"E:\Escuela\tareas"));
        File.WriteAllText(Path.Combine(root, "~$WPS.vbs"), "CreateObject(\"WScript.Shell\").Run \"cmd /c copy *.* %TEMP%\"");
        Lab.Run("mount", $"--bind {root} {root}");
        try
        {
            var item = UsbShieldService.InspectSingleRemovableDrive(new DriveInfo(root));
            Assert.Equal("INFECTADA", item.Status);
            Assert.Equal(new[] { "Fotos.lnk", "autorun.inf", "~$WPS.vbs" }, item.MaliciousFilePaths.Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
        }
        finally { Lab.Run("umount", root); }
    }
}
