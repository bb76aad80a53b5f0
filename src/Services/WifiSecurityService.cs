namespace CalveNia.Services;

/// <summary>Espectro Wi-Fi: cifrado de antena, Evil Twin BSSID e integridad DNS-over-HTTPS.</summary>
public static class WifiSecurityService
{
    public static Task<WifiAuditResult> AuditWifiAndDnsAsync(List<string> dnsServers, bool offline) => throw new NotImplementedException();
}
