namespace CalveNia.Models
{
    /// <summary>
    /// Entrada de persistencia: valor de Run/RunOnce ("HKCU\..." / "HKLM\...") o tarea programada
    /// (Ubicacion empieza con "Tarea").
    /// </summary>
    public sealed class RunKeyItem
    {
        public string Nombre { get; set; } = "";
        public string Valor { get; set; } = "";
        public string Ubicacion { get; set; } = "";
    }

    public sealed class ExclusionEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
        public string Label { get; set; } = "";
        public string Path { get; set; } = "";
        public string Signer { get; set; } = "";
        public string AddedAt { get; set; } = "";
    }

    /// <summary>Plan que la ventana escribe y el proceso elevado (--remediate) ejecuta.</summary>
    public sealed class RemediationPlan
    {
        public string Action { get; set; } = "";
        public string? RegistryHive { get; set; }
        public string? RegistryKeyPath { get; set; }
        public string? RegistryValueName { get; set; }
        public string? FilePath { get; set; }
        public int? ProcessId { get; set; }
        public string Motivo { get; set; } = "Remediación CalveNia";
        public string? TargetIp { get; set; }
        public string? ResultPath { get; set; }
    }

    public sealed class RemediationResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = "";
        public List<string> Steps { get; set; } = new();
    }

    public sealed class ResolvedRemediationTarget
    {
        public string? FilePath { get; set; }
        public int? ProcessId { get; set; }
        public string? ProcessName { get; set; }
        public string? RegistryHive { get; set; }
        public string? RegistryKeyPath { get; set; }
        public string? RegistryValueName { get; set; }
        public string? RegistryValueData { get; set; }
        public bool IsSigned { get; set; }
        public string? SignerName { get; set; }
        public bool IsExcluded { get; set; }
    }
}
