using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalveNia.Services;

/// <summary>Espectro Wi-Fi: cifrado de antena, Evil Twin BSSID e integridad DNS-over-HTTPS.</summary>
public static class WifiSecurityService
{
    /// <summary>
    /// Names checked for DNS integrity: the hosts this suite trusts for sign-in, breach checks and
    /// updates. A hijacking resolver that redirects them can phish the account or serve a fake update.
    /// </summary>
    private static readonly string[] DnsIntegrityNames =
        { "identitytoolkit.googleapis.com", "securetoken.googleapis.com", "api.pwnedpasswords.com", "updates.example" };

    private static readonly Regex FieldLine = new(@"^[ \t]*([^:\r\n]+?)[ \t]*:[ \t]?([^\r\n]*?)[ \t]*\r?$", RegexOptions.Multiline);

    public static async Task<WifiAuditResult> AuditWifiAndDnsAsync(List<string> dnsServers, bool offline)
    {
        var result = new WifiAuditResult();
        ReadConnectedInterface(result, Netsh("wlan show interfaces"));
        result.VisibleNetworks = ParseNetworks(Netsh("wlan show networks mode=bssid"));

        if (result.Connected)
        {
            string auth = result.Authentication.ToUpperInvariant(), cipher = result.Cipher.ToUpperInvariant();
            result.EncryptionSecure = !(auth is "OPEN" or "ABIERTA" or "SHARED" or "COMPARTIDA" || auth.StartsWith("WPA-", StringComparison.Ordinal)
                || cipher is "NONE" or "NINGUNO" || cipher.Contains("WEP") || cipher.Contains("TKIP"));
            if (!result.EncryptionSecure)
                result.Alerts.Add(new WifiSecurityAlert
                {
                    Nivel = "HIGH",
                    MitreId = "T1040",
                    Titulo = $"Red Wi-Fi '{result.Ssid}' sin cifrado seguro ({result.Authentication} / {result.Cipher})",
                    Detalle = "Cualquiera cerca de la antena puede capturar o descifrar el tráfico de esta red. Configura el router en WPA3-Personal o WPA2-Personal con AES (CCMP) o usa una VPN mientras estés conectado."
                });

            var twins = result.VisibleNetworks.Where(n => n.Ssid == result.Ssid && !SameMac(n.Bssid, result.Bssid)
                && (!n.Auth.Equals(result.Authentication, StringComparison.OrdinalIgnoreCase) || !n.Encryption.Equals(result.Cipher, StringComparison.OrdinalIgnoreCase))).ToList();
            if (twins.Count > 0)
            {
                result.EvilTwinSuspected = true;
                result.Alerts.Add(new WifiSecurityAlert
                {
                    Nivel = "CRITICAL",
                    MitreId = "T1557.004",
                    Titulo = $"Posible Evil Twin: otro punto de acceso emite '{result.Ssid}' con seguridad distinta",
                    Detalle = $"Estás conectado al BSSID {result.Bssid} ({result.Authentication} / {result.Cipher}), pero "
                        + string.Join("; ", twins.Select(t => $"{t.Bssid} ({(t.Vendor.Length > 0 ? t.Vendor : "fabricante desconocido")}) anuncia {t.Auth} / {t.Encryption}"))
                        + ". Un punto de acceso falso con el mismo nombre puede capturar contraseñas. Olvida la red y reconéctate solo al BSSID de tu router."
                });
            }
        }

        if (offline)
            result.DnsIntegrityDetail = "Sin verificar: modo sin conexión activo, no se consultó DNS-over-HTTPS.";
        else
            await CheckDnsIntegrityAsync(result, dnsServers);
        return result;
    }

    /// <summary>netsh's output, or "" when it cannot run (no Wi-Fi service): the "not connected" defaults.</summary>
    private static string Netsh(string args)
    {
        try { return NetworkAuditService.RunCommand("netsh", args); }
        catch { return ""; }
    }

    private static void ReadConnectedInterface(WifiAuditResult result, string output)
    {
        // One block per interface, each starting with its Name line; the connected one wins.
        var blocks = new List<Dictionary<string, string>>();
        foreach (var (key, value) in Fields(output))
        {
            if (key == "name") blocks.Add(new Dictionary<string, string>());
            if (blocks.Count > 0 && !blocks[^1].ContainsKey(key)) blocks[^1][key] = value;
        }
        var iface = blocks.FirstOrDefault(b => IsConnected(b)) ?? blocks.FirstOrDefault();
        if (iface == null) return;

        string Get(string k, string fallback) => iface.TryGetValue(k, out var v) && v.Length > 0 ? v : fallback;
        result.Connected = IsConnected(iface);
        result.InterfaceState = result.Connected
            ? $"Conectado a '{Get("ssid", "")}' por la interfaz {Get("name", "Wi-Fi")}"
            : $"Interfaz {Get("name", "Wi-Fi")} desconectada ({Get("state", "sin estado")})";
        if (!result.Connected) return;
        result.Ssid = Get("ssid", result.Ssid);
        result.Bssid = Get("bssid", result.Bssid);
        result.RouterVendor = LanDiscoveryService.VendorFromMac(result.Bssid) ?? "Desconocido";
        result.RadioType = Get("radio", result.RadioType);
        result.Authentication = Get("auth", result.Authentication);
        result.Cipher = Get("cipher", result.Cipher);
        result.Channel = Get("channel", result.Channel);
        int.TryParse(Get("signal", "0").TrimEnd('%', ' '), out var signal);
        result.SignalPercent = signal;
    }

