using System.Diagnostics;

namespace CalveNia.Services;

/// <summary>
/// Indicios de intrusión leídos de los registros Security y System de los últimos días. Ok es
/// false cuando no se pudo leer ninguno de los dos (Security exige administrador).
/// </summary>
public sealed class WindowsForensicsReport
{
    public bool Ok { get; set; }
    public DateTime Since { get; set; }
    public int EventsReviewed { get; set; }
    public List<string> LogsRead { get; set; } = new();
    public List<string> LogsUnavailable { get; set; } = new();
    /// <summary>Inicios de sesión fallidos (4625) por cuenta "DOMINIO\usuario".</summary>
    public Dictionary<string, int> FailedLogonsByAccount { get; set; } = new();
    public string Summary { get; set; } = "";
    public List<WebAuditFinding> Findings { get; set; } = new();
}

/// <summary>Forense del Visor de Eventos (Security / System).</summary>
public static class WindowsEventForensicsService
{
    private const int WindowDays = 7;
    // Failed logons on one account at or above this count within the window read as password guessing.
    private const int BruteForceThreshold = 5;
    private const string SecurityAuditing = "Microsoft-Windows-Security-Auditing";
    private const string EventlogSource = "Microsoft-Windows-Eventlog";

    public static Task<WindowsForensicsReport> RunForensicsAuditAsync() => Task.Run(() =>
    {
        var report = new WindowsForensicsReport { Since = DateTime.Now.AddDays(-WindowDays) };
        var sourceIps = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        var services = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var logName in new[] { "Security", "System" })
        {
            try
            {
                using var log = new EventLog(logName);
                var entries = log.Entries;
                // Entries run oldest to newest, so the walk goes backwards and stops at the window's start.
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    var e = entries[i];
                    if (e.TimeGenerated < report.Since) break;
                    report.EventsReviewed++;
                    Inspect(report, logName, e, sourceIps, services);
                }
                report.LogsRead.Add(logName);
            }
            catch (Exception ex)
            {
                report.LogsUnavailable.Add($"{logName}: {ex.Message}");
            }
        }

        foreach (var kv in report.FailedLogonsByAccount.OrderByDescending(kv => kv.Value))
        {
            string origins = sourceIps.TryGetValue(kv.Key, out var ips) && ips.Count > 0 ? $" desde {string.Join(", ", ips.Take(5))}" : "";
            bool brute = kv.Value >= BruteForceThreshold;
            Add(report, brute ? "HIGH" : "LOW", "Inicios de sesión fallidos (T1110) · Evento 4625",
                brute ? $"Posible ataque de fuerza bruta contra la cuenta {kv.Key}" : $"Inicios de sesión fallidos en la cuenta {kv.Key}",
                $"{kv.Value} intento(s) fallido(s) en los últimos {WindowDays} días{origins}.",
                brute ? "Cambia la contraseña de la cuenta, activa el bloqueo por intentos fallidos y cierra el acceso remoto (RDP/SMB) desde redes no confiables."
                      : "Si no reconoces estos intentos, cambia la contraseña de la cuenta.");
        }

