/*
 * Audits the security of a public website from one typed address and returns a WebSiteAuditReport
 * with a 0–100 score, findings, header checks and platform details. AuditWebsiteAsync normalizes
 * the input and makes one main GET that follows redirects, while a TLS callback records the server
 * certificate and its validation errors. It then probes the plain-HTTP version without redirects,
 * reads security headers through the local GetHdr, scans at most the first 256K characters of
 * HTML, and fetches security.txt last. Each failed check subtracts points from one shared score
 * local and appends a finding. DetectPlatform and ExtractCommonName are helpers that read only
 * their arguments.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace CalveNia.Services;

/// <summary>
/// Keeps no fields, so each call builds its own handlers and clients and separate audits share no
/// state.
/// </summary>
public static class WebSiteAuditorService
{
    /// <summary>
    /// Empty input, a malformed URL or a failed main request returns early with Ok false and only
    /// Summary set. Otherwise every later step runs and Ok ends true, even when the site answered
    /// with an error status.
    /// </summary>
    public static async Task<WebSiteAuditReport> AuditWebsiteAsync(string rawInput)
    {
        var report = new WebSiteAuditReport();
        // Null is turned into an empty string, so the whitespace check below covers both null and
        // blank input.
        string input = (rawInput ?? "").Trim();
        if (string.IsNullOrWhiteSpace(input))
        {
            report.Ok = false;
            report.Summary = "Escribe la dirección del sitio web que deseas revisar (por ejemplo: mi-sitio.example).";
            return report;
        }

        // Normalizar URL de entrada
        if (!input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            input = "https://" + input;
        }

        if (!Uri.TryCreate(input, UriKind.Absolute, out Uri? targetUri) || targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps)
        {
            report.Ok = false;
            report.Summary = "La dirección ingresada no tiene un formato web válido.";
            return report;
        }

        report.RequestedUrl = targetUri.ToString();

        // These two locals are written inside the certificate callback during the handshake and
        // read in step 1, after GetAsync has returned.
        X509Certificate2? capturedCert = null;
        SslPolicyErrors capturedSslErrors = SslPolicyErrors.None;

        // The handler follows up to 6 redirects and limits connecting to 12 seconds. It is
        // disposed at the end of the method, so it also serves the security.txt request.
        using var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 6,
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate | DecompressionMethods.Brotli,
            ConnectTimeout = TimeSpan.FromSeconds(12),
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // Each handshake overwrites these values, so after a redirect to another https
                    // host they describe the latest handshake that ran.
                    capturedSslErrors = errors;
                    if (cert != null)
                    {
                        // The certificate is copied so it can still be used after the callback. If
                        // the copy throws, the previous value stays, which is null on the first
                        // handshake, and the expiry checks are then skipped.
                        try { capturedCert = new X509Certificate2(cert); } catch { }
                    }
                    // Returning true lets the request go on despite validation errors, so a bad
                    // certificate appears as a finding in step 1 instead of a connection failure.
                    return true; // Aceptamos captura para extraer datos forenses TLS
                }
            }
        };

        // The 20-second limit applies to each request sent through this client, including the
        // security.txt probe at the end.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CalveNia-DefensiveWebAuditor/9.3 (+https://mi-sitio.example)");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));

        // The stopwatch stops right after GetAsync. Because of ResponseHeadersRead, ResponseTimeMs
        // covers redirects and the time until headers arrive, not the body download.
        var sw = Stopwatch.StartNew();
        string html = "";

        HttpResponseMessage resp;
        try
        {
            resp = await client.GetAsync(targetUri, HttpCompletionOption.ResponseHeadersRead);
            sw.Stop();
            report.ResponseTimeMs = sw.ElapsedMilliseconds;
            // The status is not checked, so a 404 or 500 page is still scored like any other
            // response.
            report.StatusCode = (int)resp.StatusCode;
            report.FinalUrl = resp.RequestMessage?.RequestUri?.ToString() ?? targetUri.ToString();
            report.UsesHttps = (resp.RequestMessage?.RequestUri?.Scheme ?? targetUri.Scheme).Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

            // Leer cuerpo HTML restringido a 256KB para no consumir memoria
            using var stream = await resp.Content.ReadAsStreamAsync();
            using var reader = new StreamReader(stream);
            // The buffer holds 262144 characters (256 × 1024). ReadBlockAsync keeps reading until
            // the buffer fills or the stream ends, so html holds at most that many characters and
            // the rest is never read.
            char[] buffer = new char[262144];
            int charsRead = await reader.ReadBlockAsync(buffer, 0, buffer.Length);
            html = new string(buffer, 0, charsRead);
        }
        catch (Exception ex)
        {
            // Any exception from sending the request or reading the first block ends the audit
            // here. An elapsed 20-second limit is one example.
            report.Ok = false;
            report.Summary = $"No fue posible conectar con {targetUri.Host}: {ex.Message}";
            return report;
        }

        // All later checks subtract from this one total, including the RecordHeader local function
        // through its closure. For example, an HTTP-only site that serves a 200 over http and
        // lacks every header loses 35, 12, 12, 8, 6, 4 and 4, ending at 19.
        int score = 100;

        // 1. VERIFICACIÓN TLS / HTTPS
        if (!report.UsesHttps)
        {
            // Only the final scheme counts, and the certificate branch is skipped, so an HTTP-only
            // site loses 35 once here. When HTTPS is used but no certificate was captured, neither
            // branch runs and no TLS fields are set.
            score -= 35;
            report.TlsValid = false;
            report.Findings.Add(new WebAuditFinding
            {
                Severity = "CRITICAL",
                Category = "Cifrado SSL / HTTPS",
                Title = "El sitio no usa conexión segura HTTPS (sin candado)",
                Detail = "La página respondió mediante HTTP sin cifrar. Cualquier formulario, contraseña o dato enviado puede ser interceptado en redes Wi-Fi.",
                Fix = "Activa un certificado SSL/TLS (por ejemplo Let's Encrypt, Cloudflare o Firebase Hosting) y fuerza la redirección a https://."
            });
        }
        else if (capturedCert != null)
        {
            // Floor truncates toward minus infinity. 19.6 days left gives 19, 0.4 days gives 0,
            // and half a day past expiry gives -1.
            int daysRemaining = (int)Math.Floor((capturedCert.NotAfter.ToUniversalTime() - DateTime.UtcNow).TotalDays);
            report.TlsDaysRemaining = daysRemaining;
            report.TlsIssuer = ExtractCommonName(capturedCert.Issuer);
            report.TlsSubject = ExtractCommonName(capturedCert.Subject);
            // TlsValid needs no policy errors and at least one whole day left.
            report.TlsValid = capturedSslErrors == SslPolicyErrors.None && daysRemaining > 0;

            // A result of 0 or fewer days counts as expired even when there are no policy errors.
            // The title names expiry first and shows the SslPolicyErrors flags only for an
            // unexpired certificate.
            if (capturedSslErrors != SslPolicyErrors.None || daysRemaining <= 0)
            {
                score -= 35;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "CRITICAL",
                    Category = "Certificado SSL/TLS",
                    Title = daysRemaining <= 0 ? "Certificado SSL vencido" : $"Certificado SSL con alerta ({capturedSslErrors})",
                    Detail = $"Emisor: {report.TlsIssuer}. Vencimiento: {capturedCert.NotAfter:yyyy-MM-dd} ({daysRemaining} días). Los navegadores mostrarán advertencia de sitio peligroso a tus clientes.",
                    Fix = "Renueva o instala un certificado SSL válido emitido por una autoridad reconocida y verifica que cubra el dominio exacto."
                });
            }
            else if (daysRemaining < 20)
            {
                // Reached only for a valid certificate with 1–19 days left. Twenty or more days
                // adds no finding.
                score -= 10;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "MEDIUM",
                    Category = "Certificado SSL/TLS",
                    Title = $"El certificado SSL vencerá pronto ({daysRemaining} días restantes)",
                    Detail = $"El certificado emitido por {report.TlsIssuer} expira el {capturedCert.NotAfter:yyyy-MM-dd}.",
                    Fix = "Verifica que la renovación automática de tu certificado SSL esté activa antes de la fecha límite."
                });
            }
        }

        // 2. REDIRECCIÓN HTTP -> HTTPS (Segunda sonda silenciosa para verificar redirect automático)
        try
        {
            var httpUrl = new UriBuilder(targetUri) { Scheme = Uri.UriSchemeHttp, Port = targetUri.IsDefaultPort ? 80 : targetUri.Port }.Uri;
            // A separate handler with redirects off returns the 3xx response itself, so its
            // Location can be read. If this probe throws, the catch below falls back to the value
            // of UsesHttps.
            using var noRedirHandler = new SocketsHttpHandler { AllowAutoRedirect = false, ConnectTimeout = TimeSpan.FromSeconds(5) };
            using var noRedirClient = new HttpClient(noRedirHandler) { Timeout = TimeSpan.FromSeconds(6) };
            using var httpResp = await noRedirClient.GetAsync(httpUrl, HttpCompletionOption.ResponseHeadersRead);
            int httpStatus = (int)httpResp.StatusCode;
            string locHdr = httpResp.Headers.Location?.ToString() ?? "";
            report.RedirectsHttpToHttps = (httpStatus >= 300 && httpStatus < 400 && locHdr.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
            // Only a plain 200 is penalized. A 403 or 404 over http leaves RedirectsHttpToHttps
            // false but adds no finding.
            if (!report.RedirectsHttpToHttps && httpStatus == 200)
            {
                score -= 12;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "HIGH",
                    Category = "Redirección HTTPS",
                    Title = "La versión http:// no redirige automáticamente a https://",
                    Detail = "Si un visitante escribe tu dominio sin https://, el servidor entrega la página sin cifrar en lugar de redirigirlo a la versión segura.",
                    Fix = "Configura una redirección permanente 301 de HTTP (puerto 80) hacia HTTPS (puerto 443) en tu servidor o panel de hosting."
                });
            }
        }
        catch { report.RedirectsHttpToHttps = report.UsesHttps; }

        // 3. CABECERAS DE SEGURIDAD CRÍTICAS
        string hsts = GetHdr("Strict-Transport-Security");
        // GetHdr returns "" for a missing header, so the Contains calls on csp further down never
        // get null.
        string csp = GetHdr("Content-Security-Policy");
        string xfo = GetHdr("X-Frame-Options");
        string xcto = GetHdr("X-Content-Type-Options");
        string refp = GetHdr("Referrer-Policy");
        string pp = GetHdr("Permissions-Policy");
        string coop = GetHdr("Cross-Origin-Opener-Policy");

        // Helper para asentar resultados de cabeceras
        void RecordHeader(string name, string val, int penaltyIfMissing, string sev, string riskTitle, string riskDetail, string fix)
        {
            // A header that holds only whitespace counts as missing.
            bool present = !string.IsNullOrWhiteSpace(val);
            // Every call adds one row. A value longer than 110 characters is cut, so a
            // 300-character CSP shows its first 110 characters plus "...".
            report.Headers.Add(new WebHeaderCheck
            {
                Header = name,
                Present = present,
                Value = present ? (val.Length > 110 ? val.Substring(0, 110) + "..." : val) : "No configurada",
                Status = present ? "OK" : "FALTA"
            });

            if (!present)
            {
                // score is the enclosing method's local, so each penalty counts in the same total.
                score -= penaltyIfMissing;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = sev,
                    Category = "Cabeceras de Protección",
                    Title = riskTitle,
                    Detail = riskDetail,
                    Fix = fix
                });
            }
        }

        // HSTS
        if (report.UsesHttps)
        {
            // Checked only when the final URL is https. An HTTP site gets neither a row nor a
            // penalty for HSTS.
            RecordHeader("Strict-Transport-Security", hsts, 8, "MEDIUM",
                "Falta cabecera HSTS (Strict-Transport-Security)",
                "Sin HSTS un atacante en un Wi-Fi público podría intentar degradar la primera visita del usuario a HTTP sin cifrar.",
                "Agrega la cabecera: Strict-Transport-Security: max-age=31536000; includeSubDomains");
        }

        // CSP
        RecordHeader("Content-Security-Policy", csp, 12, "HIGH",
            "Falta política contra inyección de scripts (Content-Security-Policy)",
            "El sitio no declara qué orígenes pueden ejecutar JavaScript o cargar marcos, facilitando ataques XSS o robo de datos de formularios.",
            "Configura una cabecera Content-Security-Policy restringiendo script-src, object-src 'none' y frame-ancestors.");

        if (!string.IsNullOrWhiteSpace(csp))
        {
            if (csp.Contains("'unsafe-eval'", StringComparison.OrdinalIgnoreCase) || csp.Contains("*", StringComparison.Ordinal))
            {
                score -= 5;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "LOW",
                    Category = "Política CSP",
                    Title = "Tu Content-Security-Policy permite directivas amplias ('unsafe-eval' o comodín *)",
                    Detail = "Aunque tienes CSP activa, permitir 'unsafe-eval' o comodines abiertos reduce la protección contra código malicioso inyectado.",
                    Fix = "Reemplaza comodines '*' por los dominios exactos que usa tu sitio y evita 'unsafe-eval' cuando sea posible."
                });
            }
        }

        // X-Frame-Options / Frame-Ancestors
        if (string.IsNullOrWhiteSpace(xfo) && !csp.Contains("frame-ancestors", StringComparison.OrdinalIgnoreCase))
        {
            // Passing "" forces the missing path: a FALTA row and -8. Either an X-Frame-Options
            // value or a frame-ancestors directive inside the CSP avoids it.
            RecordHeader("X-Frame-Options", "", 8, "MEDIUM",
                "Sitio vulnerable a incrustación en páginas falsas (Clickjacking)",
                "Otra página maliciosa podría incrustar tu sitio dentro de un recuadro invisible (iframe) para engañar a tus usuarios al hacer clic.",
                "Agrega la cabecera X-Frame-Options: SAMEORIGIN (o frame-ancestors 'self' dentro de CSP).");
        }
        else
        {
            // This row's value is not truncated, unlike the rows that RecordHeader adds.
            report.Headers.Add(new WebHeaderCheck { Header = "X-Frame-Options / Frame-Ancestors", Present = true, Value = !string.IsNullOrWhiteSpace(xfo) ? xfo : "Protegido vía CSP", Status = "OK" });
        }

        // X-Content-Type-Options
        RecordHeader("X-Content-Type-Options", xcto, 6, "LOW",
            "Falta cabecera X-Content-Type-Options: nosniff",
            "Evita que el navegador adivine tipos de archivo e interprete archivos subidos como código ejecutable.",
            "Agrega la cabecera: X-Content-Type-Options: nosniff");

        // Referrer-Policy
        RecordHeader("Referrer-Policy", refp, 4, "LOW",
            "Falta cabecera Referrer-Policy",
            "Sin esta regla, las URLs completas visitadas en tu sitio pueden enviarse a sitios externos al hacer clic en enlaces.",
            "Agrega la cabecera: Referrer-Policy: strict-origin-when-cross-origin");

        // Permissions-Policy
        RecordHeader("Permissions-Policy", pp, 4, "LOW",
            "Falta cabecera Permissions-Policy (Cámara / Micrófono / GPS)",
            "Restringe explícitamente qué funciones físicas del navegador pueden usar terceros incrustados en tu web.",
            "Agrega: Permissions-Policy: camera=(), microphone=(), geolocation=()");

        // Cross-Origin-Opener-Policy
        if (!string.IsNullOrWhiteSpace(coop)) report.Headers.Add(new WebHeaderCheck { Header = "Cross-Origin-Opener-Policy", Present = true, Value = coop, Status = "OK" });

        // 4. FUGA DE INFORMACIÓN / VERSIONES SERVIDOR
        string server = GetHdr("Server");
        string poweredBy = GetHdr("X-Powered-By");
        // Empty headers are dropped before joining. Server "nginx/1.25.3" with X-Powered-By
        // "PHP/8.2.1" gives "nginx/1.25.3 | PHP/8.2.1".
        string leakInfo = string.Join(" | ", new[] { server, poweredBy }.Where(s => !string.IsNullOrWhiteSpace(s)));

        if (!string.IsNullOrWhiteSpace(leakInfo))
        {
            report.ServerBanner = leakInfo;
            // Si incluye versión exacta numérica
            if (Regex.IsMatch(leakInfo, @"\d+\.\d+"))
            {
                // Any digits-dot-digits sequence counts as a version. Plain "nginx" sets
                // ServerBanner but costs nothing.
                score -= 6;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "LOW",
                    Category = "Fuga de Información",
                    Title = $"El servidor revela versiones exactas de software ({leakInfo})",
                    Detail = "Mostrar el número exacto de versión de PHP, Apache, Nginx o Express facilita a atacantes buscar vulnerabilidades específicas de esa versión.",
                    Fix = "Oculta X-Powered-By (expose_php = Off en PHP o app.disable('x-powered-by') en Express) y usa ServerTokens Prod."
                });
            }
        }

        // 5. VALIDACIÓN CORS Y COOKIES
        string corsOrigin = GetHdr("Access-Control-Allow-Origin");
        string corsCreds = GetHdr("Access-Control-Allow-Credentials");

        // The origin must be exactly "*" after trimming, and the credentials value must be "true"
        // in any case. A multi-valued header joined with "; " never equals "*".
        if (corsOrigin.Trim() == "*" && corsCreds.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
            score -= 15;
            report.Findings.Add(new WebAuditFinding
            {
                Severity = "HIGH",
                Category = "Configuración CORS",
                Title = "Política CORS permisiva con credenciales activas",
                Detail = "El servidor devuelve Access-Control-Allow-Origin: * junto con credenciales habilitadas.",
                Fix = "Restringe Access-Control-Allow-Origin únicamente a tus propios dominios autorizados."
            });
        }

        // Only response headers are read, and at most the first 6 cookies. Each cookie can cost 6
        // plus 8 points, so six cookies can take off 84.
        if (resp.Headers.TryGetValues("Set-Cookie", out var cookieVals))
        {
            foreach (var cookieStr in cookieVals.Take(6))
            {
                // The name is the text before the first '='. "PHPSESSID=abc; Path=/" gives
                // "PHPSESSID".
                string cName = cookieStr.Split('=')[0].Trim();
                // Both flags are plain substring tests on the whole cookie string, value included.
                bool isSecure = cookieStr.Contains("Secure", StringComparison.OrdinalIgnoreCase);
                bool isHttpOnly = cookieStr.Contains("HttpOnly", StringComparison.OrdinalIgnoreCase);

                // The missing-Secure penalty applies only when the final URL is https.
                if (report.UsesHttps && !isSecure)
                {
                    score -= 6;
                    report.Findings.Add(new WebAuditFinding
                    {
                        Severity = "MEDIUM",
                        Category = "Seguridad de Cookies",
                        Title = $"La cookie '{cName}' no tiene la bandera 'Secure'",
                        Detail = "Podría transmitirse por accidente en conexiones sin cifrar.",
                        Fix = "Marca todas las cookies de sesión con Secure; HttpOnly; SameSite=Lax (o Strict)."
                    });
                }

                // Cookies de sesión típicas que deben ser HttpOnly
                if (!isHttpOnly && Regex.IsMatch(cName, "sess|token|auth|sid|jwt|login", RegexOptions.IgnoreCase))
                {
                    // The name pattern matches substrings in any case. "PHPSESSID" matches both
                    // sess and sid, "authToken" matches, and "consent" does not.
                    score -= 8;
                    report.Findings.Add(new WebAuditFinding
                    {
                        Severity = "HIGH",
                        Category = "Seguridad de Cookies",
                        Title = $"Cookie de sesión '{cName}' accesible desde JavaScript (falta HttpOnly)",
                        Detail = "Si ocurriera una inyección de scripts, un atacante podría robar la cookie de sesión del usuario.",
                        Fix = "Activa el atributo HttpOnly en todas las cookies de autenticación."
                    });
                }
            }
        }

        // 6. ANÁLISIS DE CONTENIDO HTML (ENLACES ROTOS Y CONTENIDO MIXTO)
        if (!string.IsNullOrWhiteSpace(html))
        {
            // Contenido Mixto (http dentro de https)
            if (report.UsesHttps && Regex.IsMatch(html, @"<(?:script|iframe|link|form)[^>]+(?:src|href|action)\s*=\s*[""']http://", RegexOptions.IgnoreCase))
            {
                score -= 15;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "HIGH",
                    Category = "Contenido Mixto (Mixed Content)",
                    Title = "Tu página HTTPS carga scripts, formularios o recursos inseguros por http://",
                    Detail = "Incluir recursos http:// dentro de un sitio https:// rompe el candado de seguridad o expone datos enviados en formularios.",
                    Fix = "Cambia todas las referencias internas y externas de http:// a https:// en el código HTML."
                });
            }

            // Detección de META Generator
            var genMatch = Regex.Match(html, @"<meta[^>]+name=[""']generator[""'][^>]+content=[""']([^""']+)[""']", RegexOptions.IgnoreCase);
            // The regex needs name before content inside the tag. A penalty applies only when the
            // value has a digit: "WordPress 6.4" costs 4, while "Hugo" costs nothing.
            if (genMatch.Success && Regex.IsMatch(genMatch.Groups[1].Value, @"\d"))
            {
                score -= 4;
                report.Findings.Add(new WebAuditFinding
                {
                    Severity = "LOW",
                    Category = "Exposición de CMS",
                    Title = $"Etiqueta meta generator expone versión: {genMatch.Groups[1].Value}",
                    Detail = "Indica públicamente qué plataforma y versión exacta utiliza tu sitio web.",
                    Fix = "Elimina la etiqueta <meta name=\"generator\"> de la plantilla pública."
                });
            }

            // Extraer dominios externos únicos cargados (Firebase, jQuery, etc)
            var externalHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var urlMatches = Regex.Matches(html, @"https?://([a-zA-Z0-9.-]+\.[a-zA-Z]{2,})", RegexOptions.IgnoreCase);
            foreach (Match m in urlMatches)
            {
                string host = m.Groups[1].Value.ToLowerInvariant();
                if (!host.Equals(targetUri.Host, StringComparison.OrdinalIgnoreCase) &&
                    !host.Equals("www." + targetUri.Host, StringComparison.OrdinalIgnoreCase) &&
                    !host.Equals("w3.org", StringComparison.OrdinalIgnoreCase) &&
                    !host.Equals("www.w3.org", StringComparison.OrdinalIgnoreCase))
                {
                    externalHosts.Add(host);
                    // Scanning stops once 18 distinct hosts are collected. Duplicates never raise
                    // the count, and ExternalDomains is set only when HTML was read.
                    if (externalHosts.Count >= 18) break;
                }
            }
            report.ExternalDomains = externalHosts.OrderBy(x => x).ToList();
        }

        // 7. DETECCIÓN DE STACK & ENTORNO
        var (platformKey, platformLabel) = DetectPlatform(targetUri, resp, html, server, poweredBy);
        report.DetectedPlatformKey = platformKey;
        report.DetectedPlatformLabel = platformLabel;

        // 8. POLÍTICA SECURITY.TXT
        try
        {
            var secTxtUri = new Uri(new Uri($"{targetUri.Scheme}://{targetUri.Authority}"), "/.well-known/security.txt");
            // The main client is reused, so redirects are followed and the same certificate
            // callback applies. Any 2xx at the end counts, and this result never changes the
            // score.
            using var secTxtResp = await client.GetAsync(secTxtUri);
            report.HasSecurityTxt = secTxtResp.IsSuccessStatusCode;
        }
        catch { report.HasSecurityTxt = false; }

        // Calcular Score Final
        report.Score = Math.Clamp(score, 0, 100);
        report.Ok = true;
        // The count includes every finding, so a single low-severity item already switches to the
        // second message.
        report.Summary = report.Findings.Count == 0
            ? $"Excelente: {targetUri.Host} cuenta con cifrado válido y todas las cabeceras principales de protección."
            : $"Revisión completada en {targetUri.Host} ({report.ResponseTimeMs} ms): se detectaron {report.Findings.Count} punto(s) de mejora para blindar el sitio.";

        return report;

        // This local function is declared after the return but can still be called above. It
        // captures resp, which is assigned on every path that reaches it because the catch
        // returns. It tries the response headers first and then the content headers, and joins
        // multiple values with "; ".
        string GetHdr(string name)
        {
            if (resp.Headers.TryGetValues(name, out var vals)) return string.Join("; ", vals);
            if (resp.Content.Headers.TryGetValues(name, out var cVals)) return string.Join("; ", cVals);
            return "";
        }
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. A WordPress site behind nginx
    /// reports "wordpress" because check 4 comes before check 9.
    /// </summary>
    private static (string key, string label) DetectPlatform(Uri uri, HttpResponseMessage resp, string html, string serverHdr, string poweredBy)
    {
        // Looks in both header collections, since a header can be stored in either one.
        bool HasHdr(string name) => resp.Headers.Contains(name) || resp.Content.Headers.Contains(name);

        // 1. Firebase Hosting / Functions / Firestore
        string host = uri.Host.ToLowerInvariant();
        // The host is lowercased first, so ordinal suffix checks are enough. The HTML test matches
        // names such as firebase-app or firebase.js in any case.
        if (host.EndsWith(".web.app", StringComparison.Ordinal) ||
            host.EndsWith(".firebaseapp.com", StringComparison.Ordinal) ||
            Regex.IsMatch(html, @"firebase(?:-app|-auth|-firestore|\.js|app\.com)", RegexOptions.IgnoreCase))
        {
            return ("firebase", "Firebase (Hosting + Functions + Firestore)");
        }

        // 2. Next.js / Vercel
        if (host.EndsWith(".vercel.app", StringComparison.Ordinal) ||
            HasHdr("x-vercel-id") ||
            html.Contains("/_next/static/", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("__NEXT_DATA__", StringComparison.Ordinal))
        {
            return ("nextjs_vercel", "Next.js / Vercel");
        }

        // 3. Netlify
        if (host.EndsWith(".netlify.app", StringComparison.Ordinal) || HasHdr("x-nf-request-id"))
        {
            return ("netlify", "Netlify + Frontend Web");
        }

        // 4. WordPress
        if (html.Contains("/wp-content/", StringComparison.OrdinalIgnoreCase) ||
            html.Contains("/wp-includes/", StringComparison.OrdinalIgnoreCase))
        {
            return ("wordpress", "WordPress (PHP)");
        }

        // 5. Laravel (Cookies de sesión característica)
        if (resp.Headers.TryGetValues("Set-Cookie", out var cookies))
        {
            // Only response Set-Cookie headers are read. Any cookie string that contains
            // laravel_session matches.
            if (cookies.Any(c => c.Contains("laravel_session", StringComparison.OrdinalIgnoreCase)))
            {
                return ("laravel", "Laravel (PHP)");
            }
        }

        // 6. PHP Clásico / Apache / Laragon / cPanel
        if (poweredBy.Contains("PHP", StringComparison.OrdinalIgnoreCase) ||
            serverHdr.Contains("Apache", StringComparison.OrdinalIgnoreCase))
        {
            // This comes before the Express check, so an X-Powered-By that contains PHP, or an
            // Apache Server header, is classified here first.
            return ("php_apache", "PHP / Laragon / cPanel (Apache .htaccess)");
        }

        // 7. Node.js / Express
        if (poweredBy.Contains("Express", StringComparison.OrdinalIgnoreCase))
        {
            return ("nodejs_express", "Node.js / Express");
        }

        // 8. ASP.NET / IIS
        if (serverHdr.Contains("Microsoft-IIS", StringComparison.OrdinalIgnoreCase) || HasHdr("X-AspNet-Version"))
        {
            return ("dotnet_iis", "ASP.NET / IIS (web.config)");
        }

        // 9. Nginx
        if (serverHdr.Contains("nginx", StringComparison.OrdinalIgnoreCase))
        {
            return ("nginx", "Servidor Nginx + App Web");
        }

        // 10. React / Vue / SPA Frontend
        if (Regex.IsMatch(html, @"id=[""'](?:root|app)[""']", RegexOptions.IgnoreCase) &&
            html.Contains("type=\"module\"", StringComparison.OrdinalIgnoreCase))
        {
            // Both the root or app id and a module script must appear. The type test matches only
            // the double-quoted form type="module".
            return ("react_spa", "React / Vite / Vue (SPA)");
        }

        // Returned when no earlier signal matched, including an empty html with no telling headers
        // or host.
        return ("html_static", "HTML / CSS / JS o Hosting General");
    }

    /// <summary>
    /// Takes the first CN value up to the next comma. "CN=Example CA, O=Example Org, C=US" gives
    /// "Example CA". A name with no CN comes back whole, and a blank one gives "Desconocido".
    /// </summary>
    private static string ExtractCommonName(string dn)
    {
        if (string.IsNullOrWhiteSpace(dn)) return "Desconocido";
        var m = Regex.Match(dn, @"CN\s*=\s*([^,]+)", RegexOptions.IgnoreCase);
        // Trim removes the double quotes around a quoted CN value.
        if (m.Success) return m.Groups[1].Value.Trim('"');
        return dn;
    }
}
