/*
 * Plain data holders for a Wi-Fi audit with no behavior. WifiAuditResult collects the connection
 * details, the security flags, WifiBssidNode entries for nearby networks and WifiSecurityAlert
 * entries. Unset text fields start as "N/A" or "N/D".
 */
using System.Net.NetworkInformation;

namespace CalveNia.Services;

public sealed class WifiBssidNode
{
    public string Ssid { get; set; } = "";
    public string Bssid { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Auth { get; set; } = "";
    public string Encryption { get; set; } = "";
    public string Signal { get; set; } = "";
    public string Channel { get; set; } = "";
}

public sealed class WifiSecurityAlert
{
    /// <summary>
    /// New alerts default to WARNING level and the T1557 technique id unless the creator sets other
    /// values.
    /// </summary>
    public string Nivel { get; set; } = "WARNING";
    public string Titulo { get; set; } = "";
    public string MitreId { get; set; } = "T1557"; // Adversary-in-the-Middle
    public string Detalle { get; set; } = "";
}

public sealed class WifiAuditResult
{
    public bool Connected { get; set; }
    /// <summary>
    /// This default text describes no active Wi-Fi interface, so it stands until a scan fills in
    /// the real state.
    /// </summary>
    public string InterfaceState { get; set; } = "Sin interfaz Wi-Fi activa (Conexión Ethernet o desconectado)";
    public string Ssid { get; set; } = "N/A";
    public string Bssid { get; set; } = "N/A";
    public string RouterVendor { get; set; } = "N/D";
    public string RadioType { get; set; } = "N/D";
    public string Authentication { get; set; } = "N/D";
    public string Cipher { get; set; } = "N/D";
    public string Channel { get; set; } = "N/D";
    public int SignalPercent { get; set; }
    
    /// <summary>
    /// Starts true, so it reads as secure until some code sets it to false.
    /// </summary>
    public bool EncryptionSecure { get; set; } = true;
    public bool EvilTwinSuspected { get; set; }
    public bool DnsHijackSuspected { get; set; }
    /// <summary>
    /// This placeholder remains until a DNS check writes its result.
    /// </summary>
    public string DnsIntegrityDetail { get; set; } = "Pendiente de verificación";
    
    public List<WifiBssidNode> VisibleNetworks { get; set; } = new();
    public List<WifiSecurityAlert> Alerts { get; set; } = new();
}
