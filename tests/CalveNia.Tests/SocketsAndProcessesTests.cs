using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using CalveNia.Services;
using Xunit;

namespace CalveNia.Tests;

/// <summary>The host code (sockets, process monitor, owner PowerShell) in the lab.</summary>
public class SocketsAndProcessesTests
{
    [Fact]
    public void HostSockets_ListAListeningSocketWithItsOwnerPid()
    {
        Lab.Require();
        var listener = new TcpListener(IPAddress.Any, 0);
        listener.Start();
        try
        {
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var summary = ProcessSocketMapper.AuditHostSocketsAndPosture();

            var row = Assert.Single(summary.ActiveSockets, s => s.LocalPort == port);
            Assert.Equal("LISTEN", row.State);
            Assert.Equal(Process.GetCurrentProcess().Id, row.Pid);
            Assert.Equal($"0.0.0.0:{port}", row.LocalEndpoint);
        }
        finally { listener.Stop(); }
    }

    [Fact]
    public void ProcessMonitor_AlertsOnPowerShellWithExecutionPolicyBypass()
    {
        Lab.Require();
        var alerts = new List<ProcessCreationAlert>();
        using var monitor = new ProcessMonitorService();
        monitor.OnProcessAlert += a => { lock (alerts) alerts.Add(a); };
        monitor.Start();
        Assert.Equal("WMI Event Trace (Global)", monitor.Mode);

        using var ps = Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -ep bypass -Command \"Start-Sleep -Seconds 8\"")
        {
            UseShellExecute = false
        })!;
        try
        {
            ProcessCreationAlert? alert = null;
            for (int i = 0; i < 100 && alert == null; i++)
            {
                Thread.Sleep(100);
                lock (alerts) alert = alerts.FirstOrDefault(a => a.Pid == ps.Id);
            }
            Assert.NotNull(alert);
            Assert.Equal("powershell.exe", alert!.ProcessName);
            Assert.Contains("-ep bypass", alert.CommandLine);
            Assert.Equal("HIGH", alert.Nivel);
            Assert.Contains("T1059.001", alert.MitreId);
            Assert.Equal(Process.GetCurrentProcess().Id, alert.ParentPid);
        }
        finally { try { ps.Kill(); } catch (InvalidOperationException) { } }
    }

    [Fact]
    public async Task OwnerPowerShell_RunsAnAllowedCommandAndRefusesABlockedOne()
    {
        Lab.Require();
        var ok = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync("Get-Date -Year 2020 -Format yyyy", false, "test");
        Assert.True(ok.Ok, ok.StdErr);
        Assert.Equal("2020", ok.StdOut);

        var refused = await RenlenoPowerShellService.ExecuteVerifiedCommandAsync("vssadmin delete shadows /all /quiet", false, "test");
        Assert.False(refused.Ok);
        Assert.Equal(-1, refused.ExitCode);
        Assert.StartsWith("[GUARDRAIL BLOQUEADO]", refused.StdErr);
    }
}
