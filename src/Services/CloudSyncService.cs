using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CalveNia.Models;

namespace CalveNia.Services {
    // Cliente HTTP asíncrono y resiliente que enlaza el motor en .NET 8 con el backend en la Nube (Firebase / GCP)
    // e integra el Chat conversacional Gemini desde .NET.
    // Implementa fallback automático a motor heurístico local si no hay acceso a internet (Modo Trinchera).
    public sealed class CloudSyncService {
        // URL del Webhook de políticas desplegado en Cloud Functions
        public const string DefaultWebhookUrl = "https://functions.example/escanerPolicyWebhook";
        public const string DefaultChatWebhookUrl = "https://functions.example/escanerChatWebhook";

        // Archivo de caché local para reglas sin conexión backup
        private const string RulesCacheFile = "rules-cache-dotnet.json";

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        private readonly HttpClient _http;
        private readonly string _webhookUrl;
        private readonly string _agentKey;

        /// <summary>
        /// A blank or null URL falls back to the policy webhook. A blank key falls back to
        /// RENLENO_AGENT_KEY, which can also be missing, so _agentKey may end up null and requests
        /// then go out without the key header.
        /// </summary>
        public CloudSyncService(string? webhookUrl = null, string? agentKey = null) {
            _webhookUrl = string.IsNullOrWhiteSpace(webhookUrl) ? DefaultWebhookUrl : webhookUrl.Trim();
            _agentKey = string.IsNullOrWhiteSpace(agentKey) ? System.Environment.GetEnvironmentVariable("RENLENO_AGENT_KEY")?.Trim() : agentKey.Trim();
            // Every request from this instance, chat included, shares this client and its 25 s
            // timeout, so a slow backend fails over to the local path after at most 25 s.
            _http = new HttpClient {
                Timeout = TimeSpan.FromSeconds(25) // Timeout corto de robustez
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("CalveNia-DotNet/3.0");
        }

        /// <summary>
        /// Fallback order is network, then the local cache file, then built-in defaults. Network
        /// and cache errors are swallowed, so the result is never null.
        /// </summary>
        public async Task<CloudPolicy> FetchPolicyAsync(bool offline) {
            if (!offline) {
                try {
                    using var req = new HttpRequestMessage(HttpMethod.Get, _webhookUrl);
                    using var resp = await _http.SendAsync(req);
                    if (resp.IsSuccessStatusCode) {
                        var body = await resp.Content.ReadAsStringAsync();
                        var parsed = JsonSerializer.Deserialize<CloudPolicyResponse>(body, JsonOpts);
                        if (parsed?.Politica != null) {
                            // The cache file name is relative, so it lands in the current working
                            // directory. A failed write leaves the cache as it was; the fresh
                            // policy is still returned.
                            try { await File.WriteAllTextAsync(RulesCacheFile, JsonSerializer.Serialize(parsed.Politica, JsonOpts)); } catch { }
                            return parsed.Politica;
                        }
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine($"  [!] Firebase no alcanzable ({ex.Message}). Activando Modo Trinchera Offline...");
                }
            }

            // Modo Trinchera: carga desde caché local o fallback crítico
            if (File.Exists(RulesCacheFile)) {
                try {
                    var cached = await File.ReadAllTextAsync(RulesCacheFile);
                    var parsed = JsonSerializer.Deserialize<CloudPolicy>(cached, JsonOpts);
                    if (parsed != null) {
                        // Fuente is overwritten so callers can tell a cached policy from a live
                        // one, whatever the stored file held.
                        parsed.Fuente = $"cache-local ({parsed.Actualizado})";
                        return parsed;
                    }
                }
                catch { }
            }

            // Política interna por defecto garantizada
            return new CloudPolicy();
        }

        /// <summary>
        /// Declared nullable, but every path returns a verdict: the cloud one when it parses,
        /// otherwise one built from fallbackScore.
        /// </summary>
        public async Task<AiVerdict?> SendTelemetryForVerdictAsync(object payload, bool offline, int fallbackScore) {
            if (!offline) {
                try {
                    string jsonPayload = JsonSerializer.Serialize(payload, JsonOpts);
                    using var req = new HttpRequestMessage(HttpMethod.Post, _webhookUrl);
                    req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(_agentKey)) {
                        req.Headers.Add("X-Renleno-Agent-Key", _agentKey);
                    }

                    using var resp = await _http.SendAsync(req);
                    if (resp.IsSuccessStatusCode) {
                        var body = await resp.Content.ReadAsStringAsync();
                        var parsed = JsonSerializer.Deserialize<AiVerdictResponse>(body, JsonOpts);
                        if (parsed?.Veredicto != null) return parsed.Veredicto;
                    }
                    else {
                        Console.WriteLine($"  [!] Webhook respondió HTTP {(int)resp.StatusCode}. Usando evaluación offline.");
                    }
                }
                catch (Exception ex) {
                    Console.WriteLine($"  [!] Error consultando Webhook IA ({ex.Message}). Usando evaluación offline.");
                }
            }

            // Fallback offline local heurístico
            string riskLevel = fallbackScore < 50 ? "CRITICAL" : fallbackScore < 75 ? "HIGH" : fallbackScore < 90 ? "MEDIUM" : "NONE";
            // Lower score means riskier: 49 gives CRITICAL, 74 gives HIGH and malicious, 75 gives
            // MEDIUM and not malicious, 90 gives NONE.
            return new AiVerdict {
                IsMalicious = fallbackScore < 75,
                RiskLevel = riskLevel,
                Score = fallbackScore,
                Motor = "trinchera-dotnet-offline",
                ResumenEjecutivo = $"Evaluación nativa .NET offline completada. Riesgo: {riskLevel} ({fallbackScore}/100)."
            };
        }

        // Contacta al webhook de chat en la nube. Si falla o estamos offline
        // devolvemos un mensaje estándar para que la UI siga respondiendo.
        public async Task<(string response, string detail)> SendChatMessageAsync(
            string mensaje,
            System.Collections.Generic.List<object>? historial,
            object? contextoEquipo,
            bool offline,
            string? bearerToken = null) {

            if (!offline) {
                try {
                    var body = new {
                        mensaje = mensaje,
                        historial = historial,
                        contextoEquipo = contextoEquipo
                    };
                    string jsonPayload = JsonSerializer.Serialize(body, JsonOpts);

                    // Chat always posts to the default chat URL; the URL passed to the constructor
                    // is used only for policy and verdict calls.
                    using var req = new HttpRequestMessage(HttpMethod.Post, DefaultChatWebhookUrl);
                    req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    if (!string.IsNullOrWhiteSpace(_agentKey)) {
                        req.Headers.Add("X-Renleno-Agent-Key", _agentKey);
                    }

                    if (!string.IsNullOrWhiteSpace(bearerToken)) {
                        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
                    }

                    using var resp = await _http.SendAsync(req);
                    if (resp.IsSuccessStatusCode) {
                        var body2 = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(body2);
                        string? respuesta = doc.RootElement.TryGetProperty("respuesta", out var rEl) ? rEl.GetString() : null;
                        // A missing or JSON-null "motor" becomes "gemini". A non-string value
                        // makes GetString throw, and the catch turns that into the
                        // offline-fallback reply.
                        string? motor = doc.RootElement.TryGetProperty("motor", out var mEl) ? mEl.GetString() : "gemini";
                        if (!string.IsNullOrWhiteSpace(respuesta)) {
                            return (respuesta!, motor ?? "gemini");
                        }
                    }
                    return ($"[Modo Trinchera Offline] El Chat Gemini no devolvió una respuesta utilizable (HTTP {(int)resp.StatusCode}). " +
                            "Revisa los resultados locales en las pestañas Salud y Red Local.", "offline-fallback");
                }
                catch (Exception ex) {
                    return ($"[Modo Trinchera Offline] No se pudo contactar al Chat Gemini ({ex.Message}). " +
                            "Revisa los resultados locales en las pestañas Salud y Red Local.", "offline-fallback");
                }
            }

            return ("[Modo Trinchera Offline] El chat en la nube está desactivado en modo offline. " +
                    "Usa las pestañas Salud, Red Local y Cuarentena para operar localmente.", "offline");
        }
    }
}
