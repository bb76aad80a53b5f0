using System.Collections.Generic;

namespace CalveNia.Services
{
    /// <summary>Resultado del analizador anti-phishing de enlaces.</summary>
    public sealed class LinkCheckReport
    {
        public bool Ok { get; set; }
        public string InputUrl { get; set; } = "";
        public string FinalUrl { get; set; } = "";
        public string FinalDomain { get; set; } = "";
        public List<string> RedirectChain { get; set; } = new();
        public int RiskScore { get; set; }
        public string Verdict { get; set; } = "";
        public string Summary { get; set; } = "";
        public List<WebAuditFinding> Indicators { get; set; } = new();
    }

    /// <summary>Resultado de la revisión SPF/DMARC de un correo o de una contraseña filtrada.</summary>
    public sealed class EmailAndPasswordCheckReport
    {
        public string Mode { get; set; } = "";
        public string TargetLabel { get; set; } = "";
        public bool Ok { get; set; }
        public bool HasSpf { get; set; }
        public bool HasDmarc { get; set; }
        public bool CompromisedOrWeak { get; set; }
        public int LeakCount { get; set; }
        public string Summary { get; set; } = "";
        public List<string> Recommendations { get; set; } = new();
    }
}
