/*
 * Manages the per-user Windows startup entry and renders an audit result as a printable HTML
 * certificate. The two startup methods read and write one value under the current user's Run
 * registry key and report failures as a tuple or false, never as an exception. The certificate
 * builder derives an ID and seal from a SHA-256 of the inputs, the time and the machine name. It
 * escapes every text field through HtmlEscape, writes the file under LocalApplicationData and
 * opens it with the default handler.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalveNia.Services {
    public static class ExecutiveReportService {
        private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RunValueName = "CalveNia";

        /// <summary>
        /// Any non-blank value counts as enabled, even one pointing to another executable. A
        /// missing key or a registry error both read as disabled.
        /// </summary>
        public static bool IsStartupWithWindowsEnabled() {
            try {
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: false);
                string? current = key?.GetValue(RunValueName)?.ToString();
                return !string.IsNullOrWhiteSpace(current);
            } catch {
                return false;
            }
        }

        public static (bool Ok, string Message) SetStartupWithWindows(bool enabled) {
            try {
                // Opening writable first and creating only when absent means enabling also works
                // on a profile that has no Run key yet.
                using var key = Registry.CurrentUser.OpenSubKey(RunRegistryPath, writable: true)
                                   ?? Registry.CurrentUser.CreateSubKey(RunRegistryPath);
                if (enabled) {
                    // ProcessPath is tried first, then the main module's file name. If both are
                    // missing, the method returns a failure and writes nothing.
                    string exePath = Environment.ProcessPath
                                     ?? Process.GetCurrentProcess().MainModule?.FileName
                                     ?? "";
                    if (string.IsNullOrWhiteSpace(exePath)) {
                        return (false, "No se pudo determinar la ruta del ejecutable actual.");
                    }
                    // The path is quoted so a folder with spaces still launches. The "--minimized"
                    // argument is passed to the app on every automatic start.
                    key.SetValue(RunValueName, $"\"{exePath}\" --minimized", RegistryValueKind.String);
                    return (true, "CalveNia iniciará automáticamente junto al reloj cada vez que enciendas Windows.");
                } else {
                    // Disabling when no value exists still reports success, because a missing
                    // value does not throw.
                    key.DeleteValue(RunValueName, throwOnMissingValue: false);
                    return (true, "Se desactivó el inicio automático al encender Windows.");
                }
            } catch (Exception ex) {
                return (false, "No se pudo actualizar el inicio automático: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes the certificate under LocalApplicationData\CalveNia\Dictamenes, opens it, and
        /// returns its path. IO and launch errors are not caught here, and a null rows list throws.
        /// </summary>
        public static string GenerateAndOpenPrintableCertificate(
            string auditTitle,
            string targetSubject,
            int score,
            string summary,
            List<CertificateRow> rows) {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalveNia", "Dictamenes");
            Directory.CreateDirectory(dir);

            DateTime now = DateTime.Now;
            // The current time in round-trip format and the machine name go into the hash, so two
            // certificates for the same audit never share an ID or seal.
            string rawHash = $"{auditTitle}|{targetSubject}|{score}|{now:O}|{Environment.MachineName}";
            var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawHash));
            // All 64 hex chars; the [..8] and [..36] slices below rely on that length.
            string hashHex = Convert.ToHexString(hashBytes);
            // The ID joins the local date and the first 8 hex characters of the hash, for example
            // RENLENO-20240101-1A2B3C4D. It also names the output file, so a new certificate does
            // not overwrite an earlier one.
            string certId = $"RENLENO-{now:yyyyMMdd}-{hashHex[..8]}";

            // Score bands: 85 and above is approved, 60 to 84 has observations, and below 60 needs
            // attention. A score of 72 gets the observations label and the amber color, which is
            // used for both the score and the summary border.
            string statusLabel = score >= 85 ? "APROBADO / PROTEGIDO"
                                : score >= 60 ? "CON OBSERVACIONES PREVENTIVAS"
                                              : "REQUIERE ATENCIÓN PRIORITARIA";
            string statusColor = score >= 85 ? "#00875a" : score >= 60 ? "#b45309" : "#df1b41";

            // An empty list shows a single full-width "no open vulnerabilities" row instead of an
            // empty table.
            string tableInterior = rows.Count == 0
                ? "<tr><td colspan=\"4\" style=\"color:#00875a;font-weight:600;padding:16px;\">Sin vulnerabilidades críticas abiertas en los controles evaluados.</td></tr>"
                : string.Join("\n", rows.Select(r => $@"<tr>
                    <td><span style=""display:inline-block;padding:3px 8px;border-radius:6px;font-size:11px;font-weight:700;background:{(r.Severity == "CRITICAL" ? "#fff0f3" : r.Severity is "HIGH" or "MEDIUM" ? "#fef3c7" : "#f1f0ff")};color:{(r.Severity == "CRITICAL" ? "#df1b41" : r.Severity is "HIGH" or "MEDIUM" ? "#b45309" : "#635bff")};"">{HtmlEscape(r.Severity)}</span></td>
                    <td><strong>{HtmlEscape(r.Area)}</strong></td>
                    <td>{HtmlEscape(r.Finding)}</td>
                    <td>{HtmlEscape(r.Recommendation)}</td>
                </tr>"));

            // Inside this interpolated string, CSS braces are doubled to stay literal. Each
            // caller-supplied string is passed through HtmlEscape; only the integer score and the
            // fixed labels are inserted as they are.
            string html = $@"<!DOCTYPE html>
<html lang=""es"">
<head>
<meta charset=""UTF-8"">
<title>Dictamen de Ciberseguridad {HtmlEscape(certId)} — CalveNia</title>
<style>
  * {{ box-sizing: border-box; margin: 0; padding: 0; }}
  body {{ font-family: 'Segoe UI', Inter, Arial, sans-serif; background: #f6f9fc; color: #0a2540; padding: 32px; line-height: 1.5; }}
  .toolbar {{ max-width: 920px; margin: 0 auto 18px; display: flex; justify-content: space-between; align-items: center; background: #0a2540; color: #fff; padding: 12px 20px; border-radius: 12px; }}
  .btn-print {{ background: #635bff; color: #fff; border: none; padding: 9px 18px; border-radius: 8px; font-weight: 700; font-size: 13px; cursor: pointer; }}
  .sheet {{ max-width: 920px; margin: 0 auto; background: #fff; border: 1px solid #e3e8ee; border-radius: 16px; padding: 36px 40px; box-shadow: 0 10px 30px rgba(10,37,64,0.06); }}
  .head {{ display: flex; justify-content: space-between; align-items: flex-start; border-bottom: 2px solid #f1f5f9; padding-bottom: 22px; margin-bottom: 24px; }}
  .brand {{ font-size: 11px; font-weight: 700; color: #635bff; text-transform: uppercase; letter-spacing: 1px; }}
  h1 {{ font-size: 22px; color: #0a2540; margin-top: 4px; }}
  .score-box {{ text-align: right; }}
  .score-num {{ font-size: 34px; font-weight: 800; color: {statusColor}; font-family: Consolas, monospace; }}
  .meta-grid {{ display: grid; grid-template-columns: repeat(2, 1fr); gap: 12px; background: #f8fafc; border: 1px solid #e3e8ee; border-radius: 12px; padding: 16px 18px; margin-bottom: 22px; font-size: 12.5px; }}
  .meta-grid strong {{ color: #697386; display: inline-block; min-width: 125px; }}
  .summary {{ padding: 14px 18px; border-left: 4px solid {statusColor}; background: #f8fafc; border-radius: 8px; font-size: 13.5px; color: #334155; margin-bottom: 24px; }}
  table {{ width: 100%; border-collapse: collapse; font-size: 12.5px; margin-top: 10px; }}
  th {{ text-align: left; padding: 10px; background: #f8fafc; border-bottom: 1px solid #cbd5e1; color: #475569; font-size: 11px; text-transform: uppercase; }}
  td {{ padding: 11px 10px; border-bottom: 1px solid #e2e8f0; vertical-align: top; color: #334155; }}
  .seal {{ margin-top: 28px; padding-top: 16px; border-top: 1px dashed #cbd5e1; display: flex; justify-content: space-between; font-size: 11px; color: #64748b; font-family: Consolas, monospace; }}
  @media print {{
    body {{ background: #fff; padding: 0; }}
    .toolbar {{ display: none; }}
    .sheet {{ box-shadow: none; border: none; padding: 12px; }}
  }}
</style>
</head>
<body>
  <div class=""toolbar"">
    <span style=""font-size:13px;"">Dictamen Ejecutivo generado por <strong>RENLENO Security Sentinel v{AutoUpdateService.GetCurrentVersionString()}</strong></span>
    <button class=""btn-print"" onclick=""window.print()"">Imprimir / Guardar como PDF</button>
  </div>
  <div class=""sheet"">
    <div class=""head"">
      <div>
        <div class=""brand"">RENLENO Global • Ciberseguridad con Inteligencia Artificial</div>
        <h1>{HtmlEscape(auditTitle)}</h1>
        <div style=""font-size:12.5px;color:#64748b;margin-top:4px;"">Folio de verificación: <strong>{HtmlEscape(certId)}</strong></div>
      </div>
      <div class=""score-box"">
        <div class=""score-num"">{score}/100</div>
        <div style=""font-size:11px;font-weight:700;color:{statusColor};"">{HtmlEscape(statusLabel)}</div>
      </div>
    </div>

    <div class=""meta-grid"">
      <div><strong>Objetivo evaluado:</strong> {HtmlEscape(targetSubject)}</div>
      <div><strong>Fecha y hora:</strong> {now:yyyy-MM-dd HH:mm:ss}</div>
      <div><strong>Equipo auditor:</strong> {HtmlEscape(Environment.MachineName)}</div>
      <div><strong>Motor de análisis:</strong> CalveNia v{HtmlEscape(AutoUpdateService.GetCurrentVersionString())}</div>
    </div>

    <div class=""summary""><strong>Resumen Ejecutivo:</strong> {HtmlEscape(summary)}</div>

    <h3 style=""font-size:14px;color:#0a2540;margin-bottom:6px;"">Detalle de Controles y Recomendaciones</h3>
    <table>
      <thead><tr><th>Nivel</th><th>Categoría / Área</th><th>Hallazgo Detectado</th><th>Acción Recomendada</th></tr></thead>
      <tbody>{tableInterior}</tbody>
    </table>

    <div class=""seal"">
      <span>Sello SHA-256: {hashHex[..36]}...</span>
      <span>portal.example/ciberseguridad</span>
    </div>
  </div>
</body>
</html>";

            string filePath = Path.Combine(dir, $"{certId}.html");
            // WriteAllText replaces any file with the same name. Its errors, and those of the
            // launch below, reach the caller.
            File.WriteAllText(filePath, html, Encoding.UTF8);

            // UseShellExecute hands the .html path to the system's default handler, usually a
            // browser, where the page's print button can save it as PDF.
            Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
            return filePath;
        }

        /// <summary>
        /// A null input becomes an empty string, so a missing field shows as a blank cell instead
        /// of throwing.
        /// </summary>
        internal static string HtmlEscape(string? s) => WebUtility.HtmlEncode(s ?? "");
    }

    public sealed class CertificateRow {
        /// <summary>
        /// The badge colors rely on exact, uppercase matches: "CRITICAL" is red, "HIGH" or "MEDIUM"
        /// is amber, and any other value is purple.
        /// </summary>
        public string Severity { get; set; } = "";
        public string Area { get; set; } = "";
        public string Finding { get; set; } = "";
        public string Recommendation { get; set; } = "";
    }
}
