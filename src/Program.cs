/*
 * Parses the command-line flags and dispatches to exactly one mode, checked in this order: an MCP
 * stdio server for --mcp, a single remediation for --remediate with a value, a headless audit that
 * writes JSON for --cli, and otherwise the WinForms window after a privacy consent check. The CLI
 * path fetches a policy, runs the local audits with it, derives a heuristic score, sends the
 * telemetry for a verdict and writes payload plus verdict to a file. Flags match
 * case-insensitively, and a valued flag takes the argument right after it.
 */
using System.Text.Json;
using CalveNia.Models;
using CalveNia.Services;
using CalveNia.Mcp;

namespace CalveNia;

static class Program
{
    /// <summary>
    /// WinForms needs STAThread, so Main stays synchronous and blocks on the async paths with
    /// GetAwaiter().GetResult(), which rethrows the original exception rather than an
    /// AggregateException.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Checked first, so --mcp wins over every other flag on the same command line.
        if (args.Contains("--mcp", StringComparer.OrdinalIgnoreCase))
        {
            return RenlenoMcpServer.RunStdioAsync().GetAwaiter().GetResult();
        }

        // Despacho directo de remediación (uso programático)
        string? remediateId = GetArgValue(args, "--remediate");
        if (!string.IsNullOrWhiteSpace(remediateId))
        {
            // The plan hash is forwarded as given and is null when --plan-sha256 is absent or is
            // the last argument.
            return RemediationService.ExecuteRemediationFromCli(remediateId, GetArgValue(args, "--plan-sha256"));
        }

        bool cliMode = args.Contains("--cli", StringComparer.OrdinalIgnoreCase);
        bool offline = args.Contains("--offline", StringComparer.OrdinalIgnoreCase);
        bool startMinimized = args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);
        // Starting minimized implies acceptance, so a minimized start never shows the consent
        // dialog.
        bool acceptPrivacy = args.Contains("--accept-privacy", StringComparer.OrdinalIgnoreCase) || startMinimized;
        string outputFile = GetArgValue(args, "--output") ?? "renleno-report.json";
        string cloudUrl = GetArgValue(args, "--cloud-url") ?? "https://sentinel-cloud.example/escanerPolicyWebhook";
        string? agentKey = GetArgValue(args, "--agent-key");

        if (cliMode)
        {
            return RunCliAsync(offline, acceptPrivacy, outputFile, cloudUrl, agentKey).GetAwaiter().GetResult();
        }

        ApplicationConfiguration.Initialize();

        // Prompt de encendido del protocolo LFPDPPP (Aceptación Informada y Expresa / Afirmativa)
        if (!offline && !File.Exists(WindowsAuditService.ConsentFile) && !acceptPrivacy)
        {
            // The dialog appears only when online, no consent file exists yet and acceptance was
            // not given by flag.
            var result = MessageBox.Show(
                "AVISO DE PRIVACIDAD — RENLENO SECURITY SENTINEL v9.6\n\n" +
                "Este programa analiza procesos, drivers, red local y metadatos técnicos (SHA-256 y entropía) para proteger tu equipo.\n" +
                "• NO sube documentos personales, fotos ni contraseñas.\n" +
                "• Retención máxima de reportes en la nube: 30 días (LFPDPPP).\n\n" +
                "¿Autorizas iniciar RENLENO Security Sentinel?",
                "Consentimiento de Privacidad — NorreRo",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);

            if (result != DialogResult.Yes)
            {
                // Declining exits with code 1 without recording consent, so the dialog returns on
                // the next start.
                return 1;
            }
            // Recording consent creates the state that lets later starts skip the dialog.
            WindowsAuditService.EnsurePrivacyConsent(true);
        }

        Application.Run(new MainForm(cloudUrl, agentKey, offline, startMinimized));
        return 0;
    }

    private static async Task<int> RunCliAsync(bool offline, bool acceptPrivacy, string outputFile, string cloudUrl, string? agentKey)
    {
        if (!offline)
        {
            // The CLI has no dialog; if consent is not obtained the run ends with code 1 before
            // any cloud call.
            if (!WindowsAuditService.EnsurePrivacyConsent(acceptPrivacy))
            {
                return 1;
            }
        }

        var cloud = new CloudSyncService(cloudUrl, agentKey);
        // The policy is fetched before the audits because the keyboard-driver and process audits
        // take it as input.
        var policy = await cloud.FetchPolicyAsync(offline);

        var (hasWebcam, webcamDetails) = WindowsAuditService.AuditConsentStore("webcam");
        var (hasMic, micDetails) = WindowsAuditService.AuditConsentStore("microphone");
        var (suspiciousKeyboardDevices, suspiciousKeyboardDrivers) = WindowsAuditService.AuditKeyboardDrivers(policy);
        var networkAudit = NetworkAuditService.AuditLocalNetwork();
        var runKeys = WindowsAuditService.AuditRunKeys();
        var (allProcessesList, suspiciousProcessesList, binaryAuditItems) = WindowsAuditService.AuditProcessesAndBinaries(policy);

        // Each finding subtracts a fixed penalty once, however many items it has; e.g. a
        // suspicious keyboard driver plus a disabled firewall gives 100 - 35 - 15 = 50.
        int heuristicScore = Math.Max(0, 100 -
            (suspiciousKeyboardDrivers.Count > 0 ? 35 : 0) -
            (!networkAudit.FirewallActivo ? 15 : 0) -
            (suspiciousProcessesList.Count > 0 ? 20 : 0) -
            (binaryAuditItems.Any(b => b.Alerta) ? 30 : 0));

        // Anonymous members become JSON keys by name, e.g. hasWebcam; the ARP device list is
        // reduced to its count.
        var telemetryPayload = new
        {
            OfflineMode = offline,
            Source = "windows",
            AgentVersion = "4.0.0-dotnet-cli",
            Timestamp = DateTime.UtcNow.ToString("O"),
            MachineName = Environment.MachineName,
            OsVersion = Environment.OSVersion.VersionString,
            Audit = new
            {
                Webcam = new { hasWebcam, webcamDetails },
                Microphone = new { hasMic, micDetails },
                KeyboardDrivers = new { suspiciousKeyboardDevices, suspiciousKeyboardDrivers }
            },
            Network = new
            {
                networkAudit.IpLocal,
                networkAudit.Gateway,
                networkAudit.ServidoresDns,
                networkAudit.FirewallActivo,
                networkAudit.FirewallDetalle,
                ArpDevicesCount = networkAudit.DispositivosArp.Count
            },
            ListeningPorts = networkAudit.PuertosTcpEscuchando.Select(p => new { puerto = p }).ToList(),
            ProcessAudit = new
            {
                suspiciousProcessesList,
                runKeys
            },
            BinaryAudit = new
            {
                binariosAuditadosCount = binaryAuditItems.Count,
                binaries = binaryAuditItems
            }
        };

        var verdict = await cloud.SendTelemetryForVerdictAsync(telemetryPayload, offline, heuristicScore);
        var currentResults = new
        {
            telemetryPayload,
            verdict
        };

        string jsonOutput = JsonSerializer.Serialize(currentResults, new JsonSerializerOptions { WriteIndented = true });
        // Overwrites any existing file at the output path.
        await File.WriteAllTextAsync(outputFile, jsonOutput);

        return 0;
    }

    private static string? GetArgValue(string[] args, string flag)
    {
        // Stopping at Length - 1 keeps args[i + 1] in range, so a flag given as the last argument
        // yields null and the caller's default; the first match wins.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(flag, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }
}
