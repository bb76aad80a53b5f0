using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CalveNia.Services
{
    public sealed class AuthService
    {
        private static readonly HashSet<string> VipAuditorEmails = new(StringComparer.OrdinalIgnoreCase) { "auditor.one@mail.example", "auditor.two@mail.example" };
        private static readonly string SessionDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia");
        private static readonly string SessionPath = Path.Combine(SessionDir, "renleno-session.dat");
        private const string FirebaseApiKey = "YOUR_FIREBASE_API_KEY";
        private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        public UserSession CurrentSession { get; private set; }

        public bool IsAuthenticated => CurrentSession != null && !string.IsNullOrWhiteSpace(CurrentSession.Email) && !string.IsNullOrWhiteSpace(CurrentSession.IdToken);
        public bool HasPaidAuditorAccess => IsAuthenticated && CurrentSession != null && (VipAuditorEmails.Contains(CurrentSession.Email.Trim()) || CurrentSession.IsPaidSubscriber || (CurrentSession.IsTrialActive && CurrentSession.TrialEndsAtUtc > DateTime.UtcNow) || (CurrentSession.HasPaidAuditorPlan && CurrentSession.TrialEndsAtUtc == DateTime.MinValue));

        public AuthService()
        {
            LoadSession();
            ApplyLocalVipEntitlements();
        }

        private void ApplyLocalVipEntitlements()
        {
            if (CurrentSession == null || string.IsNullOrWhiteSpace(CurrentSession.Email)) return;
            if (VipAuditorEmails.Contains(CurrentSession.Email.Trim()))
            {
                CurrentSession.IsPaidSubscriber = true;
                CurrentSession.IsTrialActive = false;
                CurrentSession.TrialDaysRemaining = 0;
                CurrentSession.HasPaidAuditorPlan = true;
                CurrentSession.Plan = "Nivel Súper Avanzado ($199/mes — Activo)";
                CurrentSession.FuturePriceMxn = 199;
                return;
            }
            if (CurrentSession.IsTrialActive)
            {
                if (CurrentSession.TrialEndsAtUtc > DateTime.UtcNow)
                {
                    int daysLeft = Math.Max(1, (int)Math.Ceiling((CurrentSession.TrialEndsAtUtc - DateTime.UtcNow).TotalDays));
                    CurrentSession.TrialDaysRemaining = daysLeft;
                    CurrentSession.HasPaidAuditorPlan = true;
                    CurrentSession.Plan = $"Prueba Súper Avanzada (quedan {daysLeft} día{(daysLeft == 1 ? "" : "s")})";
                }
                else
                {
                    CurrentSession.IsTrialActive = false;
                    CurrentSession.TrialDaysRemaining = 0;
                    CurrentSession.HasPaidAuditorPlan = CurrentSession.IsPaidSubscriber;
                    CurrentSession.Plan = CurrentSession.IsPaidSubscriber ? "Nivel Súper Avanzado ($199/mes — Activo)" : "Nivel Avanzado (Cuenta Gratuita)";
                }
            }
        }

        public object GetPublicState()
        {
            if (!IsAuthenticated || CurrentSession == null)
                return new { authenticated = false, tier = "basico", uid = "", email = "", displayName = "", plan = "Nivel Básico (Sin Cuenta)", futurePriceMxn = 199, isPaidSubscriber = false, isTrialActive = false, trialDaysRemaining = 0, hasPaidAuditorAccess = false };
            ApplyLocalVipEntitlements();
            bool paidAccess = HasPaidAuditorAccess;
            return new
            {
                authenticated = true,
                tier = paidAccess ? "super_avanzado" : "avanzado",
                uid = CurrentSession.Uid,
                email = CurrentSession.Email,
                displayName = string.IsNullOrWhiteSpace(CurrentSession.DisplayName) ? CurrentSession.Email : CurrentSession.DisplayName,
                plan = CurrentSession.Plan,
                futurePriceMxn = CurrentSession.FuturePriceMxn,
                isPaidSubscriber = CurrentSession.IsPaidSubscriber,
                isTrialActive = CurrentSession.IsTrialActive,
                trialDaysRemaining = CurrentSession.TrialDaysRemaining,
                hasPaidAuditorAccess = paidAccess
            };
        }

        public async Task SyncSubscriptionStatusAsync(bool offline = false)
        {
            if (!IsAuthenticated || CurrentSession == null) return;
            ApplyLocalVipEntitlements();
            if (offline) { SaveSession(); return; }

            try
            {
                string validToken = await GetValidIdTokenAsync();
                if (string.IsNullOrWhiteSpace(validToken)) return;

                var perfilReq = new HttpRequestMessage(HttpMethod.Post, "https://functions.example/escanerChatWebhook");
                perfilReq.Content = new StringContent(JsonSerializer.Serialize(new { type = "perfil_plan" }), Encoding.UTF8, "application/json");
                perfilReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", validToken);

                using (perfilReq)
                using (var perfilResp = await _http.SendAsync(perfilReq))
                {
                    if (!perfilResp.IsSuccessStatusCode) return;
                    var json = await perfilResp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(json);
                    var perfil = doc.RootElement;

                    bool isPaidAuditor = VipAuditorEmails.Contains(CurrentSession.Email.Trim()) || (perfil.TryGetProperty("isPaidPro", out var paidEl) && paidEl.ValueKind == JsonValueKind.True);
                    bool trialActive = !isPaidAuditor && perfil.TryGetProperty("trialActive", out var trialActEl) && trialActEl.ValueKind == JsonValueKind.True;
                    int trialDays = perfil.TryGetProperty("trialDaysRemaining", out var trialDaysEl) && trialDaysEl.ValueKind == JsonValueKind.Number ? trialDaysEl.GetInt32() : 0;
                    long trialEndsMs = perfil.TryGetProperty("trialEndsAtMs", out var trialEndsEl) && trialEndsEl.ValueKind == JsonValueKind.Number ? trialEndsEl.GetInt64() : 0L;

                    if (!perfil.TryGetProperty("isPaidPro", out _) && perfil.TryGetProperty("planAuditor199", out var a199EnableEl) && a199EnableEl.ValueKind == JsonValueKind.True) isPaidAuditor = true;

                    CurrentSession.IsPaidSubscriber = isPaidAuditor;
                    CurrentSession.IsTrialActive = trialActive;
                    CurrentSession.TrialDaysRemaining = trialDays;
                    if (trialEndsMs > 0) CurrentSession.TrialEndsAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(trialEndsMs).UtcDateTime;
                    CurrentSession.HasPaidAuditorPlan = isPaidAuditor || trialActive;
                    CurrentSession.FuturePriceMxn = 199;
                    CurrentSession.Plan = isPaidAuditor ? "Nivel Súper Avanzado ($199/mes — Activo)" : (trialActive ? $"Prueba Súper Avanzada (quedan {trialDays} día{(trialDays == 1 ? "" : "s")})" : "Nivel Avanzado (Cuenta Gratuita)");

                    SaveSession();
                }
            }
            catch { ApplyLocalVipEntitlements(); SaveSession(); }
        }

        public async Task<(bool Ok, string Message)> RegisterAsync(string email, string password, string displayName)
        {
            email = email.Trim(); displayName = displayName.Trim();
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return (false, "Ingresa un correo electrónico válido.");
            if (string.IsNullOrWhiteSpace(password) || password.Length < 6) return (false, "La contraseña debe tener al menos 6 caracteres.");

            try
            {
                string url = $"https://identitytoolkit.googleapis.com/v1/accounts:signUp?key={FirebaseApiKey}";
                string payload = JsonSerializer.Serialize(new { email, password, returnSecureToken = true });
                using var resp = await _http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (false, ParseFirebaseError(body));

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string idToken = root.GetProperty("idToken").GetString() ?? "";
                string refreshToken = root.GetProperty("refreshToken").GetString() ?? "";
                string localId = root.GetProperty("localId").GetString() ?? "";
                int expiresIn = int.TryParse(root.GetProperty("expiresIn").GetString(), out var exp) ? exp : 3600;

                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    try
                    {
                        string updateUrl = $"https://identitytoolkit.googleapis.com/v1/accounts:update?key={FirebaseApiKey}";
                        string updatePayload = JsonSerializer.Serialize(new { idToken, displayName, returnSecureToken = false });
                        await _http.PostAsync(updateUrl, new StringContent(updatePayload, Encoding.UTF8, "application/json"));
                    }
                    catch { }
                }

                bool isVip = VipAuditorEmails.Contains(email);
                CurrentSession = new UserSession
                {
                    Uid = localId, Email = email,
                    DisplayName = string.IsNullOrWhiteSpace(displayName) ? email.Split('@')[0] : displayName,
                    IdToken = idToken, RefreshToken = refreshToken, ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(300, expiresIn - 120)),
                    IsPaidSubscriber = isVip, IsTrialActive = !isVip, TrialDaysRemaining = isVip ? 0 : 7,
                    TrialEndsAtUtc = isVip ? DateTime.MinValue : DateTime.UtcNow.AddDays(7),
                    Plan = isVip ? "Nivel Súper Avanzado ($199/mes — Activo)" : "Prueba Súper Avanzada (quedan 7 días)",
                    FuturePriceMxn = 199, HasPaidAuditorPlan = true
                };
                SaveSession();
                await SyncSubscriptionStatusAsync(offline: false);
                return (true, isVip ? "Cuenta creada con Nivel Súper Avanzado ($199 MXN/mes) permanente." : "¡Bienvenido! Activamos tu Nivel Avanzado + 7 días gratis de todo el Nivel Súper Avanzado.");
            }
            catch (Exception ex) { return (false, $"No se pudo conectar con el servidor de cuentas: {ex.Message}"); }
        }

        public async Task<(bool Ok, string Message)> LoginAsync(string email, string password)
        {
            email = email.Trim();
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password)) return (false, "Ingresa tu correo electrónico y contraseña.");

            try
            {
                string url = $"https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key={FirebaseApiKey}";
                string payload = JsonSerializer.Serialize(new { email, password, returnSecureToken = true });
                using var resp = await _http.PostAsync(url, new StringContent(payload, Encoding.UTF8, "application/json"));
                string body = await resp.Content.ReadAsStringAsync();
                if (!resp.IsSuccessStatusCode) return (false, ParseFirebaseError(body));

                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                string idToken = root.GetProperty("idToken").GetString() ?? "";
                string refreshToken = root.GetProperty("refreshToken").GetString() ?? "";
                string localId = root.GetProperty("localId").GetString() ?? "";
                string displayName = root.TryGetProperty("displayName", out var dnEl) ? (dnEl.GetString() ?? "") : "";
                int expiresIn = int.TryParse(root.GetProperty("expiresIn").GetString(), out var exp) ? exp : 3600;

                bool isVip = VipAuditorEmails.Contains(email);
                CurrentSession = new UserSession
                {
                    Uid = localId, Email = email, DisplayName = string.IsNullOrWhiteSpace(displayName) ? email.Split('@')[0] : displayName,
                    IdToken = idToken, RefreshToken = refreshToken, ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(300, expiresIn - 120)),
                    IsPaidSubscriber = isVip, IsTrialActive = false, Plan = isVip ? "Nivel Súper Avanzado ($199/mes — Activo)" : "Nivel Avanzado (Cuenta Gratuita)",
                    FuturePriceMxn = 199, HasPaidAuditorPlan = isVip
                };
                SaveSession();
                await SyncSubscriptionStatusAsync(offline: false);
                return (true, CurrentSession.IsPaidSubscriber ? "Sesión iniciada con Nivel Súper Avanzado ($199 MXN/mes) activo." : (CurrentSession.IsTrialActive ? $"Sesión iniciada: disfrutas tu Prueba Súper Avanzada ({CurrentSession.TrialDaysRemaining} día(s) restantes)." : "Sesión iniciada en Nivel Avanzado."));
            }
            catch (Exception ex) { return (false, $"Error de conexión al iniciar sesión: {ex.Message}"); }
        }

        public async Task<string> GetValidIdTokenAsync()
        {
            if (!IsAuthenticated || CurrentSession == null) return null;
            if (DateTime.UtcNow < CurrentSession.ExpiresAtUtc) return CurrentSession.IdToken;
            if (string.IsNullOrWhiteSpace(CurrentSession.RefreshToken)) return CurrentSession.IdToken;

            try
            {
                string url = $"https://securetoken.googleapis.com/v1/token?key={FirebaseApiKey}";
                var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = CurrentSession.RefreshToken });
                using var resp = await _http.PostAsync(url, form);
                if (!resp.IsSuccessStatusCode) return CurrentSession.IdToken;

                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                CurrentSession.IdToken = root.GetProperty("id_token").GetString() ?? CurrentSession.IdToken;
                CurrentSession.RefreshToken = root.GetProperty("refresh_token").GetString() ?? CurrentSession.RefreshToken;
                int expiresIn = int.TryParse(root.GetProperty("expires_in").GetString(), out var exp) ? exp : 3600;
                CurrentSession.ExpiresAtUtc = DateTime.UtcNow.AddSeconds(Math.Max(300, expiresIn - 120));
                SaveSession();
            }
            catch { }
            return CurrentSession.IdToken;
        }

        public void Logout()
        {
            CurrentSession = null;
            try { if (File.Exists(SessionPath)) File.Delete(SessionPath); } catch { }
        }

        private static string ParseFirebaseError(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                string msg = doc.RootElement.GetProperty("error").GetProperty("message").GetString() ?? "";
                return msg switch
                {
                    "EMAIL_EXISTS" => "Este correo ya está registrado. Cambia a la pestaña 'Iniciar sesión'.",
                    "INVALID_EMAIL" => "El formato del correo electrónico no es válido.",
                    "WEAK_PASSWORD" => "La contraseña es demasiado débil (usa al menos 6 caracteres).",
                    "EMAIL_NOT_FOUND" or "INVALID_PASSWORD" or "INVALID_LOGIN_CREDENTIALS" => "Correo o contraseña incorrectos.",
                    "USER_DISABLED" => "Esta cuenta se encuentra suspendida.",
                    "TOO_MANY_ATTEMPTS_TRY_LATER" => "Demasiados intentos fallidos. Espera unos minutos.",
                    _ => $"Error de autenticación ({msg})."
                };
            }
            catch { return "No se pudo completar la autenticación. Verifica tus datos."; }
        }

        private static byte[] DeriveMachineKey()
        {
            string material = $"CALVENIA-AUTH-V72|{Environment.MachineName}|{Environment.UserName}|{Environment.UserDomainName}";
            return SHA256.HashData(Encoding.UTF8.GetBytes(material));
        }

        private void SaveSession()
        {
            if (CurrentSession == null) return;
            try
            {
                Directory.CreateDirectory(SessionDir);
                byte[] plainBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(CurrentSession));
                using Aes aes = Aes.Create();
                aes.Key = DeriveMachineKey(); aes.GenerateIV();
                using var encryptor = aes.CreateEncryptor();
                byte[] cipher = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                byte[] combined = new byte[aes.IV.Length + cipher.Length];
                Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
                Buffer.BlockCopy(cipher, 0, combined, aes.IV.Length, cipher.Length);
                File.WriteAllBytes(SessionPath, combined);
            }
            catch { }
        }

        private void LoadSession()
        {
            try
            {
                if (!File.Exists(SessionPath)) return;
                byte[] combined = File.ReadAllBytes(SessionPath);
                if (combined.Length < 32) return;
                using Aes aes = Aes.Create();
                aes.Key = DeriveMachineKey();
                var iv = new byte[16]; Buffer.BlockCopy(combined, 0, iv, 0, 16); aes.IV = iv;
                using var decryptor = aes.CreateDecryptor();
                byte[] plain = decryptor.TransformFinalBlock(combined, 16, combined.Length - 16);
                CurrentSession = JsonSerializer.Deserialize<UserSession>(Encoding.UTF8.GetString(plain));
            }
            catch { CurrentSession = null; }
        }
    }
}
