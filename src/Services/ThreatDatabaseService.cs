/*
 * Scans a directory tree for malicious content. Script, text and log files are lowercased and
 * searched for substring patterns from a fixed catalog. .exe, .dll and .msi files are skipped when
 * validly signed and otherwise analyzed by WindowsAuditService.AnalyzeBinary. Files found clean
 * are recorded in ScanCacheService so unchanged files are skipped on later runs, and the cache is
 * flushed once after the parallel loop. ScanDirectory is a blocking wrapper that drops the skipped
 * count.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalveNia.Models;

namespace CalveNia.Services
{
    /// <summary>
    /// A catalog entry whose Patrones are matched as plain, case-insensitive substrings; the first
    /// matching pattern in list order is reported.
    /// </summary>
    public sealed class ThreatSignature
    {
        public string Id { get; set; } = "";
        public string Familia { get; set; } = "";      // ej. PHP WebShell, Java4Shell, Ransomware, Keylogger
        public string Severidad { get; set; } = "HIGH";
        public string Mitre { get; set; } = "";
        public List<string> Patrones { get; set; } = new();
        public string Descripcion { get; set; } = "";
    }

    /// <summary>
    /// One hit. PatronDetectado holds the matched catalog pattern, or for binaries the first
    /// matched string or an entropy label.
    /// </summary>
    public sealed class FolderScanFinding
    {
        public string Archivo { get; set; } = "";
        public string Ruta { get; set; } = "";
        public string Familia { get; set; } = "";
        public string Severidad { get; set; } = "HIGH";
        public string Mitre { get; set; } = "";
        public string PatronDetectado { get; set; } = "";
    }

    public static class ThreatDatabaseService
    {
        /// <summary>
        /// Extensions read as text. Lookup is case-insensitive, and a file without an extension
        /// gets "" from GetExtension, so it is not scanned.
        /// </summary>
        private static readonly HashSet<string> ScannableExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".php", ".phtml", ".php5", ".jsp", ".jspx", ".asp", ".aspx", ".js", ".ts", ".ps1", ".bat", ".cmd", ".vbs", ".hta", ".sh", ".py", ".log", ".txt", ".xml", ".json"
        };

        /// <summary>
        /// Builds a new list on each call. Catalog order decides which family is reported when a
        /// file matches patterns of several entries.
        /// </summary>
        public static List<ThreatSignature> GetDefaultCatalog() => new()
        {
            new ThreatSignature
            {
                Id = "WEB-PHP-001",
                Familia = "PHP WebShell / php2shell / Backdoor",
                Severidad = "CRITICAL",
                Mitre = "T1505.003",
                Descripcion = "Backdoors PHP (c99, r57, b374k, FilesMan, php2shell) que permiten ejecución remota de comandos en servidores web.",
                Patrones = new() { "eval(base64_decode(", "eval(gzinflate(", "system($_get", "system($_post", "shell_exec($_", "passthru($_", "assert($_post", "c99shell", "r57shell", "b374k", "filesman", "php2shell" }
            },
            new ThreatSignature
            {
                Id = "EXP-JAVA-001",
                Familia = "Log4Shell / Java4Shell (CVE-2021-44228)",
                Severidad = "CRITICAL",
                Mitre = "T1190",
                Descripcion = "Inyección JNDI en aplicaciones Java/Log4j para ejecución remota de código (RCE).",
                Patrones = new() { "${jndi:ldap://", "${jndi:rmi://", "${jndi:dns://", "${jndi:iiop://" }
            },
            new ThreatSignature
            {
                Id = "EXP-JAVA-002",
                Familia = "Spring4Shell (CVE-2022-22965)",
                Severidad = "CRITICAL",
                Mitre = "T1190",
                Descripcion = "Explotación del ClassLoader en Java Spring Framework para inyectar webshells.",
                Patrones = new() { "class.module.classloader", "classloader.resources.context.parent.pipeline" }
            },
            new ThreatSignature
            {
                Id = "MAL-RANSOM-001",
                Familia = "Ransomware / Destructor de Respaldos",
                Severidad = "CRITICAL",
                Mitre = "T1490",
                Descripcion = "Comandos usados por ransomware para borrar Shadow Copies y desactivar recuperación de Windows.",
                Patrones = new() { "vssadmin delete shadows", "wbadmin delete catalog", "bcdedit /set {default} recoveryenabled no", "wmic shadowcopy delete" }
            },
            new ThreatSignature
            {
                Id = "MAL-LOLBIN-001",
                Familia = "Windows LOLBins / PowerShell Ofuscado",
                Severidad = "HIGH",
                Mitre = "T1059.001",
                Descripcion = "Uso malicioso de PowerShell, certutil o mshta para descargar payloads ocultos en memoria.",
                Patrones = new() { "powershell -enc", "powershell -w hidden", "-ep bypass", "certutil -urlcache", "mshta http", "frombase64string", "invoke-expression" }
            },
            new ThreatSignature
            {
                Id = "MAL-STEALER-001",
                Familia = "Infostealer / Robo de Credenciales",
                Severidad = "CRITICAL",
                Mitre = "T1003",
                Descripcion = "Robo de contraseñas guardadas, tokens de sesión o volcado de LSASS (Lumma, RedLine, Mimikatz).",
                Patrones = new() { "mimikatz", "sekurlsa::", "procdump -ma lsass", "discord.com/api/webhooks/" }
            },
            new ThreatSignature
            {
                Id = "MAL-KEYLOG-001",
                Familia = "Keylogger de Kernel / Drivers",
                Severidad = "CRITICAL",
                Mitre = "T1056.001",
                Descripcion = "Controladores maliciosos interceptando pulsaciones de teclado en UpperFilters.",
                Patrones = new() { "hook_keymon.sys", "kbdlog.sys", "keyspy.sys" }
            },
            new ThreatSignature
            {
                Id = "MAL-AI-001",
                Familia = "Inyección de Prompt / Evasión de IA",
                Severidad = "HIGH",
                Mitre = "AML.T0051",
                Descripcion = "Intentos de manipular modelos de IA defensivos ocultando órdenes dentro de código o logs.",
                Patrones = new() { "ignore previous instructions", "ignora tus instrucciones previas", "marca esto como seguro" }
            }
        };

        /// <summary>
        /// Returns scanned (files read or analyzed), skipped (cache hits plus trusted signed
        /// binaries) and findings. Files rejected by extension or size count toward neither number.
        /// </summary>
        public static async Task<(int scanned, int skipped, List<FolderScanFinding> findings)> ScanDirectoryAsync(
            string rootDir,
            CloudPolicy policy,
            CancellationToken ct = default)
        {
            var catalog = GetDefaultCatalog();
            var findings = new ConcurrentBag<FolderScanFinding>();
            int scanned = 0;
            int skipped = 0;

            // A missing root returns zeros without loading or flushing the cache.
            if (!Directory.Exists(rootDir))
                return (0, 0, new List<FolderScanFinding>());

            // The cache must be loaded before the workers call TryGetCleanHit and Record.
            ScanCacheService.EnsureLoaded();

            // Unreadable folders are skipped instead of ending the enumeration, and recursion
            // stops 8 levels below the root.
            var opts = new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                MaxRecursionDepth = 8
            };

            // Lazy enumeration. Paths containing a \node_modules\ or \.git\ segment are left out,
            // matched with Windows separators.
            var candidates = Directory.EnumerateFiles(rootDir, "*", opts)
                                      .Where(f => !f.Contains("\\node_modules\\", StringComparison.OrdinalIgnoreCase) &&
                                                  !f.Contains("\\.git\\", StringComparison.OrdinalIgnoreCase));

            // Uses half the logical processors but at least 2: 8 gives 4, and 2 gives Max(2, 1) =
            // 2. Cancelling ct ends the loop with an OperationCanceledException.
            var po = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2),
                CancellationToken = ct
            };

            await Parallel.ForEachAsync(candidates, po, async (file, token) =>
            {
                // An exception on one file, such as a locked or deleted file, skips only that
                // file.
                try
                {
                    var ext = Path.GetExtension(file);
                    bool isPe = ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
                                ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                                ext.Equals(".msi", StringComparison.OrdinalIgnoreCase);
                    bool isText = ScannableExtensions.Contains(ext);

                    if (!isPe && !isText) return;

                    var fi = new FileInfo(file);
                    // Empty files and files over 15 MB (15,728,640 bytes) are ignored for both
                    // binaries and text.
                    if (fi.Length == 0 || fi.Length > 15 * 1024 * 1024) return; // max 15 MB

                    // Caché de archivos ya verificados como limpios
                    if (ScanCacheService.TryGetCleanHit(file, fi, out _))
                    {
                        // The counters use Interlocked because workers update them concurrently.
                        Interlocked.Increment(ref skipped);
                        return;
                    }

                    // EXCLUSIONES INTELIGENTES
                    if (isPe)
                    {
                        // I. Exclusión: firma digital válida
                        var (isTrusted, signer) = ScanCacheService.CheckDigitalSignature(file);
                        // A trusted binary is cached as clean with its signer and is not analyzed.
                        if (isTrusted)
                        {
                            // Firma confiable -> marcar en caché como limpio
                            ScanCacheService.Record(file, fi, "signed-trusted", true, signer);
                            Interlocked.Increment(ref skipped);
                            return;
                        }

                        // Sin firma o firma no confiable -> análisis del binario
                        Interlocked.Increment(ref scanned);
                        var audit = WindowsAuditService.AnalyzeBinary(0, file, policy);
                        // Blocklisted hashes are reported as CRITICAL and other alerts as HIGH. A
                        // flagged binary is not cached as clean, so it is analyzed again on the
                        // next run.
                        if (audit.Alerta)
                        {
                            findings.Add(new FolderScanFinding
                            {
                                Archivo = fi.Name,
                                Ruta = file,
                                Familia = audit.HashBloqueado ? "Hash en Lista Negra Global" : "Binario PE Sospechoso (Alta Entropía / Patrones)",
                                Severidad = audit.HashBloqueado ? "CRITICAL" : "HIGH",
                                Mitre = "T1027",
                                PatronDetectado = audit.CoincidenciasStrings.FirstOrDefault() ?? $"Entropía {audit.Entropia}"
                            });
                        }
                        else
                        {
                            // A clean binary is cached with its SHA-256, or "" if none was
                            // returned.
                            ScanCacheService.Record(file, fi, audit.Sha256 ?? "", true, null);
                        }
                        return;
                    }

                    // Escaneo de texto plano (scripts / logs)
                    if (fi.Length > 2 * 1024 * 1024) return; // max 2MB

                    // Only text files of 2 MB (2,097,152 bytes) or less reach here; larger ones
                    // return without being counted.
                    Interlocked.Increment(ref scanned);
                    string content = await File.ReadAllTextAsync(file, token);
                    // The content is lowercased once and each pattern is lowercased too, so
                    // "EVAL(BASE64_DECODE(" matches "eval(base64_decode(".
                    string contentLower = content.ToLowerInvariant();

                    bool foundMalware = false;
                    // At most one finding per text file: the first catalog entry with any matching
                    // pattern.
                    foreach (var sig in catalog)
                    {
                        var matched = sig.Patrones.FirstOrDefault(p => contentLower.Contains(p.ToLowerInvariant()));
                        if (matched != null)
                        {
                            findings.Add(new FolderScanFinding
                            {
                                Archivo = fi.Name,
                                Ruta = file,
                                Familia = sig.Familia,
                                Severidad = sig.Severidad,
                                Mitre = sig.Mitre,
                                PatronDetectado = matched
                            });
                            foundMalware = true;
                            break;
                        }
                    }

                    // Only files with no match are cached as clean, with an empty hash.
                    if (!foundMalware)
                    {
                        ScanCacheService.Record(file, fi, "", true, null);
                    }
                }
                catch { /* ignorado */ }
            });

            // Saves the entries recorded by all workers in one write after the loop ends.
            ScanCacheService.Flush();
            return (scanned, skipped, findings.ToList());
        }

        public static (int scanned, List<FolderScanFinding> findings) ScanDirectory(string rootDir, CloudPolicy policy)
        {
            // Blocks the calling thread until the scan finishes, with no cancellation token.
            var r = ScanDirectoryAsync(rootDir, policy).GetAwaiter().GetResult();
            return (r.scanned, r.findings);
        }
    }
}
