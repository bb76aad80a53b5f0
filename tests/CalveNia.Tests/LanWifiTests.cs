using System.Diagnostics;
using System.Text.Json.Nodes;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>LAN radar, 32-port inspection, LAN decoy port and Wi-Fi/DNS ring, against the lab's LAN, radio and zones.</summary>
public class LanWifiTests
{
    private const string Nas = "192.168.77.20", Camera = "192.168.77.21";

    private static string Lan(string args) => Lab.Run(Path.Combine(Lab.Repo, "stubs/lab/lan"), args).Trim();

    /// <summary>Listening sockets on a LAN host (in netns calvenia-lan) until disposed.</summary>
    private sealed class LanPorts : IDisposable
    {
        private readonly Process _proc;
        public LanPorts(string ip, params int[] ports)
        {
            string script = Path.Combine(Path.GetTempPath(), "calvenia-lanports.py");
            File.WriteAllText(script, "import socket, sys\nfor p in sys.argv[2:]:\n    s = socket.socket(); s.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)\n    s.bind((sys.argv[1], int(p))); s.listen(128); globals()['s' + p] = s\nprint('ok', flush=True)\nsys.stdin.read()\n");
            _proc = Process.Start(new ProcessStartInfo(Path.Combine(Lab.Repo, "stubs/lab/lan"), $"python3 {script} {ip} {string.Join(" ", ports)}")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true })!;
            Assert.Equal("ok", _proc.StandardOutput.ReadLine());
        }
        public void Dispose() { _proc.Kill(); _proc.WaitForExit(); }
    }

    [Fact]
    public async Task Sweep_FindsExposedHostAndGatewayMacSpoofing()
    {
        Lab.Require();
        string gatewayMac = Lan("cat /sys/class/net/eth0/address");
        Lab.Run("ip", $"neigh replace {Camera} lladdr {gatewayMac} dev eth0 nud permanent");
        try
        {
            using var ports = new LanPorts(Nas, 23, 445);
            var net = NetworkAuditService.AuditLocalNetwork();
            var clock = Stopwatch.StartNew();
            var radar = await LanDiscoveryService.ScanLocalSubnetAsync(net, 2323);
            Assert.InRange(clock.Elapsed.TotalSeconds, 0, 30);

            Assert.Equal("192.168.77.0/24", radar.SubnetPrefix);
            Assert.Equal(2323, radar.CanaryPort);
            var nas = radar.Hosts.Single(h => h.Ip == Nas);
            Assert.Superset(new HashSet<int> { 23, 445 }, new HashSet<int>(nas.OpenPorts));
            Assert.Equal("CRITICAL", nas.RiskLevel);
            Assert.Equal("nas.lab", nas.Hostname);
            Assert.Matches("^([0-9a-f]{2}-){5}[0-9a-f]{2}$", nas.Mac);
            Assert.Contains(radar.Alerts, a => a.IpObjetivo == Nas && a.Titulo.Contains("Servicios de riesgo") && a.Detalle.Contains("Telnet (23)"));
            Assert.True(radar.Hosts.Single(h => h.Ip == "192.168.77.1").IsGateway);
            Assert.True(radar.Hosts.Single(h => h.Ip == "192.168.77.10").IsThisDevice);

            // Only the camera took the router's MAC; the NAS keeps its own.
            Assert.True(radar.ArpSpoofingDetected);
            var spoof = Assert.Single(radar.Alerts, a => a.MitreId == "T1557.002");
            Assert.Equal(Camera, spoof.IpObjetivo);
            Assert.Equal("CRITICAL", spoof.Nivel);
        }
        finally { Lab.Run("ip", $"neigh del {Camera} dev eth0"); }
    }

    [Fact]
    public async Task McpScanLanHost_ListsExactlyTheOpenServicePorts_AndRejectsBadAddresses()
    {
        Lab.Require();
        using (new LanPorts(Camera, 21, 554, 3306, 27017))
        {
            var scan = ProgramRunner.Mcp(null, ProgramRunner.Tool("scan_lan_host", new { ip = Camera }))[0];
            Assert.True(scan.GetProperty("Ok").GetBoolean());
            var open = scan.GetProperty("OpenPorts").EnumerateArray().ToList();
            Assert.Equal(new[] { 21, 554, 3306, 27017 }, open.Select(p => p.GetProperty("Port").GetInt32()));
            Assert.Equal("MySQL / MariaDB", open[2].GetProperty("Service").GetString());
            Assert.Equal("HIGH", scan.GetProperty("RiskLevel").GetString());
        }

        foreach (var bad in new[] { "999.1.1.1", "8.8.8.8" })
        {
            var r = await LanDiscoveryService.DeepInspectHostAsync(bad);
            Assert.False(r.Ok);
            Assert.NotEmpty(r.Error);
            Assert.Empty(r.OpenPorts);
        }
    }

    [Fact]
    public async Task LanDecoyPort_ReportsTheProbingLanHost()
    {
        Lab.Require();
        using var canary = new LanCanarySocketService();
        var probe = new TaskCompletionSource<string>();
        canary.OnIntrusionProbe += (ip, port) => probe.TrySetResult($"{ip}:{port}");
        canary.Start();
        Assert.NotEqual(0, canary.ActivePort);
        Lan($"python3 -c \"import socket; socket.create_connection(('192.168.77.10', {canary.ActivePort}), 3, ('{Nas}', 0)).close()\"");
        Assert.Same(probe.Task, await Task.WhenAny(probe.Task, Task.Delay(5000)));
        Assert.Equal($"{Nas}:{canary.ActivePort}", await probe.Task);
    }

    /// <summary>Writes the lab's radio (and zones) file; the originals come back on dispose.</summary>
    private sealed class LabFiles : IDisposable
    {
        private readonly string _radioPath = Path.Combine(Lab.Data, "radio.json"), _zonesPath = Path.Combine(Lab.Data, "zones.json");
        private readonly string _radio, _zones;
        public LabFiles(string radio, Func<string, string>? zones = null)
        {
            _radio = File.ReadAllText(_radioPath);
            _zones = File.ReadAllText(_zonesPath);
            File.WriteAllText(_radioPath, radio);
            if (zones != null) File.WriteAllText(_zonesPath, zones(_zones));
        }
        public void Dispose() { File.WriteAllText(_radioPath, _radio); File.WriteAllText(_zonesPath, _zones); }
    }

    private static string Radio(string auth, string cipher, string twinAuth, string twinEnc) =>
        """{"interface":{"name":"Wi-Fi","state":"connected","ssid":"Cafe-Libre","bssid":"f4:f2:6d:10:20:30","radio":"802.11ac","authentication":"AUTH","cipher":"CIPHER","channel":6,"signal":73},"networks":[{"ssid":"Cafe-Libre","bssid":"f4:f2:6d:10:20:30","authentication":"AUTH","encryption":"CIPHER","signal":73,"channel":6,"radio":"802.11ac"},{"ssid":"Cafe-Libre","bssid":"24:a4:3c:99:88:77","authentication":"TWINAUTH","encryption":"TWINENC","signal":95,"channel":11,"radio":"802.11n"}]}"""
            .Replace("TWINAUTH", twinAuth).Replace("TWINENC", twinEnc).Replace("AUTH", auth).Replace("CIPHER", cipher);

    [Fact]
    public void McpWifiSpectrum_RaisesOpenNetworkEvilTwinAndDnsHijack()
    {
        Lab.Require();
        using (new LabFiles(Radio("Open", "None", "WPA2-Personal", "CCMP"),
            zones => { var z = JsonNode.Parse(zones)!; z["securetoken.googleapis.com"] = JsonNode.Parse("""{"A":["203.0.113.66"]}"""); return z.ToJsonString(); }))
        {
            var wifi = ProgramRunner.Mcp(null, ProgramRunner.Resource("wifi/spectrum"))[0];
            Assert.True(wifi.GetProperty("Connected").GetBoolean());
            Assert.Equal("Cafe-Libre", wifi.GetProperty("Ssid").GetString());
            Assert.Equal("TP-Link", wifi.GetProperty("RouterVendor").GetString());
            Assert.Equal(73, wifi.GetProperty("SignalPercent").GetInt32());
            Assert.Equal(2, wifi.GetProperty("VisibleNetworks").GetArrayLength());
            Assert.False(wifi.GetProperty("EncryptionSecure").GetBoolean());
            Assert.True(wifi.GetProperty("EvilTwinSuspected").GetBoolean());
            Assert.True(wifi.GetProperty("DnsHijackSuspected").GetBoolean());
            Assert.Contains("203.0.113.66", wifi.GetProperty("DnsIntegrityDetail").GetString());
            var mitre = wifi.GetProperty("Alerts").EnumerateArray().Select(a => a.GetProperty("MitreId").GetString()).OrderBy(m => m);
            Assert.Equal(new[] { "T1040", "T1557", "T1557.004" }, mitre);
        }
    }

    [Fact]
    public async Task Wifi_SecureMeshAndIntactDnsRaiseNothing_OfflineLeavesDnsUnchecked_NoAdapterGivesDefaults()
    {
        Lab.Require();
        using (new LabFiles(Radio("WPA2-Personal", "CCMP", "WPA2-Personal", "CCMP")))
        {
            var online = await WifiSecurityService.AuditWifiAndDnsAsync(new List<string> { "192.168.77.1" }, false);
            Assert.True(online.EncryptionSecure);
            Assert.False(online.EvilTwinSuspected || online.DnsHijackSuspected);
            Assert.Empty(online.Alerts);
            Assert.StartsWith("Íntegro: 4 dominios", online.DnsIntegrityDetail);

            var offline = await WifiSecurityService.AuditWifiAndDnsAsync(new List<string>(), true);
            Assert.StartsWith("Sin verificar", offline.DnsIntegrityDetail);
        }
        using (new LabFiles("""{"interface":null,"networks":[]}"""))
        {
            var none = await WifiSecurityService.AuditWifiAndDnsAsync(new List<string>(), true);
            Assert.False(none.Connected);
            Assert.Equal(new WifiAuditResult().InterfaceState, none.InterfaceState);
            Assert.Empty(none.VisibleNetworks);
        }
    }
}
