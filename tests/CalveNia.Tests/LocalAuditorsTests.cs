using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>
/// The three paid auditors (audit_usb_forensics, audit_local_web_folder, audit_local_server), called
/// behind the page's paid-plan gate.
/// </summary>
public class LocalAuditorsTests
{
    /// <summary>Runs the body against an event log folder of its own, inside the lab's (Mono reads MONO_EVENTLOG_TYPE on each call).</summary>
    private static async Task WithEventLog(Func<Task> body)
    {
        Lab.Require();
        string? labEventLogType = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE");
        string root = labEventLogType != null && labEventLogType.StartsWith("local:") ? labEventLogType.Substring(6) : Path.GetTempPath();
        string dir = Path.Combine(root, "test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
        try
        {
            foreach (var (source, log) in new[] { ("Microsoft-Windows-Security-Auditing", "Security"), ("Service Control Manager", "System") })
                EventLog.CreateEventSource(new EventSourceCreationData(source, log));
            await body();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", labEventLogType);
            Directory.Delete(dir, true);
        }
    }

    /// <summary>Writes an event with its insertion strings in the positions Windows' template gives them.</summary>
    private static void WriteEvent(string log, string source, long instanceId, EventLogEntryType type, params string[] data)
    {
        using var l = new EventLog(log) { Source = source };
        l.WriteEvent(new EventInstance(instanceId, 0, type), data);
    }

    [Fact]
    public Task Forensics_FindsFailedLogonsAndNewService() => WithEventLog(async () =>
    {
        for (int i = 0; i < 6; i++)
            WriteEvent("Security", "Microsoft-Windows-Security-Auditing", 4625, EventLogEntryType.FailureAudit,
                "S-1-0-0", "-", "-", "0x0", "S-1-0-0", "admin", "PC-LAB", "0xc000006d", "%%2313", "0xc000006a", "3",
                "NtLmSsp ", "NTLM", "ATTACKER", "-", "-", "0", "0x0", "-", "192.168.77.66", "51234");
        // Service Control Manager logs 7045 with the informational severity bits (0x40001B85).
        WriteEvent("System", "Service Control Manager", 0x40001B85, EventLogEntryType.Information,
            "UpdaterSvc", @"C:\Users\Public\upd.exe", "user mode service", "auto start", "LocalSystem");

        var report = await WindowsEventForensicsService.RunForensicsAuditAsync();

        Assert.True(report.Ok, report.Summary);
        Assert.Equal(7, report.EventsReviewed);
        Assert.Equal(6, report.FailedLogonsByAccount[@"PC-LAB\admin"]);
        var brute = Assert.Single(report.Findings, f => f.Category.Contains("4625"));
        Assert.Equal("HIGH", brute.Severity);
        Assert.Contains("192.168.77.66", brute.Detail);
        var service = Assert.Single(report.Findings, f => f.Category.Contains("7045"));
        Assert.Equal("CRITICAL", service.Severity);
        Assert.Contains("UpdaterSvc", service.Title);
        Assert.Contains("2 indicio(s)", report.Summary);
    });

    [Fact]
    public Task Forensics_EmptyLogsGiveNoFindings() => WithEventLog(async () =>
    {
        var report = await WindowsEventForensicsService.RunForensicsAuditAsync();

        Assert.True(report.Ok);
        Assert.Equal(new[] { "Security", "System" }, report.LogsRead);
        Assert.Empty(report.Findings);
        Assert.StartsWith("Sin indicios de intrusión", report.Summary);
    });

    [Fact]
    public async Task WebFolder_FindsCommittedEnvKeyDebugAndWebShell()
    {
        string dir = Lab.NewDir();
        File.WriteAllText(Path.Combine(dir, "index.php"), "<?php require 'config.php'; echo 'Tienda'; ?>");
        File.WriteAllText(Path.Combine(dir, ".env"), "APP_NAME=Tienda\nAPP_DEBUG=true\nAPP_KEY=base64:bGFiLWtleS1mb3ItY2FsdmVuaWEtdGVzdHM=\n");
        File.WriteAllText(Path.Combine(dir, ".gitignore"), "vendor/\n");
        Directory.CreateDirectory(Path.Combine(dir, "uploads"));
        File.WriteAllText(Path.Combine(dir, "uploads", "avatar.php"), "<?php if (isset($_GET['c'])) { system($_GET['c']); } ?>");
        // A prepared statement is the safe form, not an injection.
        File.WriteAllText(Path.Combine(dir, "login.php"), "<?php $stmt = $pdo->prepare('SELECT id FROM u WHERE email = ?'); $stmt->execute([$_POST['email']]); ?>");

        var report = await LocalWebFolderAuditorService.AuditLocalWebFolderAsync(dir);
        Assert.DoesNotContain(report.Findings, f => f.Category == "Inyección (T1190)");

        Assert.True(report.Ok);
        Assert.Equal("php_apache", report.DetectedPlatformKey);
        var secret = Assert.Single(report.Findings, f => f.Category == "Secretos expuestos");
        Assert.Equal("CRITICAL", secret.Severity);
        Assert.Contains("APP_KEY", secret.Detail);
        Assert.Contains(".gitignore", secret.Detail);
        Assert.Contains(report.Findings, f => f.Category == "Modo depuración activo" && f.Title.Contains("APP_DEBUG=true"));
        Assert.Contains(report.Findings, f => f.Severity == "CRITICAL" && f.Title.Contains("PHP WebShell") && f.Title.Contains("uploads/avatar.php"));
        Assert.Contains(report.Findings, f => f.Title.Contains(".htaccess"));
        Assert.True(report.Score < 50, $"score {report.Score}");
    }

    [Fact]
    public async Task WebFolder_CleanSiteScores100()
    {
        string dir = Lab.NewDir();
        File.WriteAllText(Path.Combine(dir, "index.html"), "<!doctype html><title>Hola</title><link rel=stylesheet href=site.css><h1>Hola</h1>");
        File.WriteAllText(Path.Combine(dir, "site.css"), "h1 { color: #333 }");

        var report = await LocalWebFolderAuditorService.AuditLocalWebFolderAsync(dir);

        Assert.Equal("html_static", report.DetectedPlatformKey);
        Assert.Equal(2, report.FilesScanned);
        Assert.Empty(report.Findings);
        Assert.Equal(100, report.Score);
    }

    [Fact]
    public async Task WebFolder_FindsOpenFirebaseRules()
    {
        string dir = Lab.NewDir();
        File.WriteAllText(Path.Combine(dir, "firebase.json"), """{"hosting":{"public":"public"},"firestore":{"rules":"firestore.rules"}}""");
        File.WriteAllText(Path.Combine(dir, "firestore.rules"), "rules_version = '2';\nservice cloud.firestore {\n match /databases/{db}/documents {\n  match /{doc=**} { allow read, write: if true; }\n }\n}");

        var report = await LocalWebFolderAuditorService.AuditLocalWebFolderAsync(dir);

        Assert.Equal("firebase", report.DetectedPlatformKey);
        Assert.Contains(report.Findings, f => f.Category == "Reglas de Firebase abiertas" && f.Severity == "CRITICAL");
    }

    [Fact]
    public async Task LocalServer_ReportsDatabaseOpenOnAllAddressesAndLabFirewall()
    {
        Lab.Require();
        var listener = new TcpListener(IPAddress.Any, 3306);
        listener.Start();
        try
        {
            var report = await LocalServerAuditorService.AuditLocalServerAsync();

            var db = Assert.Single(report.ListeningServices, s => s.Port == 3306);
            Assert.Equal("Todas las interfaces", db.Exposure);
            Assert.Contains(report.Findings, f => f.Severity == "CRITICAL" && f.Title.Contains("MySQL") && f.Title.Contains("3306"));

            using var fw = JsonDocument.Parse(File.ReadAllText(Path.Combine(Lab.Data, "firewall.json")));
            bool allOn = fw.RootElement.EnumerateObject().All(p => p.Value.GetString() == "ON");
            Assert.Equal(allOn, report.FirewallActive);
            Assert.Equal(!allOn, report.Findings.Any(f => f.Category == "Firewall" && f.Detail == report.FirewallDetail));
            Assert.Contains(allOn ? "ACTIVADO" : "DESACTIVADO", report.FirewallDetail);
            Assert.True(report.Score <= 75, $"score {report.Score}");
        }
        finally { listener.Stop(); }
    }
}
