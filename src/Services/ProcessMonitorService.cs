/*
 * Watches for new processes on Windows and reports those that the shield service blocks or whose
 * command line matches known-abuse signatures. Start first subscribes to the global WMI
 * process-start trace, which runs InspectNewProcess for every new process. If that subscription
 * fails, it falls back to a poll every 2.5 seconds that inspects only new PIDs of selected
 * executables. InspectNewProcess fetches the full command line through Win32_Process and lets
 * ShirudoWindowsService.EvaluateAndEnforce decide first, running AnalyzeCommandLine only when no
 * rule blocked. Findings leave through OnProcessAlert, and Stop tears down whichever mechanism is
 * active.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Management;
using System.Diagnostics;

namespace CalveNia.Services;

/// <summary>
/// Result of AnalyzeCommandLine; the defaults describe a clean command line, so an empty or
/// unmatched input returns this object unchanged.
/// </summary>
public sealed class CommandLineAnalysisResult
{
    public bool IsSuspicious { get; set; } = false;
    public string? DecodedBase64 { get; set; }
    /// <summary>
    /// Holds "NONE", "HIGH" or "CRITICAL" as set by AnalyzeCommandLine.
    /// </summary>
    public string RiskLevel { get; set; } = "NONE";
    /// <summary>
    /// Names of the matched signatures in scan order; the Base64 entry, when present, comes first.
    /// </summary>
    public List<string> MatchedPatterns { get; set; } = new();
    public List<string> MitreIds { get; set; } = new();
    public string Summary { get; set; } = "Sin patrones maliciosos detectados.";
}

public sealed class ProcessMonitorService : IDisposable
{
private ManagementEventWatcher? _wmiWatcher;
    /// <summary>
    /// PIDs already seen by the polling fallback; Start seeds it so that processes already running
    /// are not reported, and each poll prunes it to live PIDs so that a reused PID counts as new
    /// again.
    /// </summary>
    private readonly HashSet<int> _seenPids = new();
    /// <summary>
    /// Created only in polling mode; Stop cancels its token, which ends PollLoopAsync.
    /// </summary>
    private CancellationTokenSource? _pollCts;
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Label of the active mechanism as set by Start and Stop; it reads "Inactivo" before the first
    /// Start.
    /// </summary>
    public string Mode { get; private set; } = "Inactivo";

    /// <summary>
    /// Raised on the WMI event thread or on the polling task rather than the caller's thread, so
    /// handlers must marshal any UI work themselves.
    /// </summary>
    public event Action<ProcessCreationAlert>? OnProcessAlert;

    public void Start()
    {
        // A second Start while running does nothing, which prevents a second watcher or poll loop.
        if (IsRunning) return;
        IsRunning = true;

        try
        {
            // Win32_ProcessStartTrace reports every process start system-wide and normally needs
            // elevation; if subscribing fails, control goes to the polling fallback.
            var query = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
            _wmiWatcher = new ManagementEventWatcher(query);
            // Exceptions in the handler are swallowed so that one malformed event does not stop
            // the watcher; missing properties fall back to PID 0 or an empty name.
            _wmiWatcher.EventArrived += (_, e) =>
            {
                try
                {
                    int pid = Convert.ToInt32(e.NewEvent.Properties["ProcessID"]?.Value ?? 0);
                    int ppid = Convert.ToInt32(e.NewEvent.Properties["ParentProcessID"]?.Value ?? 0);
                    string name = Convert.ToString(e.NewEvent.Properties["ProcessName"]?.Value) ?? "";
                    InspectNewProcess(pid, ppid, name);
                }
                catch { }
            };
            _wmiWatcher.Start();
            Mode = "WMI Event Trace (Global)";
        }
        catch
        {
            // On any failure the partly built watcher is discarded, and the null watcher is what
            // tells the next block to choose polling.
            _wmiWatcher?.Dispose();
            _wmiWatcher = null;
        }

        if (_wmiWatcher == null)
        {
            // No-admin differential poll via .NET Process API
            Mode = "WMI Differential Monitor (asInvoker)";
            // Seeding with the current snapshot means the first poll reports only processes
            // started after Start.
            foreach (var p in Process.GetProcesses()) _seenPids.Add(p.Id);

            _pollCts = new CancellationTokenSource();
            _ = Task.Run(() => PollLoopAsync(_pollCts.Token));
        }
    }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // When Stop cancels, Task.Delay throws OperationCanceledException, which breaks
                // the loop; any other exception is ignored and the loop retries after the next
                // delay.
                await Task.Delay(2500, ct);
                var current = new HashSet<int>();
                foreach (var p in Process.GetProcesses())
                {
                    // Disposes each Process at the end of its iteration, after its Id and
                    // ProcessName have been read.
                    using var owned = p;
                    current.Add(p.Id);
                    // HashSet.Add returns true only for an unseen PID, so each process is
                    // inspected at most once while it lives.
                    if (_seenPids.Add(p.Id))
                    {
                        // New process pid
                        var name = p.ProcessName + ".exe";
                        if (IsHighInterestProcess(name))
                        {
                            // The parent PID is unknown here; passing 0 makes InspectNewProcess
                            // take it from the Win32_Process query instead.
                            InspectNewProcess(p.Id, 0, name);
                        }
                    }
                }
                // Drops the PIDs of exited processes so the set does not grow and a recycled PID
                // is treated as new.
                _seenPids.IntersectWith(current);
            }
            catch (OperationCanceledException) { break; }
            catch { }
        }
    }

    /// <summary>
    /// Used only by the polling path; lowercasing makes the match case-insensitive, so "CMD.EXE"
    /// matches. The WMI path inspects every process without this filter.
    /// </summary>
    private static bool IsHighInterestProcess(string name)
    {
        var n = name.ToLowerInvariant();
        return n is "powershell.exe" or "pwsh.exe" or "wmic.exe" or "curl.exe" or "msdt.exe" 
               or "cmd.exe" or "wscript.exe" or "cscript.exe" or "bcdedit.exe" or "mshta.exe" 
               or "certutil.exe" or "rundll32.exe" or "regsvr32.exe" or "vssadmin.exe" 
               or "bitsadmin.exe" or "whoami.exe";
    }

    private void InspectNewProcess(int pid, int ppid, string name)
    {
        // 1) Query full command line (WMI Event Trace does not provide CommandLine directly)
        var (exePath, cmdLine, parentPidFromWmi) = QueryProcessDetails(pid);
        // A nonzero parent PID from the event wins; 0 is replaced by the Win32_Process value,
        // which is itself 0 if the process has already exited.
        if (ppid == 0) ppid = parentPidFromWmi;

        // ═══════════════════════════════════════════════════════════════════════════════
        // 1) RENLENO SHIRUDO SHIELD ENFORCEMENT (HOT-PATH)
        // ═══════════════════════════════════════════════════════════════════════════════
        var (blocked, rule, parentName) = ShirudoWindowsService.EvaluateAndEnforce(pid, ppid, name, cmdLine);
        // A block needs both the flag and a rule; a blocked result with a null rule falls through
        // to command-line analysis.
        if (blocked && rule != null)
        {
            OnProcessAlert?.Invoke(new ProcessCreationAlert
            {
                Pid = pid,
                ParentPid = ppid,
                ProcessName = name,
                ExecutablePath = exePath,
                CommandLine = cmdLine,
                Nivel = "CRITICAL",
                MitreId = rule.MitreId,
                Motivo = $"[RENLENO SHIRUDO BLOQUEADO EN CALIENTE] Escudo '{rule.Name}' neutralizó '{name}' engendrado por '{parentName}' (PID {ppid}) sin interrumpir el servicio principal."
            });
            // Returning here skips signature analysis, so a blocked process produces one CRITICAL
            // alert rather than two.
            return;
        }

        // 2) Command line analysis
        var analysis = AnalyzeCommandLine(cmdLine);

        // Only suspicious results raise an alert; a clean command line, including an empty one
        // from an exited process, produces nothing.
        if (analysis.IsSuspicious)
        {
            OnProcessAlert?.Invoke(new ProcessCreationAlert
            {
                Pid = pid,
                ParentPid = ppid,
                ProcessName = name,
                ExecutablePath = exePath,
                CommandLine = cmdLine,
                DecodedPayload = analysis.DecodedBase64,
                Nivel = analysis.RiskLevel,
                MitreId = string.Join(", ", analysis.MitreIds),
                Motivo = analysis.Summary
            });
        }
    }

    /// <summary>
    /// Returns the first matching Win32_Process row, or empty strings and PID 0 when the process is
    /// gone or the query fails; the PID is an int, so only digits are interpolated into the WQL.
    /// </summary>
    public static (string Exe, string CommandLine, int ParentPid) QueryProcessDetails(int pid)
    {
        try
        {
            var query = $"SELECT ExecutablePath, CommandLine, ParentProcessId FROM Win32_Process WHERE ProcessId = {pid}";
            using var searcher = new ManagementObjectSearcher(query);
            using var results = searcher.Get();
            foreach (ManagementObject mo in results)
            {
                // Disposes the row once its three values have been copied out.
                using var row = mo;
                var exe = Convert.ToString(mo["ExecutablePath"]) ?? "";
                var cmd = Convert.ToString(mo["CommandLine"]) ?? "";
                var ppid = Convert.ToInt32(mo["ParentProcessId"] ?? 0);
                return (exe, cmd, ppid);
            }
        }
        catch { }
        return ("", "", 0);
    }

    /// <summary>
    /// Static, so it can run without a monitor instance. It scans the command line, plus any
    /// decoded -enc payload, for fixed lowercase substrings.
    /// </summary>
    public static CommandLineAnalysisResult AnalyzeCommandLine(string command)
    {
        var result = new CommandLineAnalysisResult();
        if (string.IsNullOrWhiteSpace(command)) return result;

        var scanned = command;

        // Extract and decode Base64 payloads
        var b64Match = Regex.Match(command, @"(?:-enc|-encodedcommand|-e)\s+([A-Za-z0-9+/=]{16,})", RegexOptions.IgnoreCase);
        if (b64Match.Success)
        {
            try
            {
                // Invalid Base64 throws and is swallowed, so the command is scanned as it stands.
                var bytes = Convert.FromBase64String(b64Match.Groups[1].Value);
                // Encoded PowerShell commands are UTF-16LE, so decoding as Unicode turns, for
                // example, bytes 0x49 0x00 into "I".
                var decoded = Encoding.Unicode.GetString(bytes); // Windows UTF-16LE
                if (!string.IsNullOrWhiteSpace(decoded))
                {
                    result.DecodedBase64 = decoded;
                    // Appending rather than replacing lets a signature match in either the visible
                    // arguments or the decoded script.
                    scanned = scanned + "\n" + decoded;
                    result.MatchedPatterns.Add("PowerShell Base64 EncodedCommand");
                    result.MitreIds.Add("T1059.001");
                }
            }
            catch { }
        }

        // Lowercasing both parts lets the lowercase patterns below match whatever casing the
        // command used.
        var lower = scanned.ToLowerInvariant();

        // Known malware / LOLBin signatures & MITRE mappings
        var signatures = new[]
        {
            // Ransomware (T1490)
            (Pattern: "vssadmin delete shadows", Name: "Destrucción de Shadow Copies (Ransomware)", Mitre: "T1490", Risk: "CRITICAL"),
            (Pattern: "wbadmin delete catalog", Name: "Borrado de catálogo de respaldos", Mitre: "T1490", Risk: "CRITICAL"),
            (Pattern: "bcdedit /set {default} recoveryenabled no", Name: "Desactivación de recuperación Windows", Mitre: "T1490", Risk: "CRITICAL"),
            // Offensive PowerShell (T1059.001)
            (Pattern: "-ep bypass", Name: "Bypass de política de ejecución PowerShell", Mitre: "T1059.001", Risk: "HIGH"),
            (Pattern: "-w hidden", Name: "Ejecución oculta de PowerShell", Mitre: "T1564.003", Risk: "HIGH"),
            (Pattern: "invoke-expression", Name: "Ejecución dinámica en memoria (IEX)", Mitre: "T1059.001", Risk: "HIGH"),
            (Pattern: "frombase64string", Name: "Decodificación Base64 en memoria", Mitre: "T1027", Risk: "HIGH"),
            // LOLBins & Fileless (T1218)
            (Pattern: "certutil -urlcache", Name: "Descarga remota vía Certutil LOLBin", Mitre: "T1105", Risk: "HIGH"),
            (Pattern: "mshta http", Name: "Ejecución remota vía MSHTA", Mitre: "T1218.005", Risk: "CRITICAL"),
            (Pattern: "regsvr32 /s /n /u /i:http", Name: "Squiblydoo Regsvr32 remoto", Mitre: "T1218.010", Risk: "CRITICAL"),
            // Credential Dumping (T1003)
            (Pattern: "mimikatz", Name: "Herramienta de volcado de credenciales", Mitre: "T1003", Risk: "CRITICAL"),
            (Pattern: "sekurlsa", Name: "Lectura de credenciales LSASS", Mitre: "T1003.001", Risk: "CRITICAL")
        };

        string bestRisk = "NONE";
        // Every signature is tested, so one command can collect several names; technique IDs are
        // de-duplicated, but names are not.
        foreach (var sig in signatures)
        {
            if (lower.Contains(sig.Pattern))
            {
                result.MatchedPatterns.Add(sig.Name);
                if (!result.MitreIds.Contains(sig.Mitre)) result.MitreIds.Add(sig.Mitre);
                
                // Keeps the highest risk seen: CRITICAL always wins, and HIGH replaces only NONE
                // or HIGH. For example, "-ep bypass" then "sekurlsa" gives CRITICAL, and the
                // reverse order also gives CRITICAL.
                if (sig.Risk == "CRITICAL" || (sig.Risk == "HIGH" && bestRisk != "CRITICAL"))
                    bestRisk = sig.Risk;
            }
        }

        if (result.MatchedPatterns.Count > 0)
        {
            result.IsSuspicious = true;
            // bestRisk stays "NONE" when only the Base64 decode matched, so that case is rated
            // HIGH.
            result.RiskLevel = bestRisk == "NONE" ? "HIGH" : bestRisk;
            result.Summary = "LOLBin / Comando sospechoso detectado: " + string.Join("; ", result.MatchedPatterns.Distinct()) + ".";
        }

        return result;
    }

    /// <summary>
    /// Can run more than once or before Start; each step tolerates a missing watcher or token
    /// source and swallows errors.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        Mode = "Detenido";
        try { _wmiWatcher?.Stop(); _wmiWatcher?.Dispose(); } catch { }
        _wmiWatcher = null;
        try 
        { 
            // Cancelling ends PollLoopAsync at its next delay or loop check.
            _pollCts?.Cancel(); 
            _pollCts?.Dispose(); 
        } catch { }
        _pollCts = null;
    }

    /// <summary>
    /// Dispose only stops monitoring; a later Start would create a new watcher or poll loop.
    /// </summary>
    public void Dispose() => Stop();
}
