// Stand-in for the cloud "AI" behind the policy webhook (telemetry -> verdict) and the chat webhook (Gemini chat).
// The verdict is derived from the telemetry received, in either shape the program sends (Program.RunCliAsync's
// PascalCase payload or MainForm.RunFullAuditAsync's camelCase context): each risk signal found yields a finding
// with its MITRE technique and a penalty, the score is 100 minus the penalties, the level follows the score.
// A chat answer is built from the message (a finding to explain, a PowerShell result to read, or a question) and
// the equipment context sent with it, analysed the same way.
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudStandIn;

record Finding(string Id, string Nivel, string MitreId, string Titulo, string Remediacion, string? PowerShellFix = null);

static class Analyst
{
    const string Motor = "nube-laboratorio-heuristico";
    static readonly Dictionary<int, string> RiskyPorts = new()
    {
        [21] = "FTP", [23] = "Telnet", [135] = "RPC", [139] = "NetBIOS", [445] = "SMB", [1433] = "SQL Server",
        [3306] = "MySQL", [3389] = "Escritorio remoto (RDP)", [5900] = "VNC", [5985] = "WinRM"
    };

    public static object Verdict(JsonElement telemetry)
    {
        var (findings, score) = Analyze(telemetry);
        string level = score < 50 ? "CRITICAL" : score < 75 ? "HIGH" : score < 90 ? "MEDIUM" : score < 100 ? "LOW" : "NONE";
        string device = Text(telemetry, "device|MachineName");
        return new
        {
            isMalicious = score < 75, riskLevel = level, score, motor = Motor,
            resumenEjecutivo = findings.Count == 0
                ? $"Telemetría de {device} evaluada en la nube: sin señales de riesgo ({score}/100)."
                : $"Telemetría de {device} evaluada en la nube: {findings.Count} hallazgo(s), riesgo {level} ({score}/100). " +
                  $"Prioridad: {findings.OrderBy(f => Rank(f.Nivel)).First().Titulo}.",
            hallazgos = findings
        };
    }

