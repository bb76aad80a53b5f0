using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace CalveNia.Services;

/// <summary>
/// Sistema OTA profesional de CalveNia Desktop: comprueba el manifiesto,
/// descarga con progreso, verifica SHA-256 + firma Authenticode y reemplaza el
/// ejecutable por swap atómico con script PowerShell en segundo plano.
/// </summary>
public static class AutoUpdateService
{
    public const string DefaultManifestUrl = "https://updates.example/escaner/agent/version.json";
    public const string OfficialDownloadPortalUrl = "https://updates.example/ciberseguridad/";

    // Huella del certificado de firmado de código oficial de CalveNia.
    private const string OfficialThumbprint = "8BF49225A9FB90E6B59FF2DA3139F45A31D0AE28";

    private static readonly string AppDataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");
    private static readonly string UpdatesDir = Path.Combine(AppDataDir, "Updates");
    private static readonly string PrefsFile = Path.Combine(AppDataDir, "update-prefs.json");

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(4) };
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Devuelve la versión REAL de CalveNia que está corriendo.
    /// Prioridad: AssemblyInformationalVersion (ej. "9.3.0+42")
    /// → AssemblyVersion del CSharp → "9.2.0" (último respaldo).
    /// </summary>
    public static string GetCurrentVersionString()
    {
        var asm = Assembly.GetExecutingAssembly();

        // 1) Versión informacional completa ("9.3.0+42" o "9.3.0-beta+42").
        var info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(info))
        {
            // Quitamos metadatos (+build, -prerelease) y nos quedamos con X.Y.Z canónico.
            var core = info.Split('+')[0].Split('-')[0].Trim();
            if (Version.TryParse(core, out var semver)) return $"{semver.Major}.{semver.Minor}.{Math.Max(0, semver.Build)}";
        }

        // 2) AssemblyVersion del binario (X.Y.Z.0).
        var v = asm.GetName().Version;
        if (v != null) return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

        // 3) Último respaldo defensivo solo si todo lo anterior falla.
        return "9.2.0";
    }

    public static bool IsAutoUpdateEnabled()
    {
        try
        {
            if (!File.Exists(PrefsFile)) return true;
            var prefs = JsonSerializer.Deserialize<UpdatePrefs>(File.ReadAllText(PrefsFile), JsonOpts);
            return prefs?.AutoUpdateEnabled ?? true;
        }
        catch { return true; }
    }

    public static void SetAutoUpdateEnabled(bool enabled)
    {
        try
        {
            Directory.CreateDirectory(AppDataDir);
            File.WriteAllText(PrefsFile, JsonSerializer.Serialize(new UpdatePrefs { AutoUpdateEnabled = enabled }, JsonOpts));
        }
        catch { /* ignore */ }
    }

    /// <summary>Al arrancar, limpia el backup .bak y scripts de actualización anteriores.</summary>
    public static void CleanupPreviousUpdateArtifacts()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(exe))
            {
                var backup = exe + ".bak";
                if (File.Exists(backup)) File.Delete(backup);
            }
            if (Directory.Exists(UpdatesDir))
            {
                foreach (var f in Directory.GetFiles(UpdatesDir, "*.ps1"))
                {
                    try { File.Delete(f); } catch { /* in use */ }
                }
            }
        }
        catch { /* ignore */ }
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(bool offline)
    {
        var currentStr = GetCurrentVersionString(); // versión REAL del .exe en ejecución.
        if (offline)
        {
            return new UpdateCheckResult
            {
                CheckedOk = false, UpdateAvailable = false,
                CurrentVersion = currentStr, LatestVersion = currentStr,
                Message = "Modo Trinchera Offline activo: verificación OTA pausada.",
            };
        }

        try
        {
            // Anti-caché: query string + header Cache-Control.
            var url = DefaultManifestUrl + "?cb=" + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
            using var resp = await Http.SendAsync(req);

            // Si el manifiesto OTA todavía no está desplegado (404/CDN vacío), devuelve el estado sin error.
            if (!resp.IsSuccessStatusCode)
            {
                return new UpdateCheckResult
                {
                    CheckedOk = false, CurrentVersion = currentStr, LatestVersion = currentStr,
                    Message = $"Manifiesto OTA aún no publicado (HTTP {(int)resp.StatusCode}).",
                };
            }

            var body = await resp.Content.ReadAsStringAsync();

            var manifest = JsonSerializer.Deserialize<UpdateManifest>(body, JsonOpts);

            if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
                return new UpdateCheckResult
                {
                    CheckedOk = false, CurrentVersion = currentStr, LatestVersion = currentStr,
                    Message = "Manifiesto OTA inválido.",
                };

            // Comparación SemVer safe (ignora build/release tags que rompan Version.TryParse).
            var current = ParseSafeVersion(currentStr);
            var latest = ParseSafeVersion(manifest.Version);

            bool isNewer = latest > current;

            // 🛡️ FALLBACK DE ALTA SEGURIDAD: Identificación criptográfica del binario actual.
            // Si el disco contiene exactamente el binario publicado en el manifiesto,
            // se equilibra la versión automáticamente.
            if (isNewer && !string.IsNullOrWhiteSpace(manifest.ExeSha256))
            {
                try
                {
                    var currentExePath = Environment.ProcessPath;
                    if (!string.IsNullOrWhiteSpace(currentExePath) && File.Exists(currentExePath))
                    {
                        // Protección de acceso compartido: FileShare.ReadWrite|Delete permite leer el exe en ejecución.
                        using var cfs = new FileStream(currentExePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        var currentHash = Convert.ToHexString(await SHA256.HashDataAsync(cfs)).ToLowerInvariant();
                        if (FixedEqualsHex(currentHash, manifest.ExeSha256))
                        {
                            isNewer = false;
                            currentStr = manifest.Version; // Equilibrar el semáforo
                        }
                    }
                }
                catch { /* mantiene comparación semver estándar en caso de fallo */ }
            }

            var result = new UpdateCheckResult
            {
                CheckedOk = true,
                UpdateAvailable = isNewer,
                CurrentVersion = currentStr,
                LatestVersion = manifest.Version,
                Manifest = manifest,
                Message = !isNewer
                    ? "Estás en la versión más reciente (v" + currentStr + ")."
                    : $"Nueva versión v{manifest.Version} disponible ({manifest.ReleaseNotes}).",
            };
            return result;
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult
            {
                CheckedOk = false, CurrentVersion = currentStr, LatestVersion = currentStr,
                Message = "No se pudo consultar servidor de actualizaciones: " + ex.Message,
            };
        }
    }

    /// <summary>
    /// Descarga el paquete, verifica SHA-256 del zip y del exe + firma Authenticode,
    /// y extrae el binario listo para el swap. Reporta progreso 0-100.
    /// </summary>
    public static async Task<(bool ok, string message, string? stagedExePath)> DownloadAndVerifyAsync(
        UpdateManifest manifest, Action<int, string>? onProgress = null)
    {
        try
        {
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var uri)
                || uri.Scheme != Uri.UriSchemeHttps
                || (!uri.Host.Equals("updates.example", StringComparison.OrdinalIgnoreCase)
                    && !uri.Host.Equals("updates-mirror.example", StringComparison.OrdinalIgnoreCase)))
            {
                return (false, "URL de actualización rechazada: origen no autorizado.", null);
            }

            // The version names the zip and the staging folder, so it must stay a plain name inside UpdatesDir.
            if (Path.GetFileName(manifest.Version) != manifest.Version)
                return (false, "Versión de actualización rechazada: no es un nombre de versión válido.", null);

            Directory.CreateDirectory(UpdatesDir);
            var zipPath = Path.Combine(UpdatesDir, "CalveNia-" + manifest.Version + ".zip");
            var stageDir = Path.Combine(UpdatesDir, "staged-" + manifest.Version);
            if (Directory.Exists(stageDir)) Directory.Delete(stageDir, true);
            Directory.CreateDirectory(stageDir);

            onProgress?.Invoke(5, "Conectando con servidor seguro (" + uri.Host + ")...");
            using (var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                var total = resp.Content.Headers.ContentLength ?? -1L;
                using (var netStream = await resp.Content.ReadAsStreamAsync())
                using (var fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                {
                    var buffer = new byte[81920];
                    long readTotal = 0;
                    int read, lastPct = 5;
                    while ((read = await netStream.ReadAsync(buffer.AsMemory(0, buffer.Length))) > 0)
                    {
                        await fileStream.WriteAsync(buffer.AsMemory(0, read));
                        readTotal += read;
                        if (total > 0)
                        {
                            var pct = (int)Math.Min(85, 5 + (readTotal * 80 / total));
                            if (pct >= lastPct + 5)
                            {
                                lastPct = pct;
                                onProgress?.Invoke(pct, $"Descargando actualización v{manifest.Version} ({readTotal / 1_048_576.0:F1} MB)...");
                            }
                        }
                    }
                }
            }

            onProgress?.Invoke(88, "Verificando integridad criptográfica SHA-256...");
            // Verify zip hash
            if (!string.IsNullOrWhiteSpace(manifest.ZipSha256))
            {
                using var fs = File.OpenRead(zipPath);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs));
                if (!FixedEqualsHex(hash, manifest.ZipSha256))
                {
                    fs.Dispose();
                    TryDeleteFile(zipPath);
                    return (false, "Fallo de seguridad: el hash SHA-256 del paquete descargado no coincide con el manifiesto oficial.", null);
                }
            }

            // Extract
            ZipFile.ExtractToDirectory(zipPath, stageDir, overwriteFiles: true);
            TryDeleteFile(zipPath); // no dejar payloads descargados para evitar multi-elevación CWE-276

            var stagedExe = Path.Combine(stageDir, "CalveNia.exe");
            if (!File.Exists(stagedExe))
                return (false, "El paquete descargado no contiene CalveNia.exe.", null);

            // Verify exe hash
            if (!string.IsNullOrWhiteSpace(manifest.ExeSha256))
            {
                using var fs = File.OpenRead(stagedExe);
                var hash = Convert.ToHexString(await SHA256.HashDataAsync(fs));
                if (!FixedEqualsHex(hash, manifest.ExeSha256))
                {
                    fs.Dispose();
                    Directory.Delete(stageDir, true);
                    return (false, "Fallo de seguridad: el hash SHA-256 de CalveNia.exe fue alterado.", null);
                }
            }

            // Verify Authenticode signature + thumbprint
            onProgress?.Invoke(95, "Verificando firma digital Authenticode X509...");
            try
            {
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(stagedExe));
                var thumbprintOk = cert.Thumbprint.Equals(OfficialThumbprint, StringComparison.OrdinalIgnoreCase);
                var subjectOk = cert.Subject.Contains("NorreRo", StringComparison.OrdinalIgnoreCase)
                    && ChainBuilds(cert) && ScanCacheService.VerifyFileSignature(stagedExe);
                if (!thumbprintOk || !subjectOk)
                {
                    Directory.Delete(stageDir, true);
                    return (false, "Certificado digital desconocido (" + cert.Subject + "). Actualización bloqueada.", null);
                }
            }
            catch
            {
                Directory.Delete(stageDir, true);
                return (false, "El ejecutable descargado no cuenta con firma digital Authenticode válida. Actualización abortada.", null);
            }

            onProgress?.Invoke(100, $"Actualización v{manifest.Version} verificada y lista para aplicar.");
            return (true, "Verificación SHA-256 y X509 exitosa.", stagedExe);
        }
        catch (Exception ex)
        {
            return (false, "Error descargando actualización: " + ex.Message, null);
        }
    }

    /// <summary>
    /// Reemplazo atómico del .exe en ejecución mediante un script PowerShell lanzado
    /// independiente del proceso actual. Este script espera a que la app actual se cierre,
    /// renombra el binario vigente como .exe.bak y copia el verificado. Si falla el
    /// movimiento por falta de permisos, muestra un MessageBox con el enlace oficial.
    /// </summary>
    public static (bool ok, string message) LaunchAtomicSwapAndRestart(string stagedExePath)
    {
        var currentExe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            return (false, "No se pudo determinar la ruta del ejecutable actual.");
        if (!File.Exists(stagedExePath))
            return (false, "No se encontró el binario verificado para actualizar.");

        // Determinar si se requiere elevación (UAC runas) si el directorio no permite escritura
        bool needsElevation = !CanWriteToDirectory(Path.GetDirectoryName(currentExe));

        var pid = Environment.ProcessId;
        Directory.CreateDirectory(UpdatesDir);
        var script = Path.Combine(UpdatesDir, "swap-" + Guid.NewGuid().ToString("N")[..6] + ".ps1");

        var dst = currentExe.Replace("'", "''");
        var bak = (currentExe + ".bak").Replace("'", "''");
        var src = stagedExePath.Replace("'", "''");
        var log = Path.Combine(UpdatesDir, "last-update.log").Replace("'", "''");

        var ps = $@"
$ErrorActionPreference = 'Stop'
try {{
    Wait-Process -Id {pid} -Timeout 25 -ErrorAction SilentlyContinue
    $swapped = $false
    for ($attempt = 1; $attempt -le 20; $attempt++) {{
        Start-Sleep -Milliseconds 600
        try {{
            if (Test-Path -LiteralPath '{bak}') {{ Remove-Item -LiteralPath '{bak}' -Force -ErrorAction SilentlyContinue }}
            if (Test-Path -LiteralPath '{dst}') {{
                Move-Item -LiteralPath '{dst}' -Destination '{bak}' -Force
            }}
            Copy-Item -LiteralPath '{src}' -Destination '{dst}' -Force
            $swapped = $true
            break
        }} catch {{
            if (-not (Test-Path -LiteralPath '{dst}') -and (Test-Path -LiteralPath '{bak}')) {{
                Move-Item -LiteralPath '{bak}' -Destination '{dst}' -Force -ErrorAction SilentlyContinue
            }}
            if ($attempt -eq 20) {{ throw }}
        }}
    }}
    if ($swapped) {{
        Set-Content -LiteralPath '{log}' -Value ""OK $(Get-Date -Format o) -> '{dst}'"" -Encoding UTF8
        Start-Process -FilePath '{dst}' -WorkingDirectory (Split-Path -Parent '{dst}')
    }}
}} catch {{
    Set-Content -LiteralPath '{log}' -Value ""ERR $(Get-Date -Format o): $($_.Exception.Message)"" -Encoding UTF8
    if (-not (Test-Path -LiteralPath '{dst}') -and (Test-Path -LiteralPath '{bak}')) {{
        Move-Item -LiteralPath '{bak}' -Destination '{dst}' -Force -ErrorAction SilentlyContinue
    }}
    Add-Type -AssemblyName System.Windows.Forms
    $ans = [System.Windows.Forms.MessageBox]::Show(
        ""No se pudo completar la actualizacion automatica de CalveNia en esta carpeta.`n`nPor favor descarga la nueva version manualmente desde nuestro portal oficial.`n`n¿Deseas abrir la pagina de descarga ahora?"",
        ""CalveNia — Descarga Manual Requerida"",
        [System.Windows.Forms.MessageBoxButtons]::YesNo,
        [System.Windows.Forms.MessageBoxIcon]::Warning)
    if ($ans -eq [System.Windows.Forms.DialogResult]::Yes) {{
        Start-Process '{OfficialDownloadPortalUrl}'
    }}
    if (Test-Path -LiteralPath '{dst}') {{
        Start-Process -FilePath '{dst}' -WorkingDirectory (Split-Path -Parent '{dst}')
    }}
    exit 1
}}
";
        File.WriteAllText(script, ps, Encoding.UTF8);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"",
                UseShellExecute = needsElevation,
                CreateNoWindow = !needsElevation,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            if (needsElevation)
            {
                psi.Verb = "runas";
            }
            Process.Start(psi);
            return (true, "Aplicando actualización y reiniciando CalveNia...");
        }
        catch (Exception ex)
        {
            return (false, "No se pudo iniciar el reemplazo de actualización: " + ex.Message);
        }
    }

    private static bool ChainBuilds(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        return chain.Build(cert);
    }

    private static bool CanWriteToDirectory(string? dir)
    {
        try
        {
            var testFile = Path.Combine(dir!, $".renleno_write_test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(testFile, "ok");
            File.Delete(testFile);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Parseo SemVer robusto que descarta sufijos de release/build (ej. "9.3.0-alpha+build9" → 9.3.0).</summary>
    private static Version ParseSafeVersion(string v)
    {
        // Sanear: quitar prefijo 'v' o 'V', aplicar trim, y cortar todo lo que siga tras '+' o '-' (SemVer build/pre-release tags)
        var clean = v.Trim().TrimStart('v', 'V').Split('+')[0].Split('-')[0];
        if (!Version.TryParse(clean, out var parsed)) return new Version(0, 0, 0);
        return parsed;
    }

    /// <summary>
    /// Comparación criptográfica SHA-256 de tiempo constante protegida contra Timing Attacks.
    /// Compara los códigos en modo byte-a-byte ignorando discrepancias de formato en MAYÚSCULAS/minúsculas.
    /// </summary>
    private static bool FixedEqualsHex(string a, string b)
    {
        var aBytes = Encoding.ASCII.GetBytes(a.Trim().ToUpperInvariant());
        var bBytes = Encoding.ASCII.GetBytes(b.Trim().ToUpperInvariant());
        return aBytes.Length == bBytes.Length && CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    private static void TryDeleteFile(string? p)
    {
        try { if (File.Exists(p)) File.Delete(p); } catch { /* silencioso */ }
    }
}
