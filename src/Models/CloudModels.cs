using System.Text.Json;

namespace CalveNia.Models
{
    /// <summary>
    /// Política remota de la nube ("politica"): gobierna los módulos del EXE y los umbrales que leen
    /// las auditorías. Los valores por defecto son la política interna para trabajar sin conexión.
    /// </summary>
    public sealed class CloudPolicy
    {
        public Dictionary<string, ModuleRule>? ModulosExe { get; set; } = new();
        public JsonElement? Comercial { get; set; }
        public string Fuente { get; set; } = "politica-interna-dotnet";
        public string Actualizado { get; set; } = "";

        /// <summary>UpperFilters de teclado legítimos además de kbdclass (p. ej. el filtro de VMware Tools).</summary>
        public List<string>? DriversTecladoPermitidos { get; set; } = new() { "vmkbd" };

        /// <summary>SHA-256 bloqueados (minúsculas o mayúsculas); por defecto el archivo de prueba EICAR.</summary>
        public List<string>? HashesBloqueados { get; set; } = new() { "275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f" };

        /// <summary>Entropía de Shannon (bits por byte) a partir de la cual un binario se considera empaquetado/cifrado.</summary>
        public double UmbralEntropia { get; set; } = 7.2;
    }

    /// <summary>Regla de un módulo: apagado (mantenimiento) o nivel requerido.</summary>
    public sealed class ModuleRule
    {
        public bool Enabled { get; set; } = true;
        public string? Tier { get; set; }
    }

    public sealed class CloudPolicyResponse
    {
        public CloudPolicy? Politica { get; set; }
    }

    public sealed class AiVerdict
    {
        public bool IsMalicious { get; set; }
        public string RiskLevel { get; set; } = "NONE";
        public int Score { get; set; } = 100;
        public string Motor { get; set; } = "";
        public string ResumenEjecutivo { get; set; } = "";
        public List<AiFinding>? Hallazgos { get; set; } = new();
    }

    public sealed class AiVerdictResponse
    {
        public AiVerdict? Veredicto { get; set; }
    }

    public sealed class AiFinding
    {
        public string Id { get; set; } = "";
        public string Nivel { get; set; } = "";
        public string MitreId { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Remediacion { get; set; } = "";
        public string? PowerShellFix { get; set; }
    }
}