    static (List<Finding> Findings, int Score) Analyze(JsonElement t)
    {
        var findings = new List<Finding>();
        var penalties = new Dictionary<string, int>();
        void Add(string kind, int penalty, Finding f) { penalties[kind] = penalty; findings.Add(f); }

        foreach (var d in Items(t, "peripherals.teclado.suspDrivers|Audit.KeyboardDrivers.suspiciousKeyboardDrivers"))
            Add("kbd", 35, new($"CLOUD-KBD-{d.GetString()}", "CRITICAL", "T1056.001", $"Filtro de teclado no estándar: {d.GetString()}",
                "Comprueba el fabricante del driver y quítalo de UpperFilters si no lo instalaste tú; puede registrar tus pulsaciones."));
        if (Bool(t, "lanRadar.firewallActivo|Network.FirewallActivo") == false)
            Add("fw", 15, new("CLOUD-FIREWALL", "HIGH", "T1562.004", $"Firewall de Windows desactivado ({Text(t, "lanRadar.firewallDetalle|Network.FirewallDetalle")})",
                "Activa el firewall en los perfiles Dominio, Privado y Público.", "Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True"));
        foreach (var p in Items(t, "system.suspiciousProcesses|ProcessAudit.suspiciousProcessesList"))
            Add("proc", 20, new($"CLOUD-PROC-{Text(p, "Pid")}", "HIGH", "T1204.002", $"Proceso en carpeta temporal: {Text(p, "Nombre")} (PID {Text(p, "Pid")})",
                $"Revisa {Text(p, "Ruta")}; si no lo reconoces, termínalo y ponlo en cuarentena.", $"Stop-Process -Id {Text(p, "Pid")} -Force"));
        foreach (var b in Items(t, "binaryIntegrity.detailList|BinaryAudit.binaries").Where(b => Bool(b, "Alerta") == true))
            Add("bin", 30, new($"CLOUD-BIN-{Text(b, "Pid")}", "CRITICAL", "T1027", $"Binario sospechoso: {Path.GetFileName(Text(b, "Ruta").Replace('\\', '/'))}",
                $"{Text(b, "Motivo")} Pon {Text(b, "Ruta")} en cuarentena AES-256 y averigua de dónde llegó."));
        foreach (var s in Items(t, "hostSystemPosture.socketasSospechosos"))
            Add("sock", 25, new($"CLOUD-SOCK-{Text(s, "Pid")}", "HIGH", "T1071", $"Conexión sospechosa de {Text(s, "ProcessName")} hacia {Text(s, "RemoteEndpoint")}",
                Text(s, "Reason"), $"Stop-Process -Id {Text(s, "Pid")} -Force"));
        if (Bool(t, "hostSystemPosture.uacEnabled") == false)
            Add("uac", 15, new("CLOUD-UAC", "HIGH", "T1548.002", "Control de cuentas de usuario (UAC) desactivado", "Vuelve a activar UAC y reinicia.",
                @"Set-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System' -Name EnableLUA -Value 1"));
        if (Bool(t, "hostSystemPosture.defenderRunning") == false)
            Add("av", 20, new("CLOUD-DEFENDER", "HIGH", "T1562.001", "Microsoft Defender no está en ejecución",
                "Inicia el servicio de Defender y revisa qué lo detuvo.", "Start-Service -Name WinDefend"));
        if (Bool(t, "hostSystemPosture.smbV1Disabled") == false)
            Add("smb", 10, new("CLOUD-SMB1", "MEDIUM", "T1210", "Protocolo SMBv1 habilitado", "Deshabilita SMBv1 (explotado por gusanos como WannaCry).",
                "Disable-WindowsOptionalFeature -Online -FeatureName SMB1Protocol -NoRestart"));
        if (Bool(t, "lanRadar.arpSpoofingActivo") == true)
            Add("arp", 35, new("CLOUD-ARP", "CRITICAL", "T1557.002", "Suplantación ARP en la red local",
                "Un equipo se hace pasar por el router: desconéctate y revisa la tabla ARP del router."));
        string ssid = Text(t, "wifiSecurity.ssid");
        if (Bool(t, "wifiSecurity.evilTwinActivo") == true)
            Add("air", 35, new("CLOUD-EVILTWIN", "CRITICAL", "T1557", $"Posible Evil Twin de la red {ssid}",
                $"Otro punto de acceso anuncia {ssid} con distinta seguridad: conéctate solo al BSSID de tu router."));
        if (Bool(t, "wifiSecurity.dnsHijackActivo") == true)
            Add("air", 35, new("CLOUD-DNS", "CRITICAL", "T1584.002", "Respuestas DNS alteradas en la red",
                "El resolvedor del sistema no coincide con DNS-over-HTTPS: revisa el DNS del router."));
        string auth = Text(t, "wifiSecurity.autenticacion"), cipher = Text(t, "wifiSecurity.cifrado");
        if (Bool(t, "wifiSecurity.conectadoWifi") == true && (auth.ToUpperInvariant() is "OPEN" or "SHARED" or "WEP" || auth.StartsWith("WPA-", StringComparison.OrdinalIgnoreCase)
                                                             || cipher.ToUpperInvariant() is "NONE" or "WEP" or "TKIP"))
            Add("wifi", 20, new("CLOUD-WIFI-CIFRADO", "HIGH", "T1040", $"Cifrado Wi-Fi débil en {ssid}: {auth}/{cipher}",
                "Configura el router con WPA2/WPA3-Personal y AES (CCMP)."));
        foreach (var p in Items(t, "network|ListeningPorts"))
            if (int.TryParse(Text(p, "port|puerto"), out int port) && RiskyPorts.TryGetValue(port, out var svc))
                Add("ports", 10, new($"CLOUD-PORT-{port}", "MEDIUM", "T1021", $"Puerto {port} ({svc}) a la escucha",
                    "Ciérralo si no lo usas o limítalo a equipos de confianza.",
                    $"New-NetFirewallRule -DisplayName 'CalveNia bloquea {port}' -Direction Inbound -Protocol TCP -LocalPort {port} -Action Block"));
        if (Bool(t, "peripherals.webcam.enUso|Audit.Webcam.hasWebcam") == true)
            Add("cam", 5, new("CLOUD-CAM", "MEDIUM", "T1125", $"Cámara en uso por {Text(t, "peripherals.webcam.app|Audit.Webcam.webcamDetails")}",
                "Confirma que reconoces la aplicación; si no, retírale el permiso de cámara."));
        if (Bool(t, "peripherals.microfono.enUso|Audit.Microphone.hasMic") == true)
            Add("mic", 5, new("CLOUD-MIC", "MEDIUM", "T1123", $"Micrófono en uso por {Text(t, "peripherals.microfono.app|Audit.Microphone.micDetails")}",
                "Confirma que reconoces la aplicación; si no, retírale el permiso de micrófono."));
        foreach (var r in Items(t, "system.runKeys|ProcessAudit.runKeys"))
        {
            string name = Text(r, "Nombre"), value = Text(r, "Valor"), where = Text(r, "Ubicacion");
            if (!Regex.IsMatch(value, @"\\(Temp|AppData\\Roaming)\\|powershell.*\s-e(nc\w*)?\s|mshta|wscript|cscript|\.(vbs|js|hta)\b", RegexOptions.IgnoreCase)) continue;
            bool task = !where.StartsWith("HK", StringComparison.OrdinalIgnoreCase);
            Add("run", 15, new($"CLOUD-RUN-{name}", "HIGH", task ? "T1053.005" : "T1547.001", $"Persistencia sospechosa: {name}",
                $"{where} ejecuta «{value}» en cada inicio. Elimínala si no la reconoces.",
                task ? null : $"Remove-ItemProperty -Path '{where.Insert(4, ":").Replace("'", "''")}' -Name '{name.Replace("'", "''")}'"));
        }
        return (findings, Math.Max(0, 100 - penalties.Values.Sum()));
    }

