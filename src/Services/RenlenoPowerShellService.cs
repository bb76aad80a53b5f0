/*
 * Runs PowerShell commands after screening them with regex guardrails, and appends a JSON-line
 * audit record for every command that gets past the screen. ExecuteVerifiedCommandAsync calls
 * EvaluateCommand first. A blocked command returns at once with exit code -1. Otherwise the
 * command runs either as a hidden child process with redirected output, or through a UAC runas
 * launch that writes its output to temporary files. Both paths use a 35 second timeout, truncate
 * output, and report -2 on timeout or 1223 when elevation is declined. The caller then stamps the
 * measured duration and logs the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalveNia.Services
{
    /// <summary>
    /// Servicio para ejecutar comandos de PowerShell verificados.
    /// Incluye guardrails de seguridad, escalado UAC y registro auditable local.
    /// </summary>
    public static class RenlenoPowerShellService
    {
        /// <summary>
        /// This per-user local app data folder holds both the audit log and the elevated run's temp
        /// files, and each writer creates it first.
        /// </summary>
        private static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");
        private static readonly string AuditLogPath = Path.Combine(AppDataDir, "owner-ps-audit.jsonl");

        /// <summary>
        /// Each pattern is matched case-insensitively against the trimmed command. The first match
        /// supplies the reason, so this order decides which reason is reported when several
        /// patterns match.
        /// </summary>
        private static readonly (string Pattern, string Reason)[] BlockedPatterns = new[]
        {
            ("format-volume|clear-disk|initialize-disk", "Operación destructiva de formateo de disco bloqueada."),
            ("remove-item\\s+(?=.*(-recurse|-r))(?=.*([a-z]:\\\\\\*|[a-z]:\\\\windows|[a-z]:\\\\users\\s*$))", "Borrado masivo recursivo de directorios críticos bloqueado."),
            ("vssadmin\\s+delete\\s+shadows|wbadmin\\s+delete", "Eliminación de copias de sombra / respaldos bloqueada."),
            ("(invoke-webrequest|iwr|curl|wget).*\\|.*(invoke-expression|iex)", "Descarga y ejecución directa en memoria desde internet bloqueada."),
            ("set-mppreference\\s+.*-disablerealtimemonitoring\\s+\\$true", "Desactivación de Windows Defender bloqueada por seguridad."),
            ("netsh\\s+advfirewall\\s+set\\s+allprofiles\\s+state\\s+off", "Apagado global del Firewall de Windows bloqueado."),
            ("reg\\s+save\\s+hklm\\\\(sam|security|system)", "Extracción de colmenas de credenciales SAM/SECURITY bloqueada.")
        };

        /// <summary>
        /// Evalúa un comando contra los guardrails de seguridad. 
        /// Retorna veredicto de permiso, nivel de impacto y sugerencia de elevación.
        /// </summary>
        public static PowerShellGuardrailVerdict EvaluateCommand(string command)
        {
            // Null becomes empty, and whitespace-only input is returned as blocked, so an empty
            // command never gets an Allowed verdict.
            var cmd = (command ?? "").Trim();
            if (string.IsNullOrWhiteSpace(cmd))
            {
                return new PowerShellGuardrailVerdict
                {
                    Allowed = false,
                    Impact = "BLOCKED_DESTRUCTIVE",
                    Reason = "El comando está vacío."
                };
            }

            // 1. Guardrail estricto: Comandos destructivos o fatales -> BLOQUEO TOTAL
            foreach (var (pattern, reason) in BlockedPatterns)
            {
                // IsMatch succeeds anywhere in the text, so a blocked fragment inside a longer
                // pipeline blocks the whole command.
                if (Regex.IsMatch(cmd, pattern, RegexOptions.IgnoreCase))
                {
                    return new PowerShellGuardrailVerdict
                    {
                        Allowed = false,
                        Impact = "BLOCKED_DESTRUCTIVE",
                        Reason = reason
                    };
                }
            }

            // 2. Análisis de Impacto y Necesidad de Elevación UAC
            var mutationPattern = @"\b(Set-|Remove-|Stop-Process|Stop-Service|Restart-Service|Disable-|Enable-|New-NetFirewallRule|icacls|netsh|reg\s+delete|reg\s+add|sc\.exe)\b";
            // Example: 'Get-Service' matches neither pattern and is READ_ONLY, while 'Stop-Service
            // Spooler' matches both, giving SYSTEM_CHANGE with SuggestElevation true.
            var isMutation = Regex.IsMatch(cmd, mutationPattern, RegexOptions.IgnoreCase);

            // HKLM counts only when a colon follows, as in the provider path 'HKLM:\...'. So 'reg
            // add HKLM\...' gets no elevation hint from this term.
            var elevationPattern = @"\b(HKLM(?=:)|LocalMachine|New-NetFirewallRule|netsh\s+advfirewall|Stop-Service|Set-Service|icacls|System32|ProgramData)\b";
            var requiresElevation = Regex.IsMatch(cmd, elevationPattern, RegexOptions.IgnoreCase);

            // The verdict only advises elevation. ExecuteVerifiedCommandAsync takes the caller's
            // elevateUac flag and never reads SuggestElevation.
            return new PowerShellGuardrailVerdict
            {
                Allowed = true,
                Impact = isMutation ? "SYSTEM_CHANGE" : "READ_ONLY",
                SuggestElevation = requiresElevation,
                Reason = isMutation
                    ? (requiresElevation ? "Modificación defensiva del sistema (se recomienda elevación UAC de Administrador)." : "Acción de remediación sobre sesión de usuario.")
                    : "Consulta de diagnóstico de solo lectura."
            };
        }

        /// <summary>
        /// Ejecuta el comando de forma segura. Elevará UAC si elevateUac es true.
        /// </summary>
        public static async Task<PowerShellExecutionResult> ExecuteVerifiedCommandAsync(string command, bool elevateUac, string authMethod)
        {
            // The guardrail runs again here, so a caller that skipped EvaluateCommand still cannot
            // run a blocked command.
            var verdict = EvaluateCommand(command);
            if (!verdict.Allowed)
            {
                // A blocked command returns before the stopwatch and the audit log run, so it
                // leaves no audit entry and keeps the default DurationMs.
                return new PowerShellExecutionResult
                {
                    Ok = false,
                    ExitCode = -1,
                    Command = command,
                    StdErr = "[GUARDRAIL BLOQUEADO] " + verdict.Reason,
                    AuthMethod = authMethod
                };
            }

            // The measured span covers process startup and the wait for exit on either path.
            var sw = Stopwatch.StartNew();
            PowerShellExecutionResult res;

            if (elevateUac)
            {
                res = await RunElevatedPowerShellAsync(command, authMethod);
            }
            else
            {
                res = await RunStandardPowerShellAsync(command, authMethod);
            }

            sw.Stop();
            res.DurationMs = sw.ElapsedMilliseconds;
            // Timeouts and a declined UAC prompt come back as results rather than exceptions, so
            // they are audited too. Other launch exceptions skip this line.
            AppendAuditLog(res);
            return res;
        }

        private static async Task<PowerShellExecutionResult> RunStandardPowerShellAsync(string command, string authMethod)
        {
            // The prefix makes PowerShell emit UTF-8, which matches the UTF-8 decoding of the
            // redirected streams. -EncodedCommand expects Base64 of UTF-16LE text, which
            // Encoding.Unicode produces, so quotes inside the command need no escaping.
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes($"[Console]::OutputEncoding = [System.Text.Encoding]::UTF8; {command}"));
            var arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}";

            using var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = arguments,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    CreateNoWindow = true
                }
            };

            proc.Start();

            // Both stream reads start before the wait, so a full stdout or stderr pipe buffer
            // cannot stall the child while this method waits for it to exit.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(35));
            var outTask = proc.StandardOutput.ReadToEndAsync(cts.Token);
            var errTask = proc.StandardError.ReadToEndAsync(cts.Token);

            try
            {
                await proc.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) ends the whole process tree. The pending reads are abandoned and the
                // result carries exit code -2.
                try { proc.Kill(true); } catch { }
                return new PowerShellExecutionResult { Ok = false, ExitCode = -2, Command = command, StdErr = "Tiempo máximo de ejecución (35s) agotado.", AuthMethod = authMethod };
            }

            var stdout = (await outTask).Trim();
            var stderr = (await errTask).Trim();

            // Ok needs a zero exit code and empty stderr, so a command that exits 0 but writes
            // warnings to stderr is reported as not Ok.
            return new PowerShellExecutionResult
            {
                Ok = proc.ExitCode == 0 && string.IsNullOrWhiteSpace(stderr),
                ExitCode = proc.ExitCode,
                RanElevated = false,
                Command = command,
                StdOut = Truncate(stdout, 8000),
                StdErr = Truncate(stderr, 4000),
                AuthMethod = authMethod
            };
        }

        /// <summary>
        /// With UseShellExecute and runas the streams cannot be redirected. Instead, the wrapper
        /// script writes to files that this method reads back and then deletes.
        /// </summary>
        private static async Task<PowerShellExecutionResult> RunElevatedPowerShellAsync(string command, string authMethod)
        {
            Directory.CreateDirectory(AppDataDir);
            // Eight hex characters of a new GUID give each elevated run its own pair of file
            // names.
            var tempId = Guid.NewGuid().ToString("N").Substring(0, 8);
            var outFile = Path.Combine(AppDataDir, $"ps-out-{tempId}.txt");
            var errFile = Path.Combine(AppDataDir, $"ps-err-{tempId}.txt");

            // Script a ejecutar: redirige la salida y los errores a archivos temporales
            var psScript = $@"$ErrorActionPreference = 'Continue'; " +
                           $"try {{ $({command}) | Out-String -Width 160 | Out-File -FilePath '{outFile.Replace("'", "''")}' -Encoding utf8 }} " +
                           $"catch {{ $_.Exception.Message | Out-File -FilePath '{errFile.Replace("'", "''")}' -Encoding utf8; exit 1 }}";

            // Single quotes in the paths are doubled because the paths sit in single-quoted
            // PowerShell strings. The command goes inside $( ) unchanged. Its output is formatted
            // at 160 columns, and only a terminating error reaches the catch, which writes the
            // message and exits 1.
            var encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(psScript));
            var arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encodedCommand}";

                // Win32 error 1223 from Process.Start means the UAC prompt was declined and is
                // caught below. Other launch failures propagate to the caller.
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = arguments,
                        UseShellExecute = true,
                        Verb = "runas", // Solicita al usuario la elevación UAC
                        WindowStyle = ProcessWindowStyle.Hidden
                    };

                // A null process is reported as a failed launch with exit code -1, before any temp
                // file could have been written.
                using var proc = Process.Start(psi);
                if (proc == null)
                    return new PowerShellExecutionResult { Ok = false, ExitCode = -1, Command = command, StdErr = "No se pudo iniciar PowerShell elevado.", AuthMethod = authMethod };

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(35));
                try
                {
                    await proc.WaitForExitAsync(cts.Token);
                }
                catch (OperationCanceledException)
                {
                    try { proc.Kill(true); } catch { }
                    // Temp files are removed on timeout as well, so no partial output is left in
                    // the app data folder.
                    TryDelete(outFile);
                    TryDelete(errFile);
                    return new PowerShellExecutionResult { Ok = false, ExitCode = -2, RanElevated = true, Command = command, StdErr = "Tiempo máximo de ejecución (35s) agotado.", AuthMethod = authMethod + " + UAC" };
                }

                // A missing file means that stream produced nothing, so it reads as empty.
                string stdout = File.Exists(outFile) ? (await File.ReadAllTextAsync(outFile)).Trim() : "";
                string stderr = File.Exists(errFile) ? (await File.ReadAllTextAsync(errFile)).Trim() : "";

                TryDelete(outFile);
                TryDelete(errFile);

                // The Ok rule matches the standard path. The ' + UAC' suffix on AuthMethod lets
                // audit entries show elevated runs.
                return new PowerShellExecutionResult
                {
                    Ok = proc.ExitCode == 0 && string.IsNullOrWhiteSpace(stderr),
                    ExitCode = proc.ExitCode,
                    RanElevated = true,
                    Command = command,
                    StdOut = Truncate(stdout, 8000),
                    StdErr = Truncate(stderr, 4000),
                    AuthMethod = authMethod + " + UAC"
                };
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                TryDelete(outFile);
                TryDelete(errFile);
                // RanElevated is true here but AuthMethod has no ' + UAC' suffix, so the audit
                // entry shows an elevation attempt with exit code 1223.
                return new PowerShellExecutionResult
                {
                    Ok = false,
                    ExitCode = 1223,
                    RanElevated = true,
                    Command = command,
                    StdErr = "Elevación UAC cancelada por el usuario.",
                    AuthMethod = authMethod
                };
            }
        }

        /// <summary>
        /// Writes one JSON object per line with a round-trip UTC timestamp. Only metadata and the
        /// command text are stored, not output. Any failure is swallowed so logging never changes
        /// the returned result.
        /// </summary>
        private static void AppendAuditLog(PowerShellExecutionResult res)
        {
            try
            {
                Directory.CreateDirectory(AppDataDir);
                var entry = JsonSerializer.Serialize(new
                {
                    timestamp = DateTime.UtcNow.ToString("O"),
                    user = Environment.UserName,
                    authMethod = res.AuthMethod,
                    elevated = res.RanElevated,
                    exitCode = res.ExitCode,
                    durationMs = res.DurationMs,
                    command = res.Command
                });
                File.AppendAllText(AuditLogPath, entry + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Example: 9000 characters with max 8000 keep the first 8000 and add the marker, so the
        /// result exceeds max by the marker's length.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (s.Length > max)
                return s.Substring(0, max) + "\n...[salida truncada]";
            return s;
        }

        /// <summary>
        /// Used for the temp output files. Missing files and delete errors are ignored, so cleanup
        /// never throws.
        /// </summary>
        private static void TryDelete(string p)
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }
}
