/*
 * Plain data classes for the result of auditing a web site: one report holds request and response
 * facts, TLS certificate details, the detected platform and a score, plus lists of header checks
 * and findings.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;

namespace CalveNia.Services
{
    /// <summary>
    /// One issue raised by the audit, with Severity starting at "LOW" until set.
    /// </summary>
    public sealed class WebAuditFinding
    {
        public string Severity { get; set; } = "LOW";
        public string Category { get; set; } = "";
        public string Title { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Fix { get; set; } = "";
    }

    /// <summary>
    /// Result for one response header: whether it was present, its value and a status that defaults
    /// to "OK".
    /// </summary>
    public sealed class WebHeaderCheck
    {
        public string Header { get; set; } = "";
        public string Value { get; set; } = "";
        public bool Present { get; set; }
        public string Status { get; set; } = "OK";
    }

    public sealed class WebSiteAuditReport
    {
        public string RequestedUrl { get; set; } = "";
        public string FinalUrl { get; set; } = "";
        public bool Ok { get; set; }
        public int StatusCode { get; set; }
        public long ResponseTimeMs { get; set; }
        public bool UsesHttps { get; set; }
        public bool RedirectsHttpToHttps { get; set; }
        public string TlsIssuer { get; set; } = "No disponible";
        public string TlsSubject { get; set; } = "";
        public bool TlsValid { get; set; }
        public int TlsDaysRemaining { get; set; }
        public string ServerBanner { get; set; } = "Oculto (Recomendado)";
        public List<string> ExternalDomains { get; set; } = new();
        public bool HasSecurityTxt { get; set; }
        /// <summary>
        /// Key and label start as a matching pair for general HTML hosting.
        /// </summary>
        public string DetectedPlatformKey { get; set; } = "html_static";
        public string DetectedPlatformLabel { get; set; } = "HTML / JS / Hosting General";
        /// <summary>
        /// Starts at 100 and keeps that value unless the code filling the report changes it.
        /// </summary>
        public int Score { get; set; } = 100;
        public string Summary { get; set; } = "";
        public List<WebHeaderCheck> Headers { get; set; } = new();
        public List<WebAuditFinding> Findings { get; set; } = new();
    }
}