    public static object Chat(JsonElement body)
    {
        string msg = Text(body, "mensaje");
        var context = Get(body, "contextoEquipo");
        var (findings, score) = context.ValueKind == JsonValueKind.Object ? Analyze(context) : ([], 100);
        var sb = new StringBuilder();
        int at = msg.IndexOf("HALLAZGO:", StringComparison.Ordinal);
        var ps = Regex.Match(msg, @"```powershell\n(.*?)\n```.*Código de salida: (-?\d+)\nSTDOUT:\n(.*?)\nSTDERR:\n(.*?)\n\n", RegexOptions.Singleline);
        if (at >= 0 && TryParse(msg[(at + 9)..]) is { ValueKind: JsonValueKind.Object } f)
        {
            string id = Text(f, "id"), titulo = Text(f, "titulo"), nivel = Text(f, "nivel"), fix = Text(f, "powerShellFix");
            bool seen = findings.Any(x => x.Id == id || x.Titulo == titulo);
            sb.Append($"### 1. ¿Qué es exactamente y qué estaba analizando?\n«{titulo}» ({id}), técnica MITRE ATT&CK {Text(f, "mitreId")}. {Text(f, "remediacion")}\n\n");
            sb.Append($"### 2. ¿Cuál es el riesgo real o podría ser un falso positivo?\nNivel {nivel}. ");
            sb.Append(seen ? $"La última telemetría de tu equipo lo confirma (puntuación {score}/100).\n\n"
                           : "No aparece en la última telemetría enviada: puede estar ya resuelto o ser un falso positivo; vuelve a auditar para confirmarlo.\n\n");
            string action = Regex.IsMatch(id + titulo, "RUN|Persistencia|Tarea", RegexOptions.IgnoreCase) ? "Eliminar persistencia"
                : Regex.IsMatch(id + titulo, "PROC|SOCK|PID", RegexOptions.IgnoreCase) ? "Terminar proceso"
                : Regex.IsMatch(id + titulo, "BIN|archivo|binario", RegexOptions.IgnoreCase) ? "Cuarentena AES-256"
                : fix.Length > 0 ? "Aplicar la corrección de PowerShell" : "Validar firma/excluir si reconoces el origen";
            sb.Append($"### 3. ¿Qué acción recomiendas?\n{action}.");
            if (fix.Length > 0) sb.Append($"\n```powershell\n{fix}\n```");
        }
        else if (ps.Success)
        {
            string stderr = ps.Groups[4].Value.Trim(), stdout = ps.Groups[3].Value.Trim();
            sb.Append(ps.Groups[2].Value == "0" && stderr == "(ninguno)"
                ? $"`{ps.Groups[1].Value}` terminó con código 0 y sin errores ({stdout.Split('\n')[0]}). Queda resuelto; vuelve a auditar para confirmarlo."
                : $"`{ps.Groups[1].Value}` falló (código {ps.Groups[2].Value}): {stderr.Split('\n')[0]}. Siguiente paso: corrige ese error (permisos de administrador o ruta) y repite el comando.");
        }
        else
        {
            sb.Append($"Sobre tu consulta «{(msg.Length > 120 ? msg[..120] + "…" : msg)}»: ");
            if (context.ValueKind != JsonValueKind.Object)
                sb.Append("aún no tengo telemetría de tu equipo; ejecuta una auditoría completa y pregúntame de nuevo.");
            else if (findings.Count == 0)
                sb.Append(Text(context, "module") is { Length: > 0 } module
                    ? $"el último módulo analizado fue {module} y la telemetría del equipo no muestra señales de riesgo."
                    : $"la última telemetría de tu equipo no muestra señales de riesgo ({score}/100).");
            else
            {
                var words = Regex.Matches(msg.ToLowerInvariant(), @"\w{4,}").Select(m => m.Value).ToHashSet();
                sb.Append($"tu equipo tiene {findings.Count} hallazgo(s) ({score}/100). Lo más relevante:");
                foreach (var x in findings.OrderBy(x => words.Any(w => (x.Titulo + " " + x.MitreId).ToLowerInvariant().Contains(w)) ? 0 : 1)
                             .ThenBy(x => Rank(x.Nivel)).Take(3))
                    sb.Append($"\n- [{x.Nivel}] {x.Titulo}: {x.Remediacion}");
            }
        }
        return new { respuesta = sb.ToString(), motor = Motor };
    }

