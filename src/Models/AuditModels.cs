namespace CalveNia.Models
{
    /// <summary>Proceso en ejecución visto por la auditoría del equipo.</summary>
    public sealed class ProcessAuditItem
    {
        public int Pid { get; set; }
        public string Nombre { get; set; } = "";
        public string Ruta { get; set; } = "";
    }

    /// <summary>Resultado del análisis estático de un binario (WindowsAuditService.AnalyzeBinary).</summary>
    public sealed class BinaryAuditItem
    {
        public int Pid { get; set; }
        public string Ruta { get; set; } = "";
        public string? Sha256 { get; set; }
        public double Entropia { get; set; }
        public List<string> CoincidenciasStrings { get; set; } = new();
        public bool HashBloqueado { get; set; }
        public bool Alerta { get; set; }
        public string Motivo { get; set; } = "";
    }

    public sealed class ArpDevice
    {
        public string Ip { get; set; } = "";
        public string Mac { get; set; } = "";
        public string Tipo { get; set; } = "";
    }

    /// <summary>Estado de red local que lee NetworkAuditService (sin enviar paquetes).</summary>
    public sealed class NetworkAuditResult
    {
        public string IpLocal { get; set; } = "";
        public string Gateway { get; set; } = "";
        public List<string> ServidoresDns { get; set; } = new();
        public bool FirewallActivo { get; set; }
        public string FirewallDetalle { get; set; } = "";
        public List<ArpDevice> DispositivosArp { get; set; } = new();
        public List<int> PuertosTcpEscuchando { get; set; } = new();
    }
}
