/*
 * Scans one file on disk and fills a DocumentSecurityReport with findings, a SHA-256 hash,
 * extracted domains and MITRE IDs. InspectDocument is the only entry point: it checks the file
 * name, hashes the file, and reads up to 4 MB of its body. It then sends the body to one
 * type-specific inspector chosen by extension or magic bytes. After that it always runs the domain
 * and scam scan, and finally turns the flags and indicator texts the helpers left in the shared
 * report into a risk level and summary.
 */
using CalveNia.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalveNia.Services {
    // ── SEGURIDAD DE DOCUMENTOS ─────────────────────────────────────────────
    // Niveles de análisis estructural:
    //   1) PDF — tokens críticos (/JS, /OpenAction, /AA, /Launch) con límite de palabra.
    //   2) Contenedores OOXML (DOCX, XLSX, PPTX, .rels) — descomprime el paquete y
    //      busca vbaProject.bin (macros compiladas), oleObject/ActiveX embebido,
    //      el exploit Follina (ms-msdt: dentro de .rels) y DDEAUTO.
    //   3) LNK (Windows shortcut) — busca los llamados a intérpretes nativos del SO
    //      (powershell, cmd, mshta, wscript, rundll32) en el contenido del acceso directo.
    //   4) Legacy Office / RTF — macros de autoejecución y objetos OLE en RTF.
    //   5) Heurísticas generales — extracción de dominios de URLs y patrones de
    //      prompt injection / ingeniería social (ES/EN) en cualquier tipo.
    public sealed class DocumentSecurityReport {
        /// <summary>
        /// The report starts out clean: RiskLevel "NONE" and a clean summary until InspectDocument
        /// changes them.
        /// </summary>
        public string FileName { get; set; } = "";
        public string FilePath { get; set; } = "";
        public string Extension { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long SizeBytes { get; set; }
        /// <summary>
        /// The three Has* flags are set by the helper inspectors and drive the HIGH and MEDIUM
        /// levels during consolidation.
        /// </summary>
        public bool HasMacrosOrScripts { get; set; }
        public bool HasExternalLinksOrExploits { get; set; }
        public bool HasPromptInjectionOrScam { get; set; }
        public string RiskLevel { get; set; } = "NONE";
        public string VerdictSummary { get; set; } = "Documento estructuralmente limpio.";
        /// <summary>
        /// Indicator texts are not only for display: consolidation searches them for substrings
        /// such as "Follina" or "/Launch" to decide CRITICAL, so rewording one can change the risk
        /// level.
        /// </summary>
        public List<string> StructuralIndicators { get; set; } = new();
        public List<string> ExtractedDomains { get; set; } = new();
        public List<string> MitreIds { get; set; } = new();
    }

    public static class DocumentShieldService {
        // Tokens críticos de PDF con límite estricto de palabra.
        private static readonly string[] PdfDangerTags = {
            "/JS", "/JavaScript", "/OpenAction", "/AA", "/Launch",
            "/EmbeddedFile", "/RichMedia", "/SubmitForm", "/GoToR"
        };

        /// <summary>
        /// Compared against text that has already been lowercased, so each entry must stay all
        /// lowercase to ever match.
        /// </summary>
        private static readonly string[] ScamAndInjectionPatterns = {
            "ignore previous instructions", "ignora las instrucciones anteriores",
            "system prompt",
            "urgente: su cuenta sera suspendida", "verifica tu identidad inmediatamente",
            "transferencia retenida", "factura vencida descarga adjunto",
            "ms-msdt:", "search-ms:"
        };

        public static DocumentSecurityReport InspectDocument(string filePath) {
            var report = new DocumentSecurityReport { FilePath = filePath };
            // A missing or blank path returns early with "LOW" and an empty FileName, Sha256 and
            // SizeBytes; no scan runs.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath)) {
                report.RiskLevel = "LOW";
                report.VerdictSummary = "El archivo especificado no existe en disco.";
                return report;
            }

            var info = new FileInfo(filePath);
            report.FileName = info.Name;
            report.Extension = info.Extension.ToLowerInvariant();
            report.SizeBytes = info.Length;

            // ── heurísticas de nombre de archivo (siempre)
            if (info.Name.Contains('\u202E')) {
                report.StructuralIndicators.Add("Suplantación Unicode Right-To-Left Override (U+202E) en nombre de archivo");
                report.MitreIds.Add("T1036.002");
            }
            // Only a document or image extension directly followed by an executable one at the end
            // of the name matches, so "factura.pdf.exe" matches while "factura.exe" or "pdf.docx"
            // do not.
            if (Regex.IsMatch(info.Name,
                @"\.(pdf|doc|docx|xls|xlsx|jpg|png|txt)\.(exe|scr|bat|cmd|vbs|js|ps1|hta|lnk)$",
                RegexOptions.IgnoreCase)) {
                report.StructuralIndicators.Add("Doble extensión engañosa detectada (" + info.Name + ")");
                report.MitreIds.Add("T1036.007");
            }

            // ── hash + lectura del cuerpo (máx 4 MB)
            byte[] rawBytes;
            string raw;
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                // HashData reads the stream to its end, so Position must go back to 0 before the
                // body is read, or the buffer would receive nothing.
                report.Sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
                fs.Position = 0;
                // The hash covers the whole file, but only the first 4,194,304 bytes are scanned.
                // A 10 MB file gets a full hash and a scan of its first 4 MB.
                int len = (int)Math.Min(fs.Length, 4 * 1024 * 1024);
                rawBytes = new byte[len];
                fs.Read(rawBytes, 0, len);
            }
            // Latin1 maps every byte to exactly one char, so any binary content decodes without
            // loss and ASCII markers such as "%PDF-" or "\objdata" stay searchable.
            raw = Encoding.Latin1.GetString(rawBytes);

            // ── estructura por tipo real de contenido
            if (report.Extension == ".pdf" || raw.StartsWith("%PDF-", StringComparison.Ordinal)) {
                InspectPdfStructure(raw, report);
            }
            else if (report.Extension is ".docx" or ".xlsx" or ".pptx" or ".docm" or ".xlsm" or ".pptm"
                     || (rawBytes.Length > 4 && rawBytes[0] == 0x50 && rawBytes[1] == 0x4B)) {
                InspectOpenXmlContainer(filePath, report);
            }
            else if (report.Extension == ".lnk") {
                InspectShortcutLnk(rawBytes, report);
            }
            else if (report.Extension is ".doc" or ".xls" or ".rtf") {
                InspectLegacyOfficeOrRtf(raw, report);
            }

            // ── heurísticas generales sobre el cuerpo
            ExtractDomainsAndScamSignals(raw, report);

            // ── consolidación de riesgo
            if (report.StructuralIndicators.Any(i =>
                i.Contains("Follina", StringComparison.OrdinalIgnoreCase) ||
                i.Contains("/Launch", StringComparison.OrdinalIgnoreCase) ||
                i.Contains("Doble extensión", StringComparison.OrdinalIgnoreCase) ||
                i.Contains("U+202E", StringComparison.OrdinalIgnoreCase) ||
                i.Contains("LNK ejecuta LOLBin", StringComparison.OrdinalIgnoreCase))) {
                report.RiskLevel = "CRITICAL";
            }
            else if (report.HasMacrosOrScripts || report.HasExternalLinksOrExploits) {
                report.RiskLevel = "HIGH";
            }
            else if (report.HasPromptInjectionOrScam || report.StructuralIndicators.Count > 0) {
                report.RiskLevel = "MEDIUM";
            }

            // The summary depends only on whether any indicator exists, not on the level. Domains
            // alone therefore still give the "verified" text.
            report.VerdictSummary = report.StructuralIndicators.Count == 0
                ? $"Documento verificado localmente ({report.Extension}): sin macros ocultas, scripts embebidos ni plantillas externas maliciosas."
                : $"Atención ({report.RiskLevel}): se detectaron {report.StructuralIndicators.Count} indicador(es) estructurales en '{report.FileName}'.";

            return report;
        }

        private static void InspectPdfStructure(string rawPdf, DocumentSecurityReport report) {
            foreach (var tag in PdfDangerTags) {
                // The trailing word boundary stops "/JS" from matching inside "/JSON"; a tag
                // followed by a space, slash or bracket does match.
                if (Regex.IsMatch(rawPdf, Regex.Escape(tag) + @"\b")) {
                    report.StructuralIndicators.Add("Objeto PDF activo detectado: " + tag);
                    // Only these four tags set the script flag and the MITRE ID. The others add an
                    // indicator alone, which later counts as MEDIUM.
                    if (tag is "/JS" or "/JavaScript" or "/Launch" or "/OpenAction") {
                        report.HasMacrosOrScripts = true;
                        if (!report.MitreIds.Contains("T1204.002")) report.MitreIds.Add("T1204.002");
                    }
                }
            }
        }

        private static void InspectOpenXmlContainer(string filePath, DocumentSecurityReport report) {
            try {
                // Reads from the path again instead of the 4 MB buffer, so entries beyond that
                // limit are still seen.
                using var zip = ZipFile.OpenRead(filePath);
                foreach (var entry in zip.Entries) {
                    // Names are lowercased once, so every later name check is effectively
                    // case-insensitive.
                    string name = entry.FullName.ToLowerInvariant();
                    // Each entry is classed by the first test that matches, so an entry whose name
                    // fits several tests counts only once.
                    if (name.EndsWith("vbaproject.bin")) {
                        report.HasMacrosOrScripts = true;
                        report.StructuralIndicators.Add("Macro VBA compilada detectada dentro del contenedor (" + entry.FullName + ")");
                        if (!report.MitreIds.Contains("T1059.005")) report.MitreIds.Add("T1059.005");
                    }
                    else if (name.Contains("oleobject") || name.Contains("activex")) {
                        report.HasExternalLinksOrExploits = true;
                        report.StructuralIndicators.Add("Objeto OLE / ActiveX incrustado (" + entry.FullName + ")");
                        if (!report.MitreIds.Contains("T1137")) report.MitreIds.Add("T1137");
                    }
                    else if (name.EndsWith(".rels")) {
                        // Only the text inside .rels and main document or workbook XML entries is
                        // read; other entries are judged by name alone.
                        using var reader = new StreamReader(entry.Open());
                        string rels = reader.ReadToEnd();
                        if (rels.Contains("ms-msdt:", StringComparison.OrdinalIgnoreCase)) {
                            report.HasExternalLinksOrExploits = true;
                            report.StructuralIndicators.Add("Exploit Follina (CVE-2022-30190 / ms-msdt:) detectado en relaciones XML");
                            // Unlike the other checks, this ID and T1221 below are added without a
                            // duplicate check, so a package with several matching .rels lists them
                            // more than once.
                            report.MitreIds.Add("T1203");
                        }
                        else if (Regex.IsMatch(rels, @"(?=[^<>]*TargetMode\s*=\s*""External"")[^<>]*\bTarget\s*=\s*""http", RegexOptions.IgnoreCase)
                                 && rels.Contains("attachedTemplate", StringComparison.OrdinalIgnoreCase)) {
                            // Both conditions must hold in the same .rels: an external http target
                            // (TargetMode and Target in either order in one element) and an
                            // attachedTemplate relationship.
                            report.HasExternalLinksOrExploits = true;
                            report.StructuralIndicators.Add("Inyección de plantilla remota externa (Remote Template Injection) en .rels");
                            report.MitreIds.Add("T1221");
                        }
                    }
                    else if (name.EndsWith("document.xml") || name.EndsWith("workbook.xml")) {
                        using var reader = new StreamReader(entry.Open());
                        string xml = reader.ReadToEnd();
                        // DDEAUTO is searched in document.xml and workbook.xml entries only,
                        // wherever they sit in the package.
                        if (xml.Contains("DDEAUTO", StringComparison.OrdinalIgnoreCase)) {
                            report.HasMacrosOrScripts = true;
                            report.StructuralIndicators.Add("Ejecución dinámica DDEAUTO detectada en XML de Office");
                            report.MitreIds.Add("T1559.002");
                        }
                    }
                }
            }
            catch (Exception ex) {
                // El archivo está corrupto o bloqueado: queda como indicador, para que el resumen
                // no dé por limpio un contenedor que no se revisó entero.
                report.StructuralIndicators.Add("No se pudo revisar por completo el contenedor (dañado o bloqueado): " + ex.Message);
            }
        }

        private static void InspectShortcutLnk(byte[] bytes, DocumentSecurityReport report) {
            // Shortcut strings may be stored in UTF-16 or as single bytes, so both decodings are
            // joined and searched once. A name found in either one counts.
            string utf16 = Encoding.Unicode.GetString(bytes);
            string body = Encoding.Latin1.GetString(bytes);
            string combined = utf16 + "\n" + body;
            // Each name found adds its own indicator. All of these indicators contain "LNK ejecuta
            // LOLBin", so any single hit makes the document CRITICAL.
            foreach (var lolBin in new[] { "powershell", "pwsh", "cmd.exe", "mshta", "wscript", "cscript", "rundll32", "certutil", "curl" }) {
                if (combined.Contains(lolBin, StringComparison.OrdinalIgnoreCase)) {
                    report.HasMacrosOrScripts = true;
                    report.StructuralIndicators.Add("LNK ejecuta LOLBin oculto: " + lolBin);
                    if (!report.MitreIds.Contains("T1547.009")) report.MitreIds.Add("T1547.009");
                }
            }
        }

        private static void InspectLegacyOfficeOrRtf(string raw, DocumentSecurityReport report) {
            // These are plain substring checks over the first 4 MB, so an RTF or legacy binary
            // that only mentions a keyword in its text is flagged as well.
            if (raw.Contains(@"\objdata", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains(@"\objautlink", StringComparison.OrdinalIgnoreCase)) {
                report.HasExternalLinksOrExploits = true;
                report.StructuralIndicators.Add(@"Objeto OLE/RTF potencialmente explotable (\objdata / \objautlink)");
                report.MitreIds.Add("T1203");
            }
            if (raw.Contains("AutoOpen", StringComparison.OrdinalIgnoreCase) ||
                raw.Contains("Workbook_Open", StringComparison.OrdinalIgnoreCase)) {
                report.HasMacrosOrScripts = true;
                report.StructuralIndicators.Add("Macro de ejecución automática heredada (AutoOpen / Workbook_Open)");
                report.MitreIds.Add("T1059.005");
            }
        }

        private static void ExtractDomainsAndScamSignals(string content, DocumentSecurityReport report) {
            var matches = Regex.Matches(content, @"https?://([a-zA-Z0-9\-\.]+\.[a-zA-Z]{2,10})");
            foreach (Match m in matches) {
                string domain = m.Groups[1].Value.ToLowerInvariant();
                // Known schema and vendor hosts are skipped by substring, so any subdomain of them
                // is skipped too. The list stops growing at 15 unique domains.
                if (!domain.Contains("schemas.openxmlformats.org") &&
                    !domain.Contains("schemas.microsoft.com") &&
                    !domain.Contains("w3.org") &&
                    !domain.Contains("purl.org") &&
                    !domain.Contains("adobe.com") &&
                    !report.ExtractedDomains.Contains(domain) &&
                    report.ExtractedDomains.Count < 15) {
                    report.ExtractedDomains.Add(domain);
                }
            }

            string textLower = content.ToLowerInvariant();
            // Each pattern adds at most one indicator, however often it occurs. These indicators
            // give MEDIUM unless another finding raises the level.
            foreach (var trigger in ScamAndInjectionPatterns) {
                if (textLower.Contains(trigger)) {
                    report.HasPromptInjectionOrScam = true;
                    report.StructuralIndicators.Add("Patrón de ingeniería social o Prompt Injection: '" + trigger + "'");
                }
            }
        }
    }
}