    static int Rank(string level) => level switch { "CRITICAL" => 0, "HIGH" => 1, "MEDIUM" => 2, _ => 3 };

    static JsonElement? TryParse(string json)
    {
        try { return JsonDocument.Parse(json).RootElement; } catch (JsonException) { return null; }
    }

    /// <summary>First of the '|'-separated dotted paths present (names matched case-insensitively), of the kind asked
    /// for if any; Undefined if none.</summary>
    static JsonElement Get(JsonElement e, string paths, JsonValueKind? kind = null)
    {
        foreach (var path in paths.Split('|'))
        {
            var cur = e;
            foreach (var name in path.Split('.'))
                cur = cur.ValueKind == JsonValueKind.Object
                    ? cur.EnumerateObject().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value
                    : default;
            if (cur.ValueKind != JsonValueKind.Undefined && (kind == null || cur.ValueKind == kind)) return cur;
        }
        return default;
    }

    static IEnumerable<JsonElement> Items(JsonElement e, string paths) =>
        Get(e, paths, JsonValueKind.Array) is { ValueKind: JsonValueKind.Array } a ? a.EnumerateArray() : [];

    static bool? Bool(JsonElement e, string paths) =>
        Get(e, paths).ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null };

    static string Text(JsonElement e, string paths)
    {
        var v = Get(e, paths);
        return v.ValueKind == JsonValueKind.String ? v.GetString()! : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : "";
    }
}
