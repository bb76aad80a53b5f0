using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveNia.Services
{
    /// <summary>
    /// Módulos de Detección y Seguridad Avanzada: Auditoría Activa de URLs/Enlaces, 
    /// Reputación de Dominios, Suplantación de Identidad y K-Anonymity de Contraseñas.
    /// </summary>
    public static class PhishingAndBreachService
    {
        private static readonly HashSet<string> ShortenerHosts = new(StringComparer.OrdinalIgnoreCase)
        {
            "bit.ly", "tinyurl.com", "t.co", "cutt.ly", "is.gd", "rb.gy", "ow.ly",
            "rebrand.ly", "shorturl.at", "tiny.cc", "lnkd.in"
        };

        private static readonly HashSet<string> RiskyTlds = new(StringComparer.OrdinalIgnoreCase)
        {
            ".top", ".xyz", ".click", ".buzz", ".icu", ".vip", ".loan", ".work",
            ".zip", ".mov", ".gq", ".tk", ".ml", ".cf", ".rest", ".cfd", ".sbs"
        };

        private static readonly (string Nombre, string Brand, string[] DominiosOficiales)[] ProtectedBrands =
        {
            ("SAT México", "sat", new[] { "sat.gob.mx", "gob.mx" }),
            ("BBVA", "bbva", new[] { "bbva.mx", "bbva.com", "bbva.es" }),
            ("Citibanamex / Banamex", "banamex", new[] { "banamex.com", "citibanamex.com" }),
            ("Santander", "santander", new[] { "santander.com.mx", "santander.com" }),
            ("Banorte", "banorte", new[] { "banorte.com" }),
            ("HSBC", "hsbc", new[] { "hsbc.com.mx", "hsbc.com" }),
            ("Scotiabank", "scotiabank", new[] { "scotiabank.com.mx", "scotiabank.com" }),
            ("Banco Azteca", "bancoazteca", new[] { "bancoazteca.com.mx" }),
            ("BanCoppel", "bancoppel", new[] { "bancoppel.com" }),
            ("Nu México", "nubank", new[] { "nu.com.mx", "nubank.com.br" }),
            ("Mercado Pago / Mercado Libre", "mercadopago", new[] { "mercadopago.com.mx", "mercadopago.com", "mercadolibre.com.mx" }),
            ("CFE", "cfe", new[] { "cfe.mx", "gob.mx" }),
            ("IMSS", "imss", new[] { "imss.gob.mx", "gob.mx" }),
            ("DHL", "dhl", new[] { "dhl.com" }),
            ("FedEx", "fedex", new[] { "fedex.com" }),
            ("Estafeta", "estafeta", new[] { "estafeta.com" }),
            ("WhatsApp", "whatsapp", new[] { "whatsapp.com", "whatsapp.net", "wa.me" }),
            ("Microsoft / Outlook", "microsoft", new[] { "microsoft.com", "live.com", "office.com", "outlook.com", "microsoftonline.com", "microsoft365.com" }),
            ("PayPal", "paypal", new[] { "paypal.com", "paypal.me" })
        };

        public static async Task<LinkCheckReport> InspectSuspiciousLinkAsync(string rawUrl)
        {
            var report = new LinkCheckReport();
            var trimmed = (rawUrl ?? "").Trim();

            if (string.IsNullOrWhiteSpace(trimmed))
            {
                report.Ok = false;
                report.Summary = "Pega el enlace sospechoso que recibiste por WhatsApp, SMS o correo.";
                return report;
            }

            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                trimmed = "https://" + trimmed;
            }

            if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var currentUri) ||
                (currentUri.Scheme != Uri.UriSchemeHttp && currentUri.Scheme != Uri.UriSchemeHttps))
            {
                report.Ok = false;
                report.Summary = "El texto ingresado no tiene formato de enlace web válido.";
                return report;
            }

            report.InputUrl = currentUri.ToString();
            report.RedirectChain.Add(currentUri.ToString());

            int risk = 0;

            // Análisis estático detallado del texto del enlace
            if (!string.IsNullOrEmpty(currentUri.UserInfo))
            {
                risk += 45;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "CRITICAL",
                    Category = "Engaño en Dirección (@)",
                    Title = "El enlace usa el símbolo '@' para fingir otro dominio",
                    Detail = "Todo lo que aparece antes del '@' es ignorado por el navegador para engañarte sobre a dónde vas realmente.",
                    Fix = "No abras este enlace bajo ninguna circunstancia."
                });
            }

            if (ShortenerHosts.Contains(currentUri.Host))
            {
                risk += 12;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "MEDIUM",
                    Category = "Acortador de Enlaces",
                    Title = "El enlace usa un acortador (" + currentUri.Host + ") que oculta el destino real",
                    Detail = "Analizamos automáticamente hacia dónde redirige sin abrir tu navegador.",
                    Fix = "Revisa abajo el dominio final real al que apunta antes de confiar."
                });
            }

            using var handler = new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                ConnectTimeout = TimeSpan.FromSeconds(8),
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                SslOptions = new System.Net.Security.SslClientAuthenticationOptions
                {
                    RemoteCertificateValidationCallback = (_, _, _, _) => true // Permitir inspeccionar sitios con cert inválido o caducado
                }
            };

            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) CalveNia-AntiPhishing/9.6");

            HttpResponseMessage? finalResp = null;
            string htmlSnippet = "";

            try
            {
                int hop = 0;
                while (hop < 8)
                {
                    finalResp?.Dispose();
                    finalResp = await client.GetAsync(currentUri, HttpCompletionOption.ResponseHeadersRead);
                    int status = (int)finalResp.StatusCode;

                    if (status >= 300 && status < 400 && finalResp.Headers.Location != null)
                    {
                        var nextUri = finalResp.Headers.Location.IsAbsoluteUri
                            ? finalResp.Headers.Location
                            : new Uri(currentUri, finalResp.Headers.Location);

                        currentUri = nextUri;
                        report.RedirectChain.Add(currentUri.ToString());
                        hop++;
                        continue;
                    }

                    break;
                }

                // Ya llegamos a la página final
                if (finalResp != null)
                {
                    using var stream = await finalResp.Content.ReadAsStreamAsync();
                    using var sr = new StreamReader(stream);
                    char[] buffer = new char[131072]; // Leer ultra rápido solo los primeros 128KB
                    int read = await sr.ReadBlockAsync(buffer, 0, buffer.Length);
                    htmlSnippet = new string(buffer, 0, read);
                }
            }
            catch (Exception ex)
            {
                // Not reached, so not verified: at least PRECAUCIÓN.
                risk += 20;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "MEDIUM",
                    Category = "Servidor Inestable o Dado de Baja",
                    Title = "El servidor del enlace no respondió de forma normal",
                    Detail = "Detalle técnico: " + ex.Message,
                    Fix = "Muchos enlaces de estafa duran pocas horas activos. Evita abrirlo."
                });
            }
            finally
            {
                finalResp?.Dispose();
            }

            report.FinalUrl = currentUri.ToString();
            report.FinalDomain = currentUri.Host.ToLowerInvariant();
            var host = report.FinalDomain;

            // Análisis del host final
            if (System.Net.IPAddress.TryParse(host, out _))
            {
                risk += 45;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "CRITICAL",
                    Category = "Dirección IP Directa",
                    Title = "El enlace lleva directamente a una dirección IP numérica (" + host + ") sin dominio oficial",
                    Detail = "Ningún banco, dependencia de gobierno ni paquetería legítima envía enlaces con números IP.",
                    Fix = "Bloquea al remitente y no descargues ni ingreses nada ahí."
                });
            }

            if (host.Contains("xn--", StringComparison.OrdinalIgnoreCase))
            {
                risk += 40;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "CRITICAL",
                    Category = "Letras Clonadas (Ataque Homógrafo)",
                    Title = "El dominio usa caracteres especiales internacionales (xn--) para imitar letras normales",
                    Detail = "Técnica usada por estafadores para hacer que una página falsa se vea idéntica a tu banco.",
                    Fix = "No ingreses tus datos; escribe tú mismo la dirección oficial en tu navegador."
                });
            }

            if (currentUri.Scheme == Uri.UriSchemeHttp)
            {
                risk += 25;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "HIGH",
                    Category = "Conexión Sin Cifrar",
                    Title = "El sitio final ni siquiera cuenta con conexión segura HTTPS",
                    Detail = "Cualquier dato escrito ahí viaja expuesto por internet.",
                    Fix = "No escribas contraseñas, NIP ni datos personales."
                });
            }

            var riskyTld = RiskyTlds.FirstOrDefault(t => host.EndsWith(t, StringComparison.OrdinalIgnoreCase));
            if (riskyTld != null)
            {
                risk += 28;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "HIGH",
                    Category = "Terminación de Dominio Riesgosa",
                    Title = "El dominio termina en '" + riskyTld + "', muy frecuente en campañas de estafa por SMS y WhatsApp",
                    Detail = "Dominio real: " + host + ".",
                    Fix = "Desconfía especialmente si promete paquetes retenidos, premios, multas o bloqueos de cuenta."
                });
            }

            var combinedContext = (host + " " + currentUri.AbsolutePath).ToLowerInvariant();
            foreach (var brand in ProtectedBrands)
            {
                // Short tokens (sat, cfe, dhl) count only as a word of their own, not inside another word.
                if (brand.Brand.Length > 3 ? combinedContext.Contains(brand.Brand, StringComparison.OrdinalIgnoreCase)
                    : Regex.IsMatch(combinedContext, $@"(?<![a-z0-9]){brand.Brand}(?![a-z0-9])"))
                {
                    bool isOfficial = brand.DominiosOficiales.Any(od => host.Equals(od, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + od, StringComparison.OrdinalIgnoreCase));
                    if (!isOfficial)
                    {
                        risk += 55;
                        report.Indicators.Add(new WebAuditFinding
                        {
                            Severity = "CRITICAL",
                            Category = "Suplantación de Identidad (Phishing)",
                            Title = $"ALERTA: El enlace menciona a {brand.Nombre}, pero el dominio REAL ({host}) NO es oficial",
                            Detail = $"Los dominios auténticos de {brand.Nombre} son: {string.Join(", ", brand.DominiosOficiales)}. Este enlace lleva a un servidor ajeno.",
                            Fix = "Es un intento de fraude o robo de cuenta. Cierra el mensaje y repórtalo."
                        });
                    }
                }
            }

            var fileNameMatch = Regex.IsMatch(currentUri.AbsolutePath, @"\.(?:exe|scr|vbs|bat|cmd|msi|ps1|hta|lnk|rar|zip)$", RegexOptions.IgnoreCase);
            if (fileNameMatch)
            {
                risk += 40;
                report.Indicators.Add(new WebAuditFinding
                {
                    Severity = "CRITICAL",
                    Category = "Descarga Peligrosa Directa",
                    Title = "El enlace intenta descargar directamente un archivo comprimido o ejecutable a tu PC",
                    Detail = "Las falsas notificaciones de 'Factura pendiente' o 'Citatorio del SAT' usan este método para infectar equipos en México.",
                    Fix = "No abras el archivo descargado; si ya se descargó, analízalo con el Escudo de Carpetas o envíalo a Cuarentena."
                });
            }

            // Búsqueda de campos de login en el código HTML fuente
            if (!string.IsNullOrWhiteSpace(htmlSnippet))
            {
                var hasLoginFields = Regex.IsMatch(htmlSnippet, @"type\s*=\s*[""']password[""']|cvv|nip\s+de\s+cajero|contraseñ", RegexOptions.IgnoreCase);
                if (hasLoginFields && risk >= 20)
                {
                    risk += 25;
                    report.Indicators.Add(new WebAuditFinding
                    {
                        Severity = "CRITICAL",
                        Category = "Formulario Captura de Contraseñas",
                        Title = "La página contiene campos para capturar contraseñas, NIP o datos de tarjeta",
                        Detail = "Combinado con los indicadores anteriores, confirma alto riesgo de robo de credenciales.",
                        Fix = "Jamás ingreses tu usuario ni contraseña en este enlace."
                    });
                }
            }

            report.RiskScore = Math.Clamp(risk, 0, 100);
            report.Verdict = report.RiskScore >= 50 ? "PELIGROSO" : report.RiskScore >= 20 ? "PRECAUCIÓN" : "SEGURO";
            report.Ok = true;
            report.Summary = report.Verdict switch
            {
                "PELIGROSO" => $"Peligro alto ({report.RiskScore}/100): el enlace termina en '{host}' y presenta señales claras de suplantación o descarga maliciosa.",
                "PRECAUCIÓN" => $"Precaución ({report.RiskScore}/100): el enlace redirige a '{host}'. Verifica que reconozcas ese dominio antes de ingresar datos.",
                _ => $"Destino verificado ('{host}'): pasó por {report.RedirectChain.Count - 1} salto(s) con conexión HTTPS sin señales evidentes de suplantación."
            };

            return report;
        }

        public static async Task<EmailAndPasswordCheckReport> AuditEmailDomainAndExposureAsync(string email)
        {
            var rep = new EmailAndPasswordCheckReport { Mode = "email", TargetLabel = (email ?? "").Trim() };
            if (string.IsNullOrWhiteSpace(rep.TargetLabel) || !rep.TargetLabel.Contains('@'))
            {
                rep.Ok = false;
                rep.Summary = "Escribe un correo electrónico válido (por ejemplo: contacto@tuempresa.com).";
                return rep;
            }

            var domain = rep.TargetLabel.Split('@').Last().ToLowerInvariant();
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            http.DefaultRequestHeaders.Accept.ParseAdd("application/dns-json");

            try
            {
                var spfRecords = await QueryDnsTxtRecordsAsync(http, domain);
                rep.HasSpf = spfRecords.Any(t => t.Contains("v=spf1", StringComparison.OrdinalIgnoreCase));

                var dmarcRecords = await QueryDnsTxtRecordsAsync(http, "_dmarc." + domain);
                rep.HasDmarc = dmarcRecords.Any(t => t.Contains("v=DMARC1", StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                rep.Ok = false;
                rep.Summary = $"No fue posible consultar los registros SPF y DMARC de @{domain}: {ex.Message}";
                return rep;
            }

            rep.Ok = true;
            if (!rep.HasSpf || !rep.HasDmarc)
            {
                rep.CompromisedOrWeak = true;
                rep.Summary = $"Atención en @{domain}: al dominio del correo le falta protección {(rep.HasSpf ? "DMARC" : "SPF y DMARC")}, por lo que delincuentes podrían enviar correos falsos fingiendo ser @{domain}.";
                
                if (!rep.HasSpf)
                    rep.Recommendations.Add("Agregar registro TXT SPF (v=spf1 ...) en el DNS de " + domain + ".");
                if (!rep.HasDmarc)
                    rep.Recommendations.Add("Agregar registro TXT _dmarc." + domain + " (v=DMARC1; p=quarantine;) para bloquear suplantadores.");
            }
            else
            {
                rep.Summary = "El dominio @" + domain + " cuenta con escudos autenticados SPF y DMARC activos contra falsificación de remitente.";
            }

            rep.Recommendations.Add("Activa siempre la verificación en 2 pasos (2FA con app autenticadora) en este correo.");
            rep.Recommendations.Add("Usa el verificador privado de abajo para comprobar si la contraseña que usas en este correo se ha filtrado en internet.");
            return rep;
        }

        public static async Task<EmailAndPasswordCheckReport> CheckPasswordPwnedAnonymousAsync(string password)
        {
            var rep = new EmailAndPasswordCheckReport { Mode = "password", TargetLabel = "Contraseña verificada localmente (SHA-1 k-Anonymity)" };
            if (string.IsNullOrEmpty(password))
            {
                rep.Ok = false;
                rep.Summary = "Escribe una contraseña para comprobar de forma 100% privada si aparece en bases de datos filtradas.";
                return rep;
            }

            byte[] hashBytes = SHA1.HashData(Encoding.UTF8.GetBytes(password));
            string sha1Hex = Convert.ToHexString(hashBytes).ToUpperInvariant();
            string prefix = sha1Hex[..5];
            string suffix = sha1Hex[5..];

            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd("CalveNia-PrivacyKAnonymity/9.6");

                string resp = await http.GetStringAsync("https://api.pwnedpasswords.com/range/" + prefix);
                var lines = resp.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                int leakCount = 0;
                foreach (var line in lines)
                {
                    var parts = line.Trim().Split(':');
                    if (parts.Length == 2 && parts[0].Equals(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(parts[1], out leakCount);
                        break;
                    }
                }

                rep.Ok = true;
                rep.LeakCount = leakCount;
                rep.CompromisedOrWeak = leakCount > 0 || password.Length < 10;

                if (leakCount > 0)
                {
                    rep.Summary = $"ALERTA: Esta contraseña aparece {leakCount:N0} veces en filtraciones reales de hackers. Si la usas en tu correo, banco o sistema, cámbiala hoy mismo.";
                    rep.Recommendations.Add("Cambia esta contraseña de inmediato en todos los sitios donde la hayas repetido.");
                    rep.Recommendations.Add("Crea una frase única de al menos 12 caracteres combinando palabras, números y símbolos.");
                }
                else
                {
                    rep.Summary = password.Length < 10 ? "No aparece en filtraciones públicas conocidas, pero es corta (menos de 10 caracteres). Te recomendamos alargarla." : "Excelente: esta contraseña NO aparece en ninguna base de datos de filtraciones conocidas y tu clave nunca salió de tu PC.";
                }

                return rep;
            }
            catch (Exception ex)
            {
                rep.Ok = false;
                rep.Summary = "No fue posible consultar el catálogo anónimo en línea: " + ex.Message;
                return rep;
            }
        }

        private static async Task<List<string>> QueryDnsTxtRecordsAsync(HttpClient http, string name)
        {
            var list = new List<string>();
            string json = await http.GetStringAsync("https://cloudflare-dns.com/dns-query?name=" + Uri.EscapeDataString(name) + "&type=TXT");
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("Answer", out var answers) && answers.ValueKind == JsonValueKind.Array)
            {
                foreach (var ans in answers.EnumerateArray())
                {
                    if (ans.TryGetProperty("data", out var dataEl))
                    {
                        list.Add(dataEl.GetString() ?? "");
                    }
                }
            }
            return list;
        }
    }
}