    private static List<WifiBssidNode> ParseNetworks(string output)
    {
        // "SSID n" opens a network (its authentication and encryption), "BSSID n" one of its
        // access points (signal, radio, channel).
        var nodes = new List<WifiBssidNode>();
        string ssid = "", auth = "", enc = "";
        WifiBssidNode? current = null;
        foreach (var (key, value) in Fields(output))
        {
            switch (key)
            {
                case "ssid": ssid = value; auth = enc = ""; current = null; break;
                case "auth": auth = value; break;
                case "cipher": enc = value; break;
                case "bssid":
                    current = new WifiBssidNode { Ssid = ssid, Bssid = value, Vendor = LanDiscoveryService.VendorFromMac(value) ?? "", Auth = auth, Encryption = enc };
                    nodes.Add(current);
                    break;
                case "signal" when current != null: current.Signal = value; break;
                case "channel" when current != null: current.Channel = value; break;
            }
        }
        return nodes;
    }

    /// <summary>"Label : value" lines of netsh, labels mapped from English or Spanish Windows.</summary>
    private static IEnumerable<(string Key, string Value)> Fields(string output)
    {
        foreach (Match m in FieldLine.Matches(output))
        {
            string label = Regex.Replace(m.Groups[1].Value.ToLowerInvariant(), @"\s+\d+$", "");
            string? key = label switch
            {
                "name" or "nombre" => "name",
                "state" or "estado" => "state",
                "ssid" => "ssid",
                "bssid" or "ap bssid" => "bssid",
                "radio type" or "tipo de radio" => "radio",
                "authentication" or "autenticación" => "auth",
                "cipher" or "encryption" or "cifrado" => "cipher",
                "channel" or "canal" => "channel",
                "signal" or "señal" => "signal",
                _ => null
            };
            if (key != null) yield return (key, m.Groups[2].Value);
        }
    }

    private static bool IsConnected(Dictionary<string, string> iface) =>
        iface.TryGetValue("state", out var s) && (s.Equals("connected", StringComparison.OrdinalIgnoreCase) || s.Equals("conectado", StringComparison.OrdinalIgnoreCase));

    private static bool SameMac(string a, string b) =>
        a.Replace('-', ':').Equals(b.Replace('-', ':'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves each name through the system resolver and through DNS-over-HTTPS; a name whose
    /// two answers share no address is a hijacked answer.
    /// </summary>
    private static async Task CheckDnsIntegrityAsync(WifiAuditResult result, List<string> dnsServers)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        http.DefaultRequestHeaders.Accept.ParseAdd("application/dns-json");
        var checks = await Task.WhenAll(DnsIntegrityNames.Select(async name => (Name: name, System: await SystemResolveAsync(name), Doh: await DohResolveAsync(http, name))));
        var compared = checks.Where(c => c.System.Count > 0 && c.Doh.Count > 0).ToList();
        string resolver = dnsServers.Count > 0 ? $"el DNS del sistema ({string.Join(", ", dnsServers)})" : "el DNS del sistema";
        if (compared.Count == 0)
        {
            result.DnsIntegrityDetail = $"Sin verificar: no se obtuvieron respuestas de {resolver} y de DNS-over-HTTPS (cloudflare-dns.com) para comparar.";
            return;
        }
        var forged = compared.Where(c => !c.System.Overlaps(c.Doh)).ToList();
        if (forged.Count == 0)
        {
            result.DnsIntegrityDetail = $"Íntegro: {compared.Count} dominios resuelven igual por {resolver} y por DNS-over-HTTPS (cloudflare-dns.com).";
            return;
        }
        result.DnsHijackSuspected = true;
        result.DnsIntegrityDetail = "Respuestas DNS distintas: " + string.Join("; ", forged.Select(c =>
            $"{c.Name} -> {string.Join(", ", c.System)} según {resolver}, {string.Join(", ", c.Doh)} según DNS-over-HTTPS"));
        result.Alerts.Add(new WifiSecurityAlert
        {
            Nivel = "CRITICAL",
            Titulo = "DNS Hijacking: el resolutor de esta red falsea respuestas",
            Detalle = result.DnsIntegrityDetail + ". El router o un equipo intermedio redirige dominios de confianza. Cambia el DNS del router o del equipo, revisa su contraseña de administración y activa DNS cifrado (DoH)."
        });
    }

    private static async Task<HashSet<string>> SystemResolveAsync(string name)
    {
        try
        {
            var lookup = Dns.GetHostAddressesAsync(name);
            _ = lookup.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            if (await Task.WhenAny(lookup, Task.Delay(4000)) != lookup || lookup.Status != TaskStatus.RanToCompletion) return new();
            return new HashSet<string>(lookup.Result.Where(a => a.AddressFamily == AddressFamily.InterNetwork).Select(a => a.ToString()));
        }
        catch { return new(); }
    }

    private static async Task<HashSet<string>> DohResolveAsync(HttpClient http, string name)
    {
        var set = new HashSet<string>();
        try
        {
            string json = await http.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(name) + "&type=A");
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Answer", out var answers) && answers.ValueKind == JsonValueKind.Array)
                foreach (var a in answers.EnumerateArray())
                    if (a.TryGetProperty("type", out var t) && t.GetInt32() == 1 && a.TryGetProperty("data", out var d))
                        set.Add(d.GetString() ?? "");
        }
        catch { }
        return set;
    }
}
