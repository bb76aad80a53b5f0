using CalveNia.Models;

namespace CalveNia.Services;

/// <summary>Escudo en tiempo real sobre las carpetas donde llegan descargas y archivos soltados.</summary>
public sealed class RealTimeShieldService : IDisposable
{
    private static readonly HashSet<string> ExecutableExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".msi", ".scr", ".com", ".sys"
    };

    private static readonly HashSet<string> ScriptExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".ps1", ".psm1", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".hta",
        ".php", ".phtml", ".jsp", ".jspx", ".asp", ".aspx", ".py", ".sh"
    };

    // A file being written raises several Created/Changed events; it is analysed once it has
    // been quiet for this long.
    private const int QuietMs = 800;

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly Dictionary<string, System.Threading.Timer> _pending = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();
    private volatile CloudPolicy _policy;

    public RealTimeShieldService(CloudPolicy policy) => _policy = policy;

    public event Action<RealTimeEvent>? OnEvent;

    public bool IsRunning { get; private set; }

    /// <summary>Descargas (carpeta conocida bajo el perfil), Escritorio y la carpeta temporal.</summary>
    private static IEnumerable<string> WatchedFolders() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        Path.GetTempPath()
    }.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
     .Select(d => Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar))
     .Distinct(StringComparer.OrdinalIgnoreCase);

    public void Start()
    {
        lock (_sync)
        {
            if (IsRunning) return;
            foreach (var dir in WatchedFolders())
            {
                try
                {
                    var w = new FileSystemWatcher(dir)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                        IncludeSubdirectories = false
                    };
                    w.Created += (_, e) => Schedule(e.FullPath);
                    w.Changed += (_, e) => Schedule(e.FullPath);
                    // A finished browser download is renamed from .crdownload/.part to its name.
                    w.Renamed += (_, e) => Schedule(e.FullPath);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch { /* carpeta sin acceso: se vigilan las demás */ }
            }
            IsRunning = true;
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            foreach (var t in _pending.Values) t.Dispose();
            _pending.Clear();
            IsRunning = false;
        }
    }

    public void UpdatePolicy(CloudPolicy policy) => _policy = policy;

    public void Dispose() => Stop();

    private void Schedule(string path)
    {
        var ext = Path.GetExtension(path);
        if (!ExecutableExts.Contains(ext) && !ScriptExts.Contains(ext)) return;

        // Each new event for the same path pushes its analysis back (debounce).
        lock (_sync)
        {
            if (!IsRunning) return;
            if (!_pending.TryGetValue(path, out var timer))
                _pending[path] = timer = new System.Threading.Timer(_ => Analyze(path));
            timer.Change(QuietMs, Timeout.Infinite);
        }
    }

    private void Analyze(string path)
    {
        lock (_sync)
        {
            if (!_pending.TryGetValue(path, out var t)) return; // stopped meanwhile
            _pending.Remove(path);
            t.Dispose();
        }

        RealTimeEvent ev;
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length == 0) return;
            ev = ExecutableExts.Contains(fi.Extension) ? AnalyzeExecutable(fi) : AnalyzeScript(fi);
        }
        catch (Exception ex)
        {
            ev = new RealTimeEvent { Nivel = "WARNING", Detalle = $"No se pudo analizar el archivo: {ex.Message}" };
        }
        ev.Archivo = Path.GetFileName(path);
        ev.Ruta = path;
        OnEvent?.Invoke(ev);
    }

    private RealTimeEvent AnalyzeExecutable(FileInfo fi)
    {
        if (fi.Length > 15 * 1024 * 1024)
            return new RealTimeEvent { Nivel = "WARNING", Detalle = "Ejecutable nuevo demasiado grande para el análisis en tiempo real (más de 15 MB). Analízalo manualmente antes de abrirlo." };

        var (trusted, signer) = ScanCacheService.CheckDigitalSignature(fi.FullName);
        if (trusted)
            return new RealTimeEvent { Nivel = "OK", Detalle = $"Ejecutable con firma digital confiable ({signer})." };

        var audit = WindowsAuditService.AnalyzeBinary(0, fi.FullName, _policy);
        if (audit.HashBloqueado)
            return new RealTimeEvent { Nivel = "CRITICAL", Detalle = $"Hash en la lista negra global (SHA-256 {audit.Sha256}). No lo ejecutes: ponlo en cuarentena. {audit.Motivo}".TrimEnd() };
        if (audit.Alerta)
            return new RealTimeEvent { Nivel = "WARNING", Detalle = $"Ejecutable sin firma sospechoso (entropía {audit.Entropia:0.00}): {audit.Motivo}" };
        return new RealTimeEvent { Nivel = "OK", Detalle = $"Ejecutable sin firma analizado: sin patrones maliciosos (entropía {audit.Entropia:0.00})." };
    }

    private static RealTimeEvent AnalyzeScript(FileInfo fi)
    {
        if (fi.Length > 2 * 1024 * 1024)
            return new RealTimeEvent { Nivel = "WARNING", Detalle = "Script nuevo demasiado grande para el análisis en tiempo real (más de 2 MB). Revísalo antes de ejecutarlo." };

        string content = File.ReadAllText(fi.FullName).ToLowerInvariant();
        // Same rule as the folder scan: the first signature of the catalog with a matching pattern wins.
        foreach (var sig in ThreatDatabaseService.GetDefaultCatalog())
        {
            var hit = sig.Patrones.FirstOrDefault(p => content.Contains(p.ToLowerInvariant()));
            if (hit == null) continue;
            return new RealTimeEvent
            {
                Nivel = sig.Severidad == "CRITICAL" ? "CRITICAL" : "WARNING",
                Detalle = $"{sig.Familia} [{sig.Mitre}]: patrón «{hit}» detectado. {sig.Descripcion}"
            };
        }
        return new RealTimeEvent { Nivel = "OK", Detalle = "Script analizado con la base de firmas: sin patrones maliciosos." };
    }
}
