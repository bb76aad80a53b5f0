using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalveNia.Services;

/// <summary>Escudo de navegadores (extensiones) y protector anti-ClipBanker del portapapeles.</summary>
public sealed class BrowserAndClipboardShieldService : IDisposable
{
    // --- Extensiones de navegadores Chromium ---

    /// <summary>Carpeta "User Data" de cada navegador Chromium bajo %LOCALAPPDATA%.</summary>
    private static readonly (string Browser, string[] UserData)[] ChromiumBrowsers =
    {
        ("Google Chrome", new[] { "Google", "Chrome", "User Data" }),
        ("Microsoft Edge", new[] { "Microsoft", "Edge", "User Data" }),
        ("Brave", new[] { "BraveSoftware", "Brave-Browser", "User Data" }),
        ("Vivaldi", new[] { "Vivaldi", "User Data" }),
        ("Chromium", new[] { "Chromium", "User Data" })
    };

    /// <summary>Hosts de actualización de las tiendas oficiales (Chrome Web Store, Edge Add-ons).</summary>
    private static readonly HashSet<string> StoreUpdateHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "clients2.google.com", "edge.microsoft.com"
    };

    private static readonly HashSet<string> AllSitesPatterns = new(StringComparer.OrdinalIgnoreCase)
    {
        "<all_urls>", "*://*/*", "http://*/*", "https://*/*", "file:///*"
    };

    private static readonly HashSet<string> SensitivePermissions = new(StringComparer.OrdinalIgnoreCase)
    {
        "nativeMessaging", "debugger", "proxy", "webRequest", "webRequestBlocking", "management", "cookies",
        "clipboardRead", "clipboardWrite", "history", "privacy", "desktopCapture", "tabCapture"
    };

    public Task<BrowserSecurityReport> AuditBrowsersAsync() => Task.Run(() =>
    {
        var report = new BrowserSecurityReport();
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var browsersFound = new HashSet<string>();

        foreach (var (browser, userData) in ChromiumBrowsers)
        {
            var root = Path.Combine(new[] { localAppData }.Concat(userData).ToArray());
            if (!Directory.Exists(root)) continue;
            foreach (var profileDir in Directory.EnumerateDirectories(root))
            {
                var extRoot = Path.Combine(profileDir, "Extensions");
                if (!Directory.Exists(extRoot)) continue;
                browsersFound.Add(browser);
                var fromStore = WebStoreIds(profileDir);
                foreach (var idDir in Directory.EnumerateDirectories(extRoot))
                {
                    try
                    {
                        var item = ReadExtension(browser, Path.GetFileName(profileDir), idDir, fromStore);
                        if (item != null) report.Extensions.Add(item);
                    }
                    catch { /* manifiesto ilegible: se omite */ }
                }
            }
        }

        foreach (var ext in report.Extensions.Where(e => e.RiskLevel != "LOW"))
        {
            bool high = ext.RiskLevel == "HIGH";
            report.Alerts.Add(new WebAuditFinding
            {
                Severity = ext.RiskLevel,
                Category = "Extensiones de Navegador",
                Title = (high ? "Extensión de alto riesgo: " : "Extensión a revisar: ") + ext.Name,
                Detail = $"{ext.Browser} ({ext.Profile}), id {ext.ExtensionId} v{ext.Version}: {ext.Reason}",
                Fix = high
                    ? "Si no la instalaste tú, quítala desde la página de extensiones del navegador (chrome://extensions, edge://extensions) y cambia las contraseñas usadas en ese navegador."
                    : "Confirma que la instalaste tú y que aún la necesitas; si no, quítala desde la página de extensiones del navegador."
            });
        }
        foreach (var a in _clipAlerts)
        {
            report.Alerts.Add(new WebAuditFinding
            {
                Severity = "CRITICAL",
                Category = "Portapapeles (ClipBanker)",
                Title = $"Secuestro de portapapeles bloqueado ({a.DataType})",
                Detail = $"{a.Timestamp:dd/MM/yyyy HH:mm:ss}: se intentó cambiar {a.OriginalMasked} por «{a.Hijacked.AttackerValue}»." +
                         (a.RestoredOriginal ? " Se restauró el valor original." : " No se pudo restaurar el valor original."),
                Fix = "Un malware ClipBanker sigue activo en el equipo: ejecuta un análisis completo y verifica cada CLABE, tarjeta o billetera antes de pegarla."
            });
        }

        report.TotalExtensions = report.Extensions.Count;
        report.HighRiskExtensions = report.Extensions.Count(e => e.RiskLevel == "HIGH");
        int medium = report.Extensions.Count(e => e.RiskLevel == "MEDIUM");
        report.ClipboardGuardActive = IsClipboardGuardRunning;
        report.ClipboardInterceptions = InterceptionsCount;
        report.Score = Math.Max(0, 100 - 30 * report.HighRiskExtensions - 10 * medium - 20 * _clipAlerts.Count);
        report.Summary = (report.TotalExtensions == 0
                ? "No se encontraron extensiones en navegadores Chromium (Chrome, Edge, Brave, Vivaldi, Chromium)."
                : $"{report.TotalExtensions} extensiones revisadas en {browsersFound.Count} navegador(es): {report.HighRiskExtensions} de alto riesgo, {medium} a revisar.")
            + (report.ClipboardGuardActive ? $" Protector de portapapeles activo ({report.ClipboardInterceptions} intento(s) de secuestro bloqueados)." : " Protector de portapapeles desactivado.");
        return report;
    });

    /// <summary>Ids que el perfil registra como instalados desde la tienda (extensions.settings.&lt;id&gt;.from_webstore).</summary>
    private static HashSet<string> WebStoreIds(string profileDir)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new[] { "Preferences", "Secure Preferences" })
        {
            try
            {
                var path = Path.Combine(profileDir, file);
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (!doc.RootElement.TryGetProperty("extensions", out var exts) || !exts.TryGetProperty("settings", out var settings)) continue;
                foreach (var s in settings.EnumerateObject())
                    if (s.Value.ValueKind == JsonValueKind.Object && s.Value.TryGetProperty("from_webstore", out var fw) && fw.ValueKind == JsonValueKind.True)
                        ids.Add(s.Name);
            }
            catch { /* preferencias ilegibles: se decide por el update_url del manifiesto */ }
        }
        return ids;
    }

    private static BrowserExtensionItem? ReadExtension(string browser, string profile, string idDir, HashSet<string> fromStore)
    {
        // Extensions\<id>\<versión>\manifest.json; with several versions left behind, the newest one.
        var versionDir = Directory.EnumerateDirectories(idDir)
            .Where(d => File.Exists(Path.Combine(d, "manifest.json")))
            .OrderByDescending(d => Version.TryParse(Path.GetFileName(d).Split('_')[0], out var v) ? v : new Version(0, 0))
            .FirstOrDefault();
        if (versionDir == null) return null;

        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(versionDir, "manifest.json")));
        var m = doc.RootElement;
        string id = Path.GetFileName(idDir);

        var requested = Strings(m, "permissions").Concat(Strings(m, "host_permissions"));
        if (m.TryGetProperty("content_scripts", out var cs) && cs.ValueKind == JsonValueKind.Array)
            requested = requested.Concat(cs.EnumerateArray().SelectMany(c => Strings(c, "matches")));
        var risky = requested.Where(p => AllSitesPatterns.Contains(p) || SensitivePermissions.Contains(p))
                             .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        string updateUrl = m.TryGetProperty("update_url", out var u) ? u.GetString() ?? "" : "";
        bool official = fromStore.Contains(id) ||
                        (Uri.TryCreate(updateUrl, UriKind.Absolute, out var uri) && StoreUpdateHosts.Contains(uri.Host));

        bool allSites = risky.Any(AllSitesPatterns.Contains);
        var sensitive = risky.Where(SensitivePermissions.Contains).ToList();
        string level = !official ? (risky.Count > 0 ? "HIGH" : "MEDIUM")
                     : allSites && sensitive.Count > 0 ? "MEDIUM" : "LOW";

        var reasons = new List<string> { official ? "instalada desde la tienda oficial" : "instalada fuera de la tienda oficial (carga lateral o programa externo)" };
        if (allSites) reasons.Add("puede leer y modificar todos los sitios web que visitas");
        if (sensitive.Count > 0) reasons.Add("permisos sensibles: " + string.Join(", ", sensitive));
        if (risky.Count == 0) reasons.Add("sin permisos de riesgo");

        return new BrowserExtensionItem
        {
            Browser = browser,
            Profile = profile,
            ExtensionId = id,
            Name = Localize(m.TryGetProperty("name", out var n) ? n.GetString() ?? id : id, m, versionDir),
            Version = m.TryGetProperty("version", out var ver) ? ver.GetString() ?? "" : "",
            RiskyPermissions = risky,
            RiskLevel = level,
            Reason = string.Join("; ", reasons) + ".",
            FolderPath = versionDir,
            FromOfficialStore = official
        };
    }

    private static IEnumerable<string> Strings(JsonElement obj, string prop) =>
        obj.TryGetProperty(prop, out var arr) && arr.ValueKind == JsonValueKind.Array
            ? arr.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
            : Enumerable.Empty<string>();

    /// <summary>"__MSG_clave__" -> _locales/&lt;idioma&gt;/messages.json (idioma del usuario, luego default_locale).</summary>
    private static string Localize(string value, JsonElement manifest, string dir)
    {
        var match = Regex.Match(value, "^__MSG_(.+)__$");
        if (!match.Success) return value;
        var ui = CultureInfo.CurrentUICulture;
        string? def = manifest.TryGetProperty("default_locale", out var d) ? d.GetString() : null;
        foreach (var locale in new[] { ui.Name.Replace('-', '_'), ui.TwoLetterISOLanguageName, def }.Where(l => !string.IsNullOrEmpty(l)))
        {
            try
            {
                var file = Path.Combine(dir, "_locales", locale!, "messages.json");
                if (!File.Exists(file)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (var entry in doc.RootElement.EnumerateObject())
                    if (entry.Name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase) && entry.Value.TryGetProperty("message", out var msg))
                        return msg.GetString() ?? value;
            }
            catch { }
        }
        return value;
    }

    // --- Protector anti-ClipBanker ---

    /// <summary>Un valor copiado que cambia por otro del mismo tipo en menos de esto se considera secuestrado.</summary>
    private static readonly TimeSpan SwapWindow = TimeSpan.FromSeconds(3);
    private const int PollMs = 200;

    private static readonly Regex WalletPattern = new(
        "^(bc1[a-z0-9]{25,59}|[13][a-km-zA-HJ-NP-Z1-9]{25,34}|0x[0-9a-fA-F]{40}|T[1-9A-HJ-NP-Za-km-z]{33}|ltc1[a-z0-9]{39,59}|[LM][a-km-zA-HJ-NP-Z1-9]{26,33})$");

    private readonly ConcurrentQueue<ClipBankerAlert> _clipAlerts = new();
    private readonly object _sync = new();
    private ManualResetEvent? _stopClipboard;
    private int _interceptions;

    public event Action<string, string, string>? OnClipboardHijackDetected;

    public bool IsClipboardGuardRunning { get { lock (_sync) return _stopClipboard != null; } }

    public int InterceptionsCount => Volatile.Read(ref _interceptions);

    public void Start()
    {
        lock (_sync)
        {
            if (_stopClipboard != null) return;
            var stop = _stopClipboard = new ManualResetEvent(false);
            // WinForms' Clipboard needs an STA thread. Started from the window, the calls run on its UI thread: a
            // second thread on Mono's X11 connection left the UI thread waiting forever for an X event.
            var ui = SynchronizationContext.Current;
            var t = new Thread(() => WatchClipboard(stop, ui)) { IsBackground = true, Name = "CalveNia anti-ClipBanker" };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }
    }

    public void Stop()
    {
        // Not joined: the guard thread may be waiting on the UI thread that calls Stop; it ends at its next poll.
        lock (_sync)
        {
            _stopClipboard?.Set();
            _stopClipboard = null;
        }
    }

    public void Dispose() => Stop();

    private void WatchClipboard(ManualResetEvent stop, SynchronizationContext? ui)
    {
        void OnUi(Action call) { if (ui == null) call(); else ui.Send(_ => call(), null); }
        string? lastText = null, lastKind = null;
        var lastAt = DateTime.MinValue; // what was already there at start counts as old
        bool primed = false;
        for (int wait = 0; !stop.WaitOne(wait); wait = PollMs)
        {
            string? text = null;
            try { OnUi(() => text = Clipboard.ContainsText() ? Clipboard.GetText() : null); }
            catch { continue; } // portapapeles ocupado por otro programa
            if (!primed) { primed = true; lastText = text; lastKind = text == null ? null : Classify(text); continue; }
            if (text == null || text == lastText) continue;

            var kind = Classify(text);
            if (kind != null && kind == lastKind && DateTime.UtcNow - lastAt <= SwapWindow &&
                !Compact(text).Equals(Compact(lastText!), StringComparison.OrdinalIgnoreCase))
            {
                string original = lastText!, attacker = text.Trim(), masked = Mask(Compact(original));
                bool restored;
                try { OnUi(() => Clipboard.SetText(original)); restored = true; } catch { restored = false; }
                Interlocked.Increment(ref _interceptions);
                _clipAlerts.Enqueue(new ClipBankerAlert
                {
                    DataType = kind,
                    OriginalMasked = masked,
                    Hijacked = new HijackedValue { AttackerValue = attacker },
                    RestoredOriginal = restored
                });
                OnClipboardHijackDetected?.Invoke(kind, masked, attacker);
                if (restored) continue; // the original stays the last copied value
            }
            lastText = text; lastKind = kind; lastAt = DateTime.UtcNow;
        }
        stop.Dispose();
    }

    private static string Compact(string s) => Regex.Replace(s, @"[\s-]", "");

    private static string? Classify(string text)
    {
        var v = Compact(text);
        if (Regex.IsMatch(v, @"^\d{18}$")) return "CLABE interbancaria";
        if (Regex.IsMatch(v, @"^\d{13,19}$") && LuhnValid(v)) return "número de tarjeta";
        if (WalletPattern.IsMatch(v)) return "billetera de criptomonedas";
        return null;
    }

    private static bool LuhnValid(string digits)
    {
        int sum = 0;
        for (int i = 0; i < digits.Length; i++)
        {
            int d = digits[digits.Length - 1 - i] - '0';
            if (i % 2 == 1) { d *= 2; if (d > 9) d -= 9; }
            sum += d;
        }
        return sum % 10 == 0;
    }

    private static string Mask(string v) =>
        v.Length <= 8 ? new string('*', v.Length) : v.Substring(0, 4) + new string('*', v.Length - 8) + v.Substring(v.Length - 4);
}
