using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;

namespace CalveNia.Services;

public sealed class BrowserExtensionItem
{
    public string Browser { get; set; } = "";
    public string Profile { get; set; } = "";
    public string ExtensionId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public List<string> RiskyPermissions { get; set; } = new();
    public string RiskLevel { get; set; } = "LOW"; // LOW, MEDIUM, HIGH
    public string Reason { get; set; } = "";
    public string FolderPath { get; set; } = "";
    public bool FromOfficialStore { get; set; }
}

public sealed class BrowserSecurityReport
{
    public int Score { get; set; } = 100;
    public string Summary { get; set; } = "";
    public int TotalExtensions { get; set; }
    public int HighRiskExtensions { get; set; }
    public List<BrowserExtensionItem> Extensions { get; set; } = new();
    public List<WebAuditFinding> Alerts { get; set; } = new();
    public bool ClipboardGuardActive { get; set; }
    public int ClipboardInterceptions { get; set; }
}

public sealed class ClipBankerAlert
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string DataType { get; set; } = "";
    public string OriginalMasked { get; set; } = "";
    public HijackedValue Hijacked { get; set; } = new();
    public bool RestoredOriginal { get; set; }
}

public sealed class HijackedValue
{
    public string AttackerValue { get; set; } = "";
}
