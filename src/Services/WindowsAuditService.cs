using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using CalveNia.Models;
using Microsoft.Win32;

namespace CalveNia.Services;

/// <summary>
/// Anillo de equipo de la auditoría: consentimiento, periféricos, drivers de teclado, persistencia,
/// procesos y análisis estático de binarios.
/// </summary>
public static class WindowsAuditService
{
    // Same file the window checks before its privacy prompt, in LocalApplicationData\CalveNia: the
    // working directory may not be writable (a program folder, or a system folder at sign-in).
    internal static readonly string ConsentFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "renleno-consent.json");
    private const string KeyboardClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e96b-e325-11ce-bfc1-08002be10318}";
    private const string ConsentStoreKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private static readonly string[] RunKeyPaths =
    {
        @"Software\Microsoft\Windows\CurrentVersion\Run",
        @"Software\Microsoft\Windows\CurrentVersion\RunOnce"
    };
    // Running executables analysed per audit; the ones in temporary/public folders go first.
    private const int MaxBinariesAudited = 40;
    // Only the first 32 MB are read for entropy and strings; the hash always covers the whole file.
    private const int MaxBytesAnalyzed = 32 * 1024 * 1024;

    /// <summary>
    /// True when consent is already recorded or accept is given (then it is recorded with its date).
    /// Otherwise asks on the console; a no or no answer (stdin closed) is false.
    /// </summary>
    public static bool EnsurePrivacyConsent(bool accept)
    {
        if (File.Exists(ConsentFile)) return true;
        if (!accept)
        {
            Console.WriteLine("AVISO DE PRIVACIDAD — RENLENO SECURITY SENTINEL");
            Console.WriteLine("Este programa analiza procesos, drivers, red local y metadatos técnicos (SHA-256 y entropía) para proteger tu equipo.");
            Console.WriteLine("No sube documentos personales, fotos ni contraseñas. Retención máxima de reportes en la nube: 30 días (LFPDPPP).");
            Console.Write("¿Autorizas iniciar el análisis? [s/N]: ");
            string answer = (Console.ReadLine() ?? "").Trim().ToLowerInvariant();
            if (answer is not ("s" or "si" or "sí" or "y" or "yes"))
            {
                Console.WriteLine("Consentimiento no otorgado. No se realizó ningún análisis.");
                return false;
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConsentFile)!);
        File.WriteAllText(ConsentFile, JsonSerializer.Serialize(new { aceptado = true, fecha = DateTime.Now.ToString("O") }));
        return true;
    }

    /// <summary>
    /// An app (packaged subkey or NonPackaged executable) with a start time and no stop time is using
    /// the capability ("webcam", "microphone") right now.
    /// </summary>
    public static (bool InUse, string App) AuditConsentStore(string capability)
    {
        var apps = new List<string>();
        try
        {
            using var store = Registry.CurrentUser.OpenSubKey(ConsentStoreKey + capability);
            if (store == null) return (false, "");
            using var nonPackaged = store.OpenSubKey("NonPackaged");
            foreach (var (parent, isNonPackaged) in new[] { (store, false), (nonPackaged, true) })
            {
                if (parent == null) continue;
                foreach (var name in parent.GetSubKeyNames())
                {
                    if (!isNonPackaged && name.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase)) continue;
                    using var app = parent.OpenSubKey(name);
                    long start = Convert.ToInt64(app?.GetValue("LastUsedTimeStart") ?? 0L);
                    long stop = Convert.ToInt64(app?.GetValue("LastUsedTimeStop") ?? 0L);
                    // NonPackaged names are executable paths with '#' in place of '\'.
                    if (start > 0 && stop == 0) apps.Add(isNonPackaged ? name.Replace('#', '\\') : name);
                }
            }
        }
        catch { }
        return (apps.Count > 0, string.Join(", ", apps));
    }

    /// <summary>UpperFilters of the keyboard class; kbdclass and the policy's allowed drivers are not suspicious.</summary>
    public static (List<string> UpperFilters, List<string> Suspicious) AuditKeyboardDrivers(CloudPolicy policy)
    {
        var filters = new List<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(KeyboardClassKey);
            if (key?.GetValue("UpperFilters") is string[] values)
                filters.AddRange(values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
        }
        catch { }
        var allowed = new HashSet<string>(policy.DriversTecladoPermitidos ?? new(), StringComparer.OrdinalIgnoreCase) { "kbdclass" };
        return (filters, filters.Where(f => !allowed.Contains(f)).ToList());
    }

    /// <summary>Run and RunOnce values of HKCU and HKLM; Ubicacion is "HKCU\..." or "HKLM\...".</summary>
    public static List<RunKeyItem> AuditRunKeys()
    {
        var items = new List<RunKeyItem>();
        foreach (var (hive, root) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
        {
            foreach (var path in RunKeyPaths)
            {
                try
                {
                    using var key = root.OpenSubKey(path);
                    if (key == null) continue;
                    foreach (var name in key.GetValueNames())
                        items.Add(new RunKeyItem { Nombre = name, Valor = Convert.ToString(key.GetValue(name)) ?? "", Ubicacion = $"{hive}\\{path}" });
                }
                catch { }
            }
        }
        return items;
    }

    /// <summary>
    /// Exec actions of the task XML files under %SystemRoot%\System32\Tasks. Nombre is the task path
    /// ("\Carpeta\Tarea"), Valor the command and its arguments, Ubicacion starts with "Tarea".
    /// </summary>
    public static List<RunKeyItem> AuditScheduledTasks()
    {
        var items = new List<RunKeyItem>();
        string root = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", "System32", "Tasks");
        if (!Directory.Exists(root)) return items;
        var files = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        foreach (var file in files)
        {
            try
            {
                var doc = XDocument.Load(file);
                string taskName = "\\" + file.Substring(root.Length).TrimStart(Path.DirectorySeparatorChar, '\\').Replace(Path.DirectorySeparatorChar, '\\');
                foreach (var exec in doc.Descendants().Where(e => e.Name.LocalName == "Exec"))
                {
                    string command = exec.Elements().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value.Trim() ?? "";
                    string arguments = exec.Elements().FirstOrDefault(e => e.Name.LocalName == "Arguments")?.Value.Trim() ?? "";
                    if (command.Length == 0) continue;
                    items.Add(new RunKeyItem
                    {
                        Nombre = taskName,
                        Valor = Environment.ExpandEnvironmentVariables((command + " " + arguments).Trim()),
                        Ubicacion = "Tarea programada"
                    });
                }
            }
            catch { }
        }
        return items;
    }

    /// <summary>
    /// All processes, the ones running from a temporary or public folder, and the static analysis of
    /// the running executables worth auditing: outside the Windows folder and without a trusted
    /// signature, temporary/public ones first.
    /// </summary>
    public static (List<ProcessAuditItem> All, List<ProcessAuditItem> Suspicious, List<BinaryAuditItem> Binaries) AuditProcessesAndBinaries(CloudPolicy policy)
    {
        var all = new List<ProcessAuditItem>();
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                string path = "";
                try { path = p.MainModule?.FileName ?? ""; } catch { }
                all.Add(new ProcessAuditItem { Pid = p.Id, Nombre = p.ProcessName, Ruta = path });
            }
            catch { }
            finally { p.Dispose(); }
        }
        var suspicious = all.Where(p => IsVolatilePath(p.Ruta)).ToList();

        string windowsDir = Environment.GetEnvironmentVariable("SystemRoot") ?? "";
        var binaries = all.Where(p => p.Ruta.Length > 0)
            .GroupBy(p => p.Ruta, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .Where(p => windowsDir.Length == 0 || !p.Ruta.StartsWith(windowsDir.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(p => IsVolatilePath(p.Ruta))
            .Where(p => File.Exists(p.Ruta) && !ScanCacheService.CheckDigitalSignature(p.Ruta).IsValid)
            .Take(MaxBinariesAudited)
            .Select(p => AnalyzeBinary(p.Pid, p.Ruta, policy))
            .ToList();
        return (all, suspicious, binaries);
    }

    /// <summary>
    /// SHA-256, Shannon entropy (bits per byte) and the threat catalog's strings (ASCII or UTF-16).
    /// Alerta: the hash is on the policy's block list, or high entropy together with suspicious strings.
    /// </summary>
    public static BinaryAuditItem AnalyzeBinary(int pid, string path, CloudPolicy policy)
    {
        var item = new BinaryAuditItem { Pid = pid, Ruta = path };
        try
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
                item.Sha256 = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();

            byte[] data;
            using (var fs = File.OpenRead(path))
            {
                data = new byte[Math.Min(fs.Length, MaxBytesAnalyzed)];
                int read = 0, n;
                while (read < data.Length && (n = fs.Read(data, read, data.Length - read)) > 0) read += n;
            }

            var counts = new long[256];
            foreach (byte b in data) counts[b]++;
            double entropy = 0;
            foreach (long c in counts)
            {
                if (c == 0) continue;
                double pr = (double)c / data.Length;
                entropy -= pr * Math.Log(pr, 2);
            }
            item.Entropia = Math.Round(entropy, 3);

            // Dropping NUL bytes joins UTF-16 text so one search covers ASCII and wide strings.
            var text = new StringBuilder(data.Length);
            foreach (byte b in data)
                if (b != 0) text.Append(char.ToLowerInvariant((char)b));
            string content = text.ToString();
            item.CoincidenciasStrings = ThreatDatabaseService.GetDefaultCatalog()
                .SelectMany(s => s.Patrones)
                .Select(p => p.ToLowerInvariant())
                .Where(p => content.Contains(p))
                .Distinct()
                .ToList();

            item.HashBloqueado = (policy.HashesBloqueados ?? new()).Any(h => h.Trim().Equals(item.Sha256, StringComparison.OrdinalIgnoreCase));
            bool highEntropy = item.Entropia >= policy.UmbralEntropia;
            item.Alerta = item.HashBloqueado || (highEntropy && item.CoincidenciasStrings.Count > 0);
            item.Motivo = item.HashBloqueado ? "SHA-256 en la lista negra de la política"
                : item.Alerta ? $"Entropía alta ({item.Entropia}) con cadenas sospechosas: {string.Join(", ", item.CoincidenciasStrings)}"
                : highEntropy ? $"Entropía alta ({item.Entropia}) sin cadenas sospechosas"
                : item.CoincidenciasStrings.Count > 0 ? $"Cadenas sospechosas con entropía normal: {string.Join(", ", item.CoincidenciasStrings)}"
                : "Sin indicadores";
        }
        catch (Exception ex)
        {
            item.Motivo = "No se pudo leer el binario: " + ex.Message;
        }
        return item;
    }

    // Windows temporary/public folders, plus this system's temporary folder.
    private static bool IsVolatilePath(string path) =>
        path.Length > 0 &&
        (path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) ||
         path.Contains(@"\Users\Public\", StringComparison.OrdinalIgnoreCase) ||
         path.StartsWith(Path.GetTempPath(), StringComparison.OrdinalIgnoreCase));
}
