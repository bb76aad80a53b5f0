using CalveNia.Models;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalveNia.Services;

/// <summary>
/// Remediación industrial tipo EDR — UAC (runas), registro, procesos, firma digital e inmunidad.
/// </summary>
public static class RemediationService
{
    private static readonly string AppDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");
    private static readonly string ExclusionsPath = Path.Combine(AppDataDir, "exclusions.json");
    private static readonly string RegBackupsPath = Path.Combine(AppDataDir, "Quarantine", "reg-backups.json");
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    public static List<ExclusionEntry> GetExclusions()
    {
        try
        {
            if (!File.Exists(ExclusionsPath)) return new List<ExclusionEntry>();
            return JsonSerializer.Deserialize<List<ExclusionEntry>>(File.ReadAllText(ExclusionsPath), JsonOpts) ?? new();
        }
        catch { return new List<ExclusionEntry>(); }
    }

    public static ExclusionEntry AddExclusion(string label, string path, string signer)
    {
        Directory.CreateDirectory(AppDataDir);
        var list = GetExclusions();
        var normPath = (path ?? "").Trim();
        
        // Evitar duplicados de la misma ruta o etiqueta
        var existing = list.FirstOrDefault(e => (!string.IsNullOrWhiteSpace(normPath) && e.Path.Equals(normPath, StringComparison.OrdinalIgnoreCase)) || e.Label.Equals(label, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;

        var entry = new ExclusionEntry
        {
            Label = label.Trim(),
            Path = normPath,
            Signer = (signer ?? "Aprobado por operador").Trim(),
            AddedAt = DateTime.UtcNow.ToString("O")
        };
        list.Add(entry);
        File.WriteAllText(ExclusionsPath, JsonSerializer.Serialize(list, JsonOpts));

        // Inyectar permiso de excepción inmediato en la caché de escaneos persistente
        if (!string.IsNullOrWhiteSpace(normPath) && File.Exists(normPath))
        {
            try
            {
                ScanCacheService.Record(normPath, new FileInfo(normPath), "user-excluded", true, entry.Signer);
                ScanCacheService.Flush();
            }
            catch { }
        }

        return entry;
    }

    public static List<ExclusionEntry> RemoveExclusion(string id)
    {
        Directory.CreateDirectory(AppDataDir);
        var list = GetExclusions();
        // The clean mark AddExclusion put in the scan cache goes too, so the next folder scan reads the file again.
        foreach (var e in list.Where(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase) && File.Exists(e.Path)))
        {
            ScanCacheService.Record(e.Path, new FileInfo(e.Path), "", false);
            ScanCacheService.Flush();
        }
        list.RemoveAll(e => e.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        File.WriteAllText(ExclusionsPath, JsonSerializer.Serialize(list, JsonOpts));
        return list;
    }

    public static bool IsExcluded(string label, string? path = null)
    {
        var list = GetExclusions();
        return list.Any(e =>
            (!string.IsNullOrWhiteSpace(path) && !string.IsNullOrWhiteSpace(e.Path) && (path.Equals(e.Path, StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith(e.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) ||
            (!string.IsNullOrWhiteSpace(label) && !string.IsNullOrWhiteSpace(e.Label) && label.Equals(e.Label, StringComparison.OrdinalIgnoreCase)));
    }

    public static (bool Valid, string Signer) VerifyDigitalSignature(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return (false, "Archivo no encontrado en disco");

        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            if (!HasValidCodeSigningChain(cert) || !ScanCacheService.VerifyFileSignature(filePath))
                return (false, "Firma digital Authenticode no válida o no confiable");

            var simpleName = cert.GetNameInfo(X509NameType.SimpleName, false);
            if (string.IsNullOrWhiteSpace(simpleName))
                simpleName = cert.Subject;
            
            return (true, simpleName ?? "Firmante verificado");
        }
        catch
        {
            return (false, "Sin firma digital Authenticode");
        }
    }

    public static ResolvedRemediationTarget ResolveTarget(string title, string detail, string? explicitPath, int? explicitPid, List<RunKeyItem> runKeys)
    {
        var resolved = new ResolvedRemediationTarget
        {
            FilePath = !string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath) ? explicitPath : null,
            ProcessId = explicitPid > 0 ? explicitPid : null
        };

        var evidence = $"{title} {detail} {explicitPath}";
        var keywords = ExtractKeywords(title, detail);

        // 1. Resolver desde RunKeys — solo si la palabra clave aparece en el nombre o valor del key,
        //    para evitar resolver el exe equivocado por coincidencia total de palabra en el file path.
        foreach (var rk in runKeys)
        {
            if (rk.Ubicacion.StartsWith("Tarea", StringComparison.OrdinalIgnoreCase))
                continue;

            var keyMatch = keywords.Any(kw =>
                rk.Nombre.Contains(kw, StringComparison.OrdinalIgnoreCase) ||
                rk.Valor.Contains(kw, StringComparison.OrdinalIgnoreCase));
            if (!keyMatch) continue;

            var (hive, path) = ParseRegistryLocation(rk.Ubicacion);
            resolved.RegistryHive = hive;
            resolved.RegistryKeyPath = path;
            resolved.RegistryValueName = rk.Nombre;
            resolved.RegistryValueData = rk.Valor;

            if (!string.IsNullOrWhiteSpace(resolved.FilePath)) break;

            var extractedPath = ExtractExecutableFromCommand(rk.Valor);
            if (!string.IsNullOrWhiteSpace(extractedPath) && File.Exists(extractedPath))
                resolved.FilePath = extractedPath;

            break;
        }

        // 2. Resolver desde texto
        if (string.IsNullOrWhiteSpace(resolved.FilePath))
            resolved.FilePath = ResolvePathFromText(evidence, keywords);

        // 3. Resolver PID por nombre de proceso (coincidencia exacta o subcadena de ≥5 chars,
        //    evita coincidencias por fragmentos cortos tipo "fun").
        if (resolved.ProcessId == null)
        {
            try
            {
                var baseName = !string.IsNullOrWhiteSpace(resolved.FilePath)
                    ? Path.GetFileNameWithoutExtension(resolved.FilePath)
                    : null;

                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        var pName = p.ProcessName;
                        var exactMatch = !string.IsNullOrWhiteSpace(baseName) &&
                            pName.Equals(baseName, StringComparison.OrdinalIgnoreCase);
                        var keywordMatch = keywords.Any(kw =>
                            kw.Length >= 5 && pName.Contains(kw, StringComparison.OrdinalIgnoreCase));

                        if (exactMatch || keywordMatch)
                        {
                            resolved.ProcessId = p.Id;
                            resolved.ProcessName = pName;

                            if (string.IsNullOrWhiteSpace(resolved.FilePath))
                            {
                                try
                                {
                                    var procPath = p.MainModule?.FileName;
                                    if (!string.IsNullOrWhiteSpace(procPath) && File.Exists(procPath))
                                        resolved.FilePath = procPath;
                                }
                                catch { }
                            }
                            break;
                        }
                    }
                    catch { }
                    finally { p.Dispose(); }
                }
            }
            catch { }
        }

        // 4. Validar Firma Digital
        if (!string.IsNullOrWhiteSpace(resolved.FilePath) && File.Exists(resolved.FilePath))
        {
            var (isValid, signer) = VerifyDigitalSignature(resolved.FilePath);
            resolved.IsSigned = isValid;
            resolved.SignerName = signer;
        }

        // 5. Consultar Exclusiones
        resolved.IsExcluded = IsExcluded(title, resolved.FilePath);

        return resolved;
    }

    public static async Task<RemediationResult> ExecuteWithUacAsync(RemediationPlan plan)
    {
        Directory.CreateDirectory(AppDataDir);
        var token = Guid.NewGuid().ToString("N")[..10];
        var planPath = Path.Combine(AppDataDir, $"remediate-plan-{token}.json");
        plan.ResultPath = Path.Combine(AppDataDir, $"remediate-result-{token}.json");

        var planJson = JsonSerializer.Serialize(plan, JsonOpts);
        await File.WriteAllTextAsync(planPath, planJson);

        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe))
                return new RemediationResult { Ok = false, Message = "No se encontró el ejecutable de CalveNia para elevación UAC." };

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                // The elevated process runs the plan only if the file still has this hash.
                Arguments = $"--remediate \"{planPath}\" --plan-sha256 {Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(planJson)))}",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            };

            using var proc = Process.Start(psi);
            if (proc is null)
                return new RemediationResult { Ok = false, Message = "No se pudo iniciar el proceso elevado." };

            await proc.WaitForExitAsync();

            if (File.Exists(plan.ResultPath))
            {
                var json = await File.ReadAllTextAsync(plan.ResultPath);
                var result = JsonSerializer.Deserialize<RemediationResult>(json, JsonOpts);
                TryDelete(planPath);
                TryDelete(plan.ResultPath);
                return result ?? new RemediationResult { Ok = proc.ExitCode == 0, Message = "Remediación finalizada." };
            }

            TryDelete(planPath);
            return new RemediationResult
            {
                Ok = proc.ExitCode == 0,
                Message = proc.ExitCode == 0 ? "Acción ejecutada con privilegios de administrador." : $"El proceso elevado terminó con código {proc.ExitCode}."
            };
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            TryDelete(planPath);
            return new RemediationResult { Ok = false, Message = "Autorización de Administrador de Windows (UAC) cancelada por el usuario. No se realizaron cambios." };
        }
        catch (Exception ex)
        {
            TryDelete(planPath);
            return new RemediationResult { Ok = false, Message = "Error al elevar privilegios: " + ex.Message };
        }
    }

    public static int ExecuteRemediationFromCli(string planPath, string? planSha256 = null)
    {
        var result = new RemediationResult { Ok = false };
        RemediationPlan? plan = null;
        int removed = 0;

        try
        {
            if (!File.Exists(planPath))
                return 1;

            var planBytes = File.ReadAllBytes(planPath);
            if (planSha256 != null && !Convert.ToHexString(SHA256.HashData(planBytes)).Equals(planSha256, StringComparison.OrdinalIgnoreCase))
                return 1;
            plan = JsonSerializer.Deserialize<RemediationPlan>(new StreamReader(new MemoryStream(planBytes)).ReadToEnd(), JsonOpts);
            if (plan is null)
                return 1;

            switch (plan.Action)
            {
                case "remove_persistence":
                    if (plan.ProcessId > 0)
                    {
                        try
                        {
                            Process.GetProcessById(plan.ProcessId.Value).Kill(entireProcessTree: true);
                            result.Steps.Add($"Proceso PID {plan.ProcessId} detenido.");
                            removed++;
                        }
                        catch (Exception ex) { result.Steps.Add($"Aviso al detener PID {plan.ProcessId}: {ex.Message}"); }
                    }

                    if (!string.IsNullOrWhiteSpace(plan.RegistryHive) && !string.IsNullOrWhiteSpace(plan.RegistryKeyPath) && !string.IsNullOrWhiteSpace(plan.RegistryValueName))
                    {
                        var success = BackupAndDeleteRegistryValue(plan.RegistryHive, plan.RegistryKeyPath, plan.RegistryValueName, plan.Motivo);
                        if (success) removed++;
                        result.Steps.Add(success 
                            ? $"Clave de persistencia eliminada y respaldada: {plan.RegistryHive}\\{plan.RegistryKeyPath} -> {plan.RegistryValueName}" 
                            : $"La clave de registro '{plan.RegistryValueName}' ya no existía o no se pudo modificar.");
                    }

                    if (!string.IsNullOrWhiteSpace(plan.FilePath) && File.Exists(plan.FilePath))
                    {
                        QuarantineService.QuarantineFile(plan.FilePath, plan.Motivo);
                        result.Steps.Add($"Ejecutable movido a Cuarentena AES-256 (.gquar): {plan.FilePath}");
                        removed++;
                    }

                    result.Ok = removed > 0;
                    result.Message = result.Ok ? "Remediación completada con privilegios de Administrador. Se guardó respaldo de Rollback." : "No se encontraron elementos activos para eliminar.";
                    break;

                case "quarantine_file":
                    if (plan.ProcessId.HasValue && plan.ProcessId > 0)
                    {
                        try { Process.GetProcessById(plan.ProcessId.Value).Kill(entireProcessTree: true); } catch { }
                    }

                    if (!string.IsNullOrWhiteSpace(plan.FilePath) && File.Exists(plan.FilePath))
                    {
                        QuarantineService.QuarantineFile(plan.FilePath, plan.Motivo);
                        result.Ok = true;
                        result.Message = "Archivo aislado en Cuarentena AES-256 (.gquar) con permisos de Administrador.";
                        result.Steps.Add($"Archivo aislado: {plan.FilePath}");
                    }
                    else
                    {
                        result.Message = "El archivo objetivo ya no existe en disco.";
                    }
                    break;

                case "kill_process":
                    if (plan.ProcessId.HasValue && plan.ProcessId > 0)
                    {
                        Process.GetProcessById(plan.ProcessId.Value).Kill(entireProcessTree: true);
                        result.Ok = true;
                        result.Message = $"Proceso PID {plan.ProcessId} terminado con privilegios de Administrador.";
                        result.Steps.Add($"PID {plan.ProcessId} finalizado.");
                    }
                    else
                    {
                        result.Message = "PID inválido.";
                    }
                    break;

                case "block_ip_firewall":
                    if (!string.IsNullOrWhiteSpace(plan.TargetIp) && IPAddress.TryParse(plan.TargetIp.Trim(), out var ip))
                    {
                        var ipStr = ip.ToString();
                        var ruleName = $"CalveNia_Block_{ipStr}";
                        var inOk = RunSilentNetsh($"advfirewall firewall add rule name=\"{ruleName}_IN\" dir=in action=block remoteip={ipStr}");
                        var outOk = RunSilentNetsh($"advfirewall firewall add rule name=\"{ruleName}_OUT\" dir=out action=block remoteip={ipStr}");
                        result.Ok = inOk && outOk;
                        result.Message = result.Ok ? $"IP {ipStr} bloqueada en Firewall de Windows (entrada y salida)." : $"netsh no pudo crear las reglas de bloqueo de {ipStr} en el Firewall de Windows.";
                        result.Steps.Add($"Regla creada: {ruleName}_IN / {ruleName}_OUT");
                    }
                    else
                    {
                        result.Message = "Dirección IP inválida para bloqueo de Firewall.";
                    }
                    break;

                case "disconnect_wifi":
                    result.Ok = RunSilentNetsh("wlan disconnect");
                    result.Message = result.Ok ? "Interfaz Wi-Fi desconectada por protocolo de aislamiento de emergencia." : "netsh no pudo desconectar la interfaz Wi-Fi.";
                    result.Steps.Add("Comando ejecutado: netsh wlan disconnect");
                    break;

                default:
                    result.Message = $"Acción no reconocida: {plan.Action}";
                    break;
            }

            return result.Ok ? 0 : 1;
        }
        catch (Exception ex)
        {
            result.Ok = false;
            result.Message = $"Error ejecutando remediación: {ex.Message}";
            return 1;
        }
        finally
        {
            if (plan is not null && !string.IsNullOrWhiteSpace(plan.ResultPath))
            {
                try { File.WriteAllText(plan.ResultPath, JsonSerializer.Serialize(result, JsonOpts)); } catch { }
            }
        }
    }

    private static bool BackupAndDeleteRegistryValue(string hiveName, string keyPath, string valueName, string motivo)
    {
        var rootHive = hiveName.Equals("HKLM", StringComparison.OrdinalIgnoreCase) 
            ? Microsoft.Win32.Registry.LocalMachine 
            : Microsoft.Win32.Registry.CurrentUser;

        using var key = rootHive.OpenSubKey(keyPath, true);
        if (key is null)
            return false;

        var currentVal = key.GetValue(valueName);
        if (currentVal is null)
            return false;

        // Guardar en respaldo
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RegBackupsPath)!);
            var backupList = File.Exists(RegBackupsPath) 
                ? JsonSerializer.Deserialize<List<object>>(File.ReadAllText(RegBackupsPath), JsonOpts) ?? new() 
                : new List<object>();

            backupList.Add(new
            {
                Date = DateTime.UtcNow.ToString("O"),
                Hive = hiveName,
                KeyPath = keyPath,
                Name = valueName,
                Value = currentVal.ToString(),
                Motivo = motivo
            });

            File.WriteAllText(RegBackupsPath, JsonSerializer.Serialize(backupList, JsonOpts));
        }
        catch { return false; }

        key.DeleteValue(valueName, false);
        return true;
    }

    private static (string Hive, string Path) ParseRegistryLocation(string ubicacion)
    {
        if (ubicacion.StartsWith("HKLM\\", StringComparison.OrdinalIgnoreCase))
            return ("HKLM", ubicacion[5..]);
        if (ubicacion.StartsWith("HKCU\\", StringComparison.OrdinalIgnoreCase))
            return ("HKCU", ubicacion[5..]);
        return ("HKCU", @"Software\Microsoft\Windows\CurrentVersion\Run");
    }

    private static List<string> ExtractKeywords(string title, string detail)
    {
        var keywords = new List<string>();

        // Extraer texto entre paréntesis — frecuente en nombres de tareas/servicios Windows
        foreach (Match m in Regex.Matches(title, @"\(([^)]+)\)"))
        {
            var inParen = m.Groups[1].Value.Trim();
            if (inParen.Length >= 3) keywords.Add(inParen);
            foreach (var w in inParen.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (w.Length >= 4) keywords.Add(w);
        }

        var exeMatches = Regex.Matches(title + " " + detail, @"([A-Za-z0-9_\-\.]+\.exe)", RegexOptions.IgnoreCase);
        foreach (Match m in exeMatches)
            keywords.Add(Path.GetFileNameWithoutExtension(m.Groups[1].Value));

        var pathMatches = Regex.Matches(title + " " + detail, @"(?:AppData\\Local|AppData\\Roaming|ProgramData)\\(?:[A-Za-z0-9_\-\.]+\\)?([A-Za-z0-9_\-\.]+)", RegexOptions.IgnoreCase);
        foreach (Match m in pathMatches)
            if (m.Groups[1].Value.Length >= 3) keywords.Add(m.Groups[1].Value);

        return keywords.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string? ExtractExecutableFromCommand(string cmd)
    {
        var trimmed = cmd.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            if (end > 1) return Environment.ExpandEnvironmentVariables(trimmed[1..end]);
        }

        var match = Regex.Match(trimmed, @"^([^\s]+\.(?:exe|bat|cmd|ps1|vbs|dll))", RegexOptions.IgnoreCase);
        if (match.Success)
            return Environment.ExpandEnvironmentVariables(match.Groups[1].Value);

        var exeIdx = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exeIdx > 0)
            return Environment.ExpandEnvironmentVariables(trimmed[..(exeIdx + 4)].Trim('"'));

        return null;
    }

    private static string? ResolvePathFromText(string text, List<string> keywords)
    {
        var winMatch = Regex.Match(text, @"([A-Za-z]:\\[^\r\n\""',;<>|]+)");
        if (winMatch.Success)
        {
            var p = winMatch.Groups[1].Value.TrimEnd('.', ')', ' ');
            if (File.Exists(p)) return p;
            if (Directory.Exists(p))
            {
                var exe = Directory.EnumerateFiles(p, "*.exe", SearchOption.TopDirectoryOnly).FirstOrDefault();
                if (exe != null) return exe;
            }
        }

        var appLocalMatch = Regex.Match(text, @"AppData\\Local\\([^\r\n\""',;<>|]+)", RegexOptions.IgnoreCase);
        if (appLocalMatch.Success)
        {
            var rel = appLocalMatch.Groups[1].Value.TrimEnd('.', ')', ' ');
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var combined = Path.Combine(localAppData, rel);
            if (File.Exists(combined)) return combined;

            if (Directory.Exists(combined))
            {
                var exe = Directory.EnumerateFiles(combined, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (exe != null) return exe;
            }
        }

        var progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        if (text.Contains("ProgramData", StringComparison.OrdinalIgnoreCase))
        {
            foreach (var kw in keywords)
            {
                var dir = Path.Combine(progData, kw);
                if (Directory.Exists(dir))
                {
                    try
                    {
                        var exe = Directory.EnumerateFiles(dir, "*.exe", SearchOption.AllDirectories).FirstOrDefault();
                        if (exe != null) return exe;
                    }
                    catch { }
                }
            }
        }

        return null;
    }

    private static bool RunSilentNetsh(string arguments)
    {
        var psi = new ProcessStartInfo { FileName = "netsh", Arguments = arguments, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        using var proc = Process.Start(psi);
        return proc != null && proc.WaitForExit(5000) && proc.ExitCode == 0;
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    private static bool HasValidCodeSigningChain(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
            | X509VerificationFlags.IgnoreEndRevocationUnknown;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
        return chain.Build(cert);
    }
}
