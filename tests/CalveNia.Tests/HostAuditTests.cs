using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalveNia.Models;
using CalveNia.Services;
using Microsoft.Win32;
using Xunit;

namespace CalveNia.Tests;

public class HostAuditTests
{
    private const string KbdClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e96b-e325-11ce-bfc1-08002be10318}";
    private const string WebcamApp = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam\NonPackaged\C:#CalveNiaTest#cam.exe";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string Sha256Of(string path) => BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "").ToLowerInvariant();

    [Fact]
    public void CliOffline_ReportReflectsRegistryAndDisk_ScoreFollowsRule()
    {
        Lab.Require();
        string work = Lab.NewDir();
        // A copy of sleep running from the temporary folder: a suspicious process and an audited binary.
        string sleeper = Path.Combine(work, "updater");
        File.Copy("/bin/sleep", sleeper);
        string sleeperHash = Sha256Of(sleeper);
        object? oldFilters;
        using (var k = Registry.LocalMachine.CreateSubKey(KbdClass))
        {
            oldFilters = k.GetValue("UpperFilters");
            k.SetValue("UpperFilters", new[] { "kbdclass", "kbdlog", "keyspy" }, RegistryValueKind.MultiString);
        }
        using (var k = Registry.CurrentUser.CreateSubKey(WebcamApp))
        {
            k.SetValue("LastUsedTimeStart", DateTime.UtcNow.ToFileTimeUtc(), RegistryValueKind.QWord);
            k.SetValue("LastUsedTimeStop", 0L, RegistryValueKind.QWord);
        }
        using (var k = Registry.CurrentUser.CreateSubKey(RunKey))
            k.SetValue("CalveNiaTestRun", @"C:\Users\Public\calvenia-test.exe /silent");

        using var proc = Process.Start(new ProcessStartInfo(sleeper, "120") { UseShellExecute = false })!;
        try
        {
            var (code, _, stderr) = ProgramRunner.Run("--cli --offline --output r.json", workDir: work);
            Assert.True(code == 0, stderr);
            var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(work, "r.json"))).RootElement;
            var t = report.GetProperty("telemetryPayload");

            var webcam = t.GetProperty("Audit").GetProperty("Webcam");
            Assert.True(webcam.GetProperty("hasWebcam").GetBoolean());
            Assert.Contains(@"c:\calveniatest\cam.exe", webcam.GetProperty("webcamDetails").GetString()!.ToLowerInvariant());

            var kbd = t.GetProperty("Audit").GetProperty("KeyboardDrivers");
            Assert.Equal(new[] { "kbdclass", "kbdlog", "keyspy" }, kbd.GetProperty("suspiciousKeyboardDevices").EnumerateArray().Select(e => e.GetString()));
            Assert.Equal(new[] { "kbdlog", "keyspy" }, kbd.GetProperty("suspiciousKeyboardDrivers").EnumerateArray().Select(e => e.GetString()));

            var run = t.GetProperty("ProcessAudit").GetProperty("runKeys").EnumerateArray()
                .Single(r => r.GetProperty("Nombre").GetString() == "CalveNiaTestRun");
            Assert.Equal(@"C:\Users\Public\calvenia-test.exe /silent", run.GetProperty("Valor").GetString());
            Assert.Equal(@"HKCU\" + RunKey, run.GetProperty("Ubicacion").GetString());

            var suspicious = t.GetProperty("ProcessAudit").GetProperty("suspiciousProcessesList").EnumerateArray().ToList();
            Assert.Contains(suspicious, p => p.GetProperty("Pid").GetInt32() == proc.Id && p.GetProperty("Ruta").GetString() == sleeper);
            var binaries = t.GetProperty("BinaryAudit").GetProperty("binaries").EnumerateArray().ToList();
            var bin = binaries.Single(b => b.GetProperty("Ruta").GetString() == sleeper);
            Assert.Equal(sleeperHash, bin.GetProperty("Sha256").GetString());
            Assert.False(bin.GetProperty("Alerta").GetBoolean());

            // Each finding type takes its penalty once (Program.RunCliAsync); offline the verdict carries that score.
            bool firewallOn = t.GetProperty("Network").GetProperty("FirewallActivo").GetBoolean();
            int expected = Math.Max(0, 100 - 35 - (firewallOn ? 0 : 15) - 20 - (binaries.Any(b => b.GetProperty("Alerta").GetBoolean()) ? 30 : 0));
            Assert.Equal(expected, report.GetProperty("verdict").GetProperty("Score").GetInt32());
        }
        finally
        {
            proc.Kill();
            using (var k = Registry.LocalMachine.CreateSubKey(KbdClass))
            {
                if (oldFilters != null) k.SetValue("UpperFilters", oldFilters, RegistryValueKind.MultiString);
                else k.DeleteValue("UpperFilters", false);
            }
            Registry.CurrentUser.DeleteSubKeyTree(WebcamApp, false);
            using (var k = Registry.CurrentUser.CreateSubKey(RunKey)) k.DeleteValue("CalveNiaTestRun", false);
        }
    }

    [Fact]
    public void CliWithoutConsent_NoAnswer_ExitsOneWithoutReport()
    {
        Lab.Require();
        string work = Lab.NewDir(), consent = Path.Combine(Lab.Home, ".local/share/CalveNia/renleno-consent.json");
        File.Delete(consent);
        var (code, stdout, _) = ProgramRunner.Run("--cli --output r.json", stdin: null, workDir: work);
        Assert.Equal(1, code);
        Assert.Contains("AVISO DE PRIVACIDAD", stdout);
        Assert.False(File.Exists(Path.Combine(work, "r.json")));
        Assert.False(File.Exists(consent));
    }

    [Fact]
    public void AnalyzeBinary_FlagsBlockedHashAndPackedStrings_NotPlainText()
    {
        string dir = Lab.NewDir();
        string plain = Path.Combine(dir, "notas.txt");
        File.WriteAllText(plain, string.Concat(Enumerable.Repeat("Informe mensual de ventas de la oficina central.\n", 200)));
        var random = new byte[256 * 1024];
        new Random(7).NextBytes(random);
        string packed = Path.Combine(dir, "packed.exe");
        File.WriteAllBytes(packed, random.Concat(Encoding.Unicode.GetBytes("sekurlsa::logonpasswords")).Concat(Encoding.ASCII.GetBytes("mimikatz")).ToArray());
        string blocked = Path.Combine(dir, "tool.exe");
        File.WriteAllText(blocked, "MZ tool sin indicadores");
        var policy = new CloudPolicy { HashesBloqueados = new() { Sha256Of(blocked).ToUpperInvariant() } };

        var b = WindowsAuditService.AnalyzeBinary(0, blocked, policy);
        Assert.True(b.HashBloqueado && b.Alerta);

        var p = WindowsAuditService.AnalyzeBinary(0, packed, policy);
        Assert.True(p.Alerta);
        Assert.False(p.HashBloqueado);
        Assert.True(p.Entropia > policy.UmbralEntropia && p.Entropia <= 8);
        Assert.Equal(new[] { "sekurlsa::", "mimikatz" }.OrderBy(s => s), p.CoincidenciasStrings.OrderBy(s => s));

        var t = WindowsAuditService.AnalyzeBinary(0, plain, policy);
        Assert.False(t.Alerta || t.HashBloqueado);
        Assert.Empty(t.CoincidenciasStrings);
        Assert.True(t.Entropia < 5);
        Assert.Equal(Sha256Of(plain), t.Sha256);
    }

    [Fact]
    public void LpeAudit_FindsUnquotedServicePathAndTaskInPublicFolder()
    {
        Lab.Require();
        const string svc = @"SYSTEM\CurrentControlSet\Services\CalveNiaTestSvc";
        string taskDir = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot")!, "System32", "Tasks", "CalveNiaTest");
        Directory.CreateDirectory(taskDir);
        File.WriteAllText(Path.Combine(taskDir, "PublicUpdater"),
            """
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Actions Context="Author"><Exec><Command>C:\Users\Public\CalveNiaTest\upd.exe</Command><Arguments>/quiet</Arguments></Exec></Actions>
            </Task>
            """, Encoding.Unicode);
        using (var k = Registry.LocalMachine.CreateSubKey(svc))
        {
            k.SetValue("Type", 0x10, RegistryValueKind.DWord);
            k.SetValue("ObjectName", "LocalSystem");
            k.SetValue("ImagePath", @"C:\Program Files\CalveNia Test\svc.exe -k run");
        }
        try
        {
            var findings = PrivilegeEscalationAuditService.AuditWindowsLpeVectors(WindowsAuditService.AuditScheduledTasks());
            var unquoted = findings.Single(f => f.Id.Equals("LPE-UNQUOTED-CalveNiaTestSvc", StringComparison.OrdinalIgnoreCase));
            Assert.Equal(@"C:\Program Files\CalveNia Test\svc.exe -k run", unquoted.Target);
            var task = findings.Single(f => f.MitreId == "T1053.005" && f.Vector.Contains(@"\CalveNiaTest\PublicUpdater"));
            Assert.Equal(@"C:\Users\Public\CalveNiaTest\upd.exe /quiet", task.Target);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(svc, false);
            Directory.Delete(taskDir, true);
        }
    }
}
