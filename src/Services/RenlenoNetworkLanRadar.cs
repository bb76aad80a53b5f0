/*
 * Holds the results of a LAN scan, with its hosts, alerts and canary port, and runs a canary TCP
 * listener that reports incoming connections. Start binds the first candidate port that accepts a
 * listener and launches a background accept loop. For each accepted connection from a non-loopback
 * address, the loop raises OnIntrusionProbe with the source address and the bound port, then
 * closes the connection. Stop cancels the loop, stops the listener and resets ActivePort to zero,
 * so Start can bind again afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CalveNia.Services
{
    /// <summary>
    /// One scanned host. Its defaults mark the host as OK with no critical ports until the
    /// properties are set.
    /// </summary>
    public sealed class LanHostNode
    {
        public string Ip { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string Vendor { get; set; } = "Dispositivo de Red";
        public List<int> OpenPorts { get; set; } = new();
        public string RiskLevel { get; set; } = "OK";
        public string RiskSummary { get; set; } = "Sin puertos críticos expuestos";
        public bool IsGateway { get; set; }
        public bool IsThisDevice { get; set; }
    }

    /// <summary>
    /// Defaults give a HIGH alert tagged with an ATT&amp;CK technique ID, so creators only need to
    /// override what differs.
    /// </summary>
    public sealed class LanSecurityAlert
    {
        public string Nivel { get; set; } = "HIGH";
        public string Titulo { get; set; } = "";
        public string MitreId { get; set; } = "T1046";
        public string IpObjetivo { get; set; } = "";
        public string Detalle { get; set; } = "";
    }

    public sealed class LanRadarResult
    {
        public string SubnetPrefix { get; set; } = "";
        public int HostsDiscovered { get; set; }
        public bool ArpSpoofingDetected { get; set; }
        public int CanaryPort { get; set; }
        public List<LanHostNode> Hosts { get; set; } = new();
        public List<LanSecurityAlert> Alerts { get; set; } = new();
    }

    public sealed class LanCanarySocketService : IDisposable
    {
        /// <summary>
        /// Ports are tried in this order and the first one that binds wins. If all five are taken,
        /// no listener exists and ActivePort stays 0.
        /// </summary>
        private static readonly int[] CandidateCanaryPorts = new[] { 2323, 2121, 4444, 5555, 8899 };
        private TcpListener? _listener;
        private CancellationTokenSource? _cts;

        public int ActivePort { get; private set; }

        public event Action<string, int>? OnIntrusionProbe;

        public void Start()
        {
            // Calling Start while a listener is bound does nothing, so repeated calls never open a
            // second port.
            if (_listener != null) return;

            foreach (var port in CandidateCanaryPorts)
            {
                try
                {
                    // IPAddress.Any listens on every local interface, so probes from any reachable
                    // network are seen.
                    var listener = new TcpListener(IPAddress.Any, port);
                    // A port already in use makes Start throw a SocketException, and the catch
                    // below moves on to the next candidate.
                    listener.Start();
                    _listener = listener;
                    ActivePort = port;
                    _cts = new CancellationTokenSource();
                    // The loop is deliberately not awaited. Its exceptions are handled inside the
                    // loop, so none escape to Start.
                    _ = AcceptLoopAsync(_cts.Token);
                    break;
                }
                catch { continue; }
            }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // Checking _listener on each pass lets Stop end the loop even before the cancellation
            // is observed.
            while (!ct.IsCancellationRequested && _listener != null)
            {
                try
                {
                    using var client = await _listener.AcceptTcpClientAsync(ct);
                    if (client.Client.RemoteEndPoint is IPEndPoint ep)
                    {
                        var sourceIp = ep.Address.ToString();
                        // Ignora probes de loopback local directo
                        if (sourceIp != "127.0.0.1" && sourceIp != "::1")
                            OnIntrusionProbe?.Invoke(sourceIp, ActivePort);
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { await Task.Delay(500, ct).ConfigureAwait(false); }
            }
        }

        /// <summary>
        /// Each step is wrapped and null-checked, so Stop can run before Start or more than once
        /// without throwing.
        /// </summary>
        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            _listener = null;
            ActivePort = 0;
        }

        public void Dispose() => Stop();
    }
}