        report.Ok = report.LogsRead.Count > 0;
        int critical = report.Findings.Count(f => f.Severity == "CRITICAL");
        string unread = report.LogsUnavailable.Count > 0 ? $" No se pudo leer: {string.Join("; ", report.LogsUnavailable)}." : "";
        report.Summary = !report.Ok
            ? $"No se pudieron leer los registros de eventos Security y System (ejecuta CalveNia como administrador).{unread}"
            : report.Findings.Count == 0
                ? $"Sin indicios de intrusión en el Visor de Eventos de los últimos {WindowDays} días ({report.EventsReviewed} eventos revisados).{unread}"
                : $"Se revisaron {report.EventsReviewed} eventos de los últimos {WindowDays} días: {report.Findings.Count} indicio(s) de intrusión, {critical} crítico(s).{unread}";
        return report;
    });

    private static void Inspect(WindowsForensicsReport report, string logName, EventLogEntry e,
        Dictionary<string, HashSet<string>> sourceIps, HashSet<string> services)
    {
        // The low word of InstanceId is the event id Windows shows (7045 is logged as 0x40001B85).
        int id = (int)(e.InstanceId & 0xFFFF);
        var s = e.ReplacementStrings ?? Array.Empty<string>();
        // Insertion strings by position, as each event's template defines them; "-" means empty.
        string Arg(int i) => i < s.Length && !string.IsNullOrWhiteSpace(s[i]) && s[i] != "-" ? s[i].Trim() : "";
        string Account(int domain, int user) => Arg(domain) == "" ? Arg(user) : $"{Arg(domain)}\\{Arg(user)}";
        string when = e.TimeGenerated.ToString("yyyy-MM-dd HH:mm");

        switch ($"{logName}:{id}:{e.Source}")
        {
            case "Security:4625:" + SecurityAuditing:
            {
                string account = Account(6, 5);
                if (Arg(5) == "") account = "(cuenta desconocida)";
                report.FailedLogonsByAccount[account] = report.FailedLogonsByAccount.TryGetValue(account, out var n) ? n + 1 : 1;
                if (Arg(19) != "")
                {
                    if (!sourceIps.TryGetValue(account, out var ips)) sourceIps[account] = ips = new(StringComparer.OrdinalIgnoreCase);
                    ips.Add(Arg(19));
                }
                break;
            }
            case "Security:4720:" + SecurityAuditing:
                Add(report, "HIGH", "Cuenta creada (T1136.001) · Evento 4720",
                    $"Se creó la cuenta de usuario {Account(1, 0)}",
                    $"Creada por {Account(5, 4)} el {when}.",
                    "Si no creaste esta cuenta, deshabilítala (net user NOMBRE /active:no) y revisa quién tiene privilegios de administrador.");
                break;
            case "Security:4732:" + SecurityAuditing:
            case "Security:4728:" + SecurityAuditing:
            {
                string group = Arg(2), sid = Arg(4);
                // Local Administrators (S-1-5-32-544), Domain Admins (-512) and Enterprise Admins (-519);
                // the name check covers localised group names.
                bool admins = sid == "S-1-5-32-544" || sid.EndsWith("-512") || sid.EndsWith("-519")
                              || group.IndexOf("admin", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!admins) break;
                string member = Arg(0) != "" ? Arg(0) : Arg(1);
                Add(report, "CRITICAL", $"Elevación a administrador (T1098) · Evento {id}",
                    $"Se agregó {member} al grupo {group}",
                    $"Cambio hecho por {Account(7, 6)} el {when}.",
                    $"Si no autorizaste este cambio, quita la cuenta del grupo (net localgroup \"{group}\" CUENTA /delete) y cambia las contraseñas de administrador.");
                break;
            }
            case "Security:1102:" + EventlogSource:
                Add(report, "CRITICAL", "Borrado de rastros (T1070.001) · Evento 1102",
                    "Se borró el registro de auditoría de Seguridad",
                    $"Borrado por {Account(2, 1)} el {when}. Borrar el registro de Seguridad es una técnica típica para ocultar una intrusión.",
                    "Confirma quién lo hizo; si nadie lo autorizó, trata el equipo como comprometido y revisa cuentas, servicios y tareas programadas.");
                break;
            case "System:104:" + EventlogSource:
                Add(report, "HIGH", "Borrado de rastros (T1070.001) · Evento 104",
                    $"Se borró el registro de eventos {(Arg(2) != "" ? Arg(2) : "de Windows")}",
                    $"Borrado por {Account(1, 0)} el {when}.",
                    "Confirma quién borró el registro; si nadie lo autorizó, revisa el equipo en busca de persistencia.");
                break;
            case "System:7045:Service Control Manager":
                AddService(report, services, 7045, Arg(0), Arg(1), Arg(4), when);
                break;
            case "Security:4697:" + SecurityAuditing:
                AddService(report, services, 4697, Arg(4), Arg(5), Arg(8), when);
                break;
        }
    }

    private static void AddService(WindowsForensicsReport report, HashSet<string> services, int id, string name, string image, string account, string when)
    {
        // Windows logs one installation as both 7045 (System) and 4697 (Security): one finding per service.
        if (name == "" || !services.Add(name)) return;
        string img = image.ToLowerInvariant();
        bool suspicious = new[] { @"\users\", @"\temp\", @"\appdata\", @"\programdata\", "powershell", "cmd.exe /c", "cmd /c", "mshta", "rundll32" }
            .Any(img.Contains);
        Add(report, suspicious ? "CRITICAL" : "MEDIUM", $"Servicio instalado (T1543.003) · Evento {id}",
            $"Se instaló el servicio {name}",
            $"Ejecutable: {image}. Cuenta: {(account != "" ? account : "N/D")}. Fecha: {when}."
                + (suspicious ? " El ejecutable está en una carpeta de usuario/temporal o lanza un intérprete de comandos." : ""),
            $"Si no reconoces el servicio, detenlo y deshabilítalo (sc stop \"{name}\" y sc config \"{name}\" start= disabled) y analiza el ejecutable.");
    }

    private static void Add(WindowsForensicsReport report, string severity, string category, string title, string detail, string fix) =>
        report.Findings.Add(new WebAuditFinding { Severity = severity, Category = category, Title = title, Detail = detail, Fix = fix });
}
