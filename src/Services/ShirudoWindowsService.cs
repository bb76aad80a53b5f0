/*
 * Keeps a list of rules that stop named parent programs from starting named child programs. The
 * list is stored as JSON under local application data, and each entry carries an HMAC so that
 * entries edited outside the program are dropped when loaded. GetShields loads and caches the
 * list, falling back to a built-in catalog; ToggleShield and DeployCustomShield change it;
 * EvaluateAndEnforce checks a new child process against the enabled rules and kills it on a match.
 * SaveLocked and HmacKey expect the caller to hold SyncLock. After any change to a signed field,
 * SignatureHmac must be recomputed before saving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalveNia.Models;

namespace CalveNia.Services
{
    /// <summary>
    /// One blocking rule. Id, Name, both process lists, BlockedCmdSubstring, Enabled and
    /// HitsBlocked are in the signed payload; Description, MitreId and CreatedBy are not, so
    /// editing those leaves the signature valid.
    /// </summary>
    public sealed class ShirudoShieldRule
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string MitreId { get; set; } = "T1190";
        /// <summary>
        /// An empty list matches any parent in EvaluateAndEnforce.
        /// </summary>
        public List<string> ProtectedParents { get; set; } = new(); // ej: httpd.exe
        /// <summary>
        /// Entries are compared as lowercase file names ending in ".exe"; the entry "*" matches any
        /// child.
        /// </summary>
        public List<string> BlockedChildren { get; set; } = new();  // ej: cmd.exe
        /// <summary>
        /// Null or whitespace turns the command-line check off; otherwise it is matched
        /// case-insensitively as a substring.
        /// </summary>
        public string? BlockedCmdSubstring { get; set; }            // ej: whoami
        public bool Enabled { get; set; }
        /// <summary>
        /// Raised on each enforced match; because it is signed, every hit also re-signs the rule
        /// and rewrites the file.
        /// </summary>
        public int HitsBlocked { get; set; }
        public string SignatureHmac { get; set; } = "";
        public string CreatedBy { get; set; } = "RENLENO Built-in";
    }

    public static class ShirudoWindowsService
    {
        private static readonly string ShieldsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "shirudo-shields.json");
        private static readonly object SyncLock = new();
        private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
        private static List<ShirudoShieldRule>? _cachedRules;
        /// <summary>
        /// The key file lives in the same folder as the rules file.
        /// </summary>
        private static readonly string KeyPath = Path.Combine(Path.GetDirectoryName(ShieldsPath)!, "shirudo-key.bin");
        private static byte[]? _hmacKey;

        public static List<ShirudoShieldRule> GetShields()
        {
            lock (SyncLock)
            {
                // Once cached, this same list instance is returned, and other methods change it in
                // place, so all callers share it.
                if (_cachedRules != null) return _cachedRules;
                try
                {
                    if (File.Exists(ShieldsPath))
                    {
                        var parsed = JsonSerializer.Deserialize<List<ShirudoShieldRule>>(File.ReadAllText(ShieldsPath), JsonOpts);
                        if (parsed != null && parsed.Count > 0)
                        {
                            // Entries whose signature does not verify are dropped one by one. If
                            // none survive, control falls through to the defaults below.
                            _cachedRules = parsed.Where(VerifySignature).ToList();
                            if (_cachedRules.Count > 0) return _cachedRules;
                        }
                    }
                }
                catch { }

                // Reached when the file is missing, unreadable, invalid JSON, empty, or fully
                // rejected; the defaults are written back at once, replacing the file.
                _cachedRules = CreateDefaultShields();
                SaveLocked();
                return _cachedRules;
            }
        }

        public static ShirudoShieldRule ToggleShield(string id, bool enabled)
        {
            lock (SyncLock)
            {
                // The lock is reentrant, so GetShields taking SyncLock again on this thread does
                // not block.
                var rules = GetShields();
                // Ids are compared case-insensitively, and an unknown id throws instead of
                // returning null.
                var target = rules.FirstOrDefault(r => r.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                             ?? throw new InvalidOperationException($"Escudo '{id}' no encontrado.");
                target.Enabled = enabled;
                // Enabled is signed, so without re-signing, EvaluateAndEnforce would skip this
                // rule.
                target.SignatureHmac = ComputeSignature(target);
                SaveLocked();
                return target;
            }
        }

        public static ShirudoShieldRule DeployCustomShield(
            string name,
            string description,
            List<string> parents,
            List<string> blockedChildren,
            string? blockedCmdSubstring,
            string author = "Gemini IA + Owner")
        {
            lock (SyncLock)
            {
                var rules = GetShields();
                // The Id is "SHD-" plus the first 6 hex digits of a dashless GUID, uppercased; for
                // example "SHD-" plus 32 hex characters is cut to 10 characters, giving
                // "SHD-3F2A9C". Process names pass through NormalizeProc and lose duplicates, and
                // a blank substring becomes null.
                var rule = new ShirudoShieldRule
                {
                    Id = $"SHD-{Guid.NewGuid():N}"[..10].ToUpperInvariant(),
                    Name = name.Trim(),
                    Description = description.Trim(),
                    MitreId = "T1190",
                    ProtectedParents = parents.Select(NormalizeProc).Where(s => s.Length > 0).Distinct().ToList(),
                    BlockedChildren = blockedChildren.Select(NormalizeProc).Where(s => s.Length > 0).Distinct().ToList(),
                    BlockedCmdSubstring = string.IsNullOrWhiteSpace(blockedCmdSubstring) ? null : blockedCmdSubstring.Trim(),
                    Enabled = true,
                    CreatedBy = author
                };
                // Signed only after every field is set, since all signed fields feed the HMAC.
                rule.SignatureHmac = ComputeSignature(rule);
                rules.Add(rule);
                SaveLocked();
                return rule;
            }
        }

        /// <summary>
        /// Si la creación de un proceso hijo coincide con un escudo activo, suspende y mata el proceso agresor al instante
        /// y retorna (true, regla, nombre del proceso padre).
        /// </summary>
        public static (bool blocked, ShirudoShieldRule? rule, string parentName) EvaluateAndEnforce(int childPid, int parentPid, string childProcessName, string commandLine)
        {
            List<ShirudoShieldRule> activeRules;
            lock (SyncLock)
            {
                // Takes a snapshot of the enabled rules under the lock, re-verifying each
                // signature so a rule changed in memory without re-signing is ignored. The
                // matching below runs outside the lock.
                activeRules = GetShields().Where(r => r.Enabled && VerifySignature(r)).ToList();
            }
            // Parent PIDs of 4 or lower are not evaluated (Windows uses 0 and 4 for the idle and
            // System processes).
            if (activeRules.Count == 0 || parentPid <= 4) return (false, null, "");

            string parentName = "";
            try
            {
                // If the parent has exited or cannot be opened, GetProcessById throws and the
                // launch is allowed.
                using var p = Process.GetProcessById(parentPid);
                // ProcessName has no extension, so NormalizeProc turns "httpd" into "httpd.exe" to
                // match the rule lists.
                parentName = NormalizeProc(p.ProcessName);
            }
            catch { return (false, null, ""); }

            string child = NormalizeProc(childProcessName);

            // The first rule in list order that matches wins; later rules are neither checked nor
            // counted.
            foreach (var rule in activeRules)
            {
                // Parent, child and the optional substring must all match. For example, httpd.exe
                // starting cmd.exe matches SHD-WEB-PHP with any command line, because that rule
                // has no substring.
                bool parentMatch = rule.ProtectedParents.Count == 0 || rule.ProtectedParents.Contains(parentName);
                if (!parentMatch) continue;
                bool childMatch = rule.BlockedChildren.Contains("*") || rule.BlockedChildren.Contains(child);
                if (!childMatch) continue;
                if (!string.IsNullOrWhiteSpace(rule.BlockedCmdSubstring) &&
                    !commandLine.Contains(rule.BlockedCmdSubstring, StringComparison.OrdinalIgnoreCase))
                    continue;

                // CLASIFICACIÓN POSITIVA — matar en caliente
                try
                {
                    // The child is suspended before Kill, which also ends its descendants.
                    // Failures in either step, such as the process already being gone, are
                    // swallowed, and the hit is still counted and reported as blocked.
                    CanaryDefenseService.TrySuspendProcess(childPid);
                    using (var victim = Process.GetProcessById(childPid)) victim.Kill(entireProcessTree: true);
                }
                catch { }

                // The lock is taken again because the rule is an element of the shared cached
                // list.
                lock (SyncLock)
                {
                    rule.HitsBlocked++;
                    rule.SignatureHmac = ComputeSignature(rule);
                    SaveLocked();
                }
                return (true, rule, parentName);
            }

            // The resolved parent name is returned even when no rule matched.
            return (false, null, parentName);
        }

        // ------------------ Catálogo de escudos por defecto ------------------
        private static List<ShirudoShieldRule> CreateDefaultShields()
        {
            // Three built-in rules, all enabled, with no command-line substring, so any listed
            // child under a listed parent is blocked.
            var list = new List<ShirudoShieldRule>();

            list.Add(new ShirudoShieldRule
            {
                Id = "SHD-WEB-PHP",
                Name = "Escudo Web / Laragon Anti-php2shell",
                Description = "Impide que Apache, Nginx o PHP (httpd.exe, nginx.exe, php-cgi.exe, php.exe, w3wp.exe) engendren consolas cmd, powershell, whoami o certutil sin apagar tu servidor web.",
                MitreId = "T1505.003",
                ProtectedParents = new() { "httpd.exe", "nginx.exe", "php-cgi.exe", "php.exe", "w3wp.exe" },
                BlockedChildren = new() { "cmd.exe", "powershell.exe", "pwsh.exe", "whoami.exe", "certutil.exe", "mshta.exe", "nc.exe" },
                Enabled = true
            });

            list.Add(new ShirudoShieldRule
            {
                Id = "SHD-JAVA4SHELL",
                Name = "Escudo Runtime Anti-Java4Shell / Log4Shell",
                Description = "Inspirado en la demostración de OpenAI Shirudo: bloquea en caliente cualquier shell hija (cmd/powershell/curl/bitsadmin) lanzada por java.exe o javaw.exe durante un intento RCE.",
                MitreId = "T1190",
                ProtectedParents = new() { "java.exe", "javaw.exe" },
                BlockedChildren = new() { "cmd.exe", "powershell.exe", "pwsh.exe", "curl.exe", "bitsadmin.exe", "mshta.exe", "rundll32.exe" },
                Enabled = true
            });

            list.Add(new ShirudoShieldRule
            {
                Id = "SHD-OFFICE-MACRO",
                Name = "Escudo Documentos Anti-Macro & Follina",
                Description = "Bloquea la ejecución de consolas, WScript, MSHTA o MSDT iniciadas desde Word, Excel, PowerPoint o visores PDF.",
                MitreId = "T1204.002",
                ProtectedParents = new() { "winword.exe", "excel.exe", "powerpnt.exe", "acrord32.exe", "acrobat.exe" },
                BlockedChildren = new() { "powershell.exe", "pwsh.exe", "cmd.exe", "wscript.exe", "cscript.exe", "mshta.exe", "msdt.exe", "regsvr32.exe" },
                Enabled = true
            });

            // Signed here so the defaults pass VerifySignature on the next load; HmacKey relies on
            // GetShields holding SyncLock.
            foreach (var r in list) r.SignatureHmac = ComputeSignature(r);
            return list;
        }

        /// <summary>
        /// Example: " C:\Tools\CMD " becomes "cmd.exe", "Cmd.EXE" becomes "cmd.exe", and "*" is
        /// kept as is.
        /// </summary>
        private static string NormalizeProc(string p)
        {
            var s = Path.GetFileName(p.Trim()).ToLowerInvariant();
            if (!s.EndsWith(".exe") && s != "*") s += ".exe";
            return s;
        }

        /// <summary>
        /// The key is random, made on first use and kept protected for this Windows user (DPAPI)
        /// beside the rules. A rules file written under another machine or account therefore fails
        /// verification and is replaced by the defaults. The caller holds SyncLock.
        /// </summary>
        private static byte[] HmacKey()
        {
            // The key is cached after it is first read or created.
            if (_hmacKey != null) return _hmacKey;
            try
            {
                // Only a CryptographicException leads to a new key; I/O errors propagate to the
                // caller. A new key overwrites the key file, so every earlier signature stops
                // verifying.
                if (File.Exists(KeyPath))
                    return _hmacKey = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException) { }
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
            File.WriteAllBytes(KeyPath, ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
            return _hmacKey = key;
        }

        private static string ComputeSignature(ShirudoShieldRule r)
        {
            var key = HmacKey();
            // Fields are joined by '|' and list items by ','. Enabled renders as "True" or
            // "False", giving for example "SHD-X|Name|java.exe|cmd.exe||True|0"; list order
            // therefore affects the signature.
            string payload = $"{r.Id}|{r.Name}|{string.Join(",", r.ProtectedParents)}|{string.Join(",", r.BlockedChildren)}|{r.BlockedCmdSubstring}|{r.Enabled}|{r.HitsBlocked}";
            using var hmac = new HMACSHA256(key);
            byte[] sig = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
            // Uppercase hex, 64 characters for the 32-byte HMAC-SHA256.
            return Convert.ToHexString(sig);
        }

        private static bool VerifySignature(ShirudoShieldRule r)
        {
            if (string.IsNullOrWhiteSpace(r.SignatureHmac)) return false;
            string expected = ComputeSignature(r);
            byte[] a = Encoding.ASCII.GetBytes(expected);
            // The stored value is uppercased so lowercase hex also verifies; FixedTimeEquals
            // returns false when the lengths differ.
            byte[] b = Encoding.ASCII.GetBytes(r.SignatureHmac.ToUpperInvariant());
            return CryptographicOperations.FixedTimeEquals(a, b);
        }

        private static void SaveLocked()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ShieldsPath)!);
                // Writes the whole list, or "[]" if nothing is cached. Write errors are swallowed,
                // so memory and disk can differ.
                File.WriteAllText(ShieldsPath, JsonSerializer.Serialize(_cachedRules ?? new List<ShirudoShieldRule>(), JsonOpts));
            }
            catch { }
        }
    }
}
