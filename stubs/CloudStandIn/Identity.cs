// Stand-in for Firebase Authentication (identitytoolkit.googleapis.com accounts:signUp / :signInWithPassword /
// :update, securetoken.googleapis.com token refresh) and for the billing profile ({type:"perfil_plan"} on the chat
// webhook). Accounts live in the lab's accounts.json with salted PBKDF2 password hashes; tokens are opaque random
// strings stored only as SHA-256 hashes, ID tokens expire after an hour. Billing is always unpaid with no trial, and
// AuthService's VIP e-mails can never be registered or signed in (they would pass the paid gate).
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudStandIn;

sealed class Account
{
    public string LocalId { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Salt { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public bool Disabled { get; set; }
    public DateTime CreatedUtc { get; set; }
    public List<TokenPair> Tokens { get; set; } = [];
}

sealed class TokenPair
{
    public string IdTokenSha256 { get; set; } = "";
    public DateTime IdTokenExpiresUtc { get; set; }
    public string RefreshTokenSha256 { get; set; } = "";
}

static class Identity
{
    const int TokenSeconds = 3600;
    // AuthService.VipAuditorEmails: refused here, whatever the lab's accounts file holds.
    static readonly HashSet<string> Blocked = new(StringComparer.OrdinalIgnoreCase) { "auditor.one@mail.example", "auditor.two@mail.example" };
    static readonly SemaphoreSlim Gate = new(1, 1);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task<IResult> AccountsAsync(string operation, HttpRequest req)
    {
        if (string.IsNullOrEmpty(req.Query["key"]))
            return Error("The request is missing a valid API key.", 403);
        if (await LabData.ReadJsonAsync(req) is not JsonElement body) return Error("INVALID_JSON_PAYLOAD");
        string email = Str(body, "email").Trim().ToLowerInvariant(), password = Str(body, "password");
        await Gate.WaitAsync();
        try
        {
            var accounts = Load();
            switch (operation)
            {
                case "accounts:signUp":
                {
                    if (email.Length == 0) return Error("MISSING_EMAIL");
                    if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Error("INVALID_EMAIL");
                    if (password.Length == 0) return Error("MISSING_PASSWORD");
                    if (password.Length < 6) return Error("WEAK_PASSWORD");
                    if (Blocked.Contains(email)) return Error("OPERATION_NOT_ALLOWED");
                    if (accounts.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Error("EMAIL_EXISTS");
                    var salt = RandomNumberGenerator.GetBytes(16);
                    var account = new Account
                    {
                        LocalId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(14)), Email = email,
                        DisplayName = Str(body, "displayName").Trim(), Salt = Convert.ToBase64String(salt),
                        PasswordHash = Convert.ToBase64String(HashPassword(password, salt)), CreatedUtc = DateTime.UtcNow
                    };
                    accounts.Add(account);
                    var (idToken, refreshToken) = Issue(account);
                    Save(accounts);
                    return Results.Json(new
                    {
                        kind = "identitytoolkit#SignupNewUserResponse", idToken, email, refreshToken,
                        expiresIn = TokenSeconds.ToString(), localId = account.LocalId
                    });
                }
                case "accounts:signInWithPassword":
                {
                    if (email.Length == 0) return Error("INVALID_EMAIL");
                    if (password.Length == 0) return Error("MISSING_PASSWORD");
                    if (Blocked.Contains(email)) return Error("OPERATION_NOT_ALLOWED");
                    var account = accounts.FirstOrDefault(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                    if (account == null || !CryptographicOperations.FixedTimeEquals(
                            HashPassword(password, Convert.FromBase64String(account.Salt)), Convert.FromBase64String(account.PasswordHash)))
                        return Error("INVALID_LOGIN_CREDENTIALS");
                    if (account.Disabled) return Error("USER_DISABLED");
                    var (idToken, refreshToken) = Issue(account);
                    Save(accounts);
                    return Results.Json(new
                    {
                        kind = "identitytoolkit#VerifyPasswordResponse", localId = account.LocalId, email = account.Email,
                        displayName = account.DisplayName, idToken, registered = true, refreshToken, expiresIn = TokenSeconds.ToString()
                    });
                }
                case "accounts:update":
                {
                    var (account, problem) = ByIdToken(accounts, Str(body, "idToken"));
                    if (account == null) return Error(problem);
                    if (body.TryGetProperty("displayName", out var dn) && dn.ValueKind == JsonValueKind.String)
                        account.DisplayName = dn.GetString()!.Trim();
                    Save(accounts);
                    return Results.Json(new
                    {
                        kind = "identitytoolkit#SetAccountInfoResponse", localId = account.LocalId, email = account.Email,
                        displayName = account.DisplayName, emailVerified = false
                    });
                }
                default:
                    return Results.NotFound();
            }
        }
        finally { Gate.Release(); }
    }

    public static async Task<IResult> RefreshAsync(HttpRequest req)
    {
        if (string.IsNullOrEmpty(req.Query["key"])) return Error("The request is missing a valid API key.", 403);
        var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
        if (form?["grant_type"].ToString() != "refresh_token") return Error("INVALID_GRANT_TYPE");
        var hash = Sha256(form["refresh_token"].ToString());
        await Gate.WaitAsync();
        try
        {
            var accounts = Load();
            var account = accounts.FirstOrDefault(a => a.Tokens.Any(t => t.RefreshTokenSha256 == hash));
            if (account == null) return Error("INVALID_REFRESH_TOKEN");
            if (account.Disabled) return Error("USER_DISABLED");
            var idToken = NewToken();
            var pair = account.Tokens.First(t => t.RefreshTokenSha256 == hash);
            pair.IdTokenSha256 = Sha256(idToken);
            pair.IdTokenExpiresUtc = DateTime.UtcNow.AddSeconds(TokenSeconds);
            Save(accounts);
            return Results.Json(new
            {
                expires_in = TokenSeconds.ToString(), token_type = "Bearer", refresh_token = form["refresh_token"].ToString(),
                id_token = idToken, user_id = account.LocalId
            });
        }
        finally { Gate.Release(); }
    }

    /// <summary>Billing profile for the bearer of an ID token issued here: no paid plan, no trial.</summary>
    public static async Task<IResult> PlanProfileAsync(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return Results.Unauthorized();
        Account? account;
        await Gate.WaitAsync();
        try { account = ByIdToken(Load(), auth[7..].Trim()).Account; }
        finally { Gate.Release(); }
        if (account == null || account.Disabled || Blocked.Contains(account.Email)) return Results.Unauthorized();
        return Results.Json(new
        {
            uid = account.LocalId, email = account.Email, plan = "gratuito",
            isPaidPro = false, trialActive = false, trialDaysRemaining = 0
        });
    }

    static (Account? Account, string Problem) ByIdToken(List<Account> accounts, string idToken)
    {
        var hash = Sha256(idToken);
        foreach (var a in accounts)
            foreach (var t in a.Tokens.Where(t => t.IdTokenSha256 == hash))
                return t.IdTokenExpiresUtc > DateTime.UtcNow ? (a, "") : (null, "TOKEN_EXPIRED");
        return (null, "INVALID_ID_TOKEN");
    }

    static (string IdToken, string RefreshToken) Issue(Account account)
    {
        string idToken = NewToken(), refreshToken = NewToken();
        account.Tokens.Add(new TokenPair
        {
            IdTokenSha256 = Sha256(idToken), IdTokenExpiresUtc = DateTime.UtcNow.AddSeconds(TokenSeconds),
            RefreshTokenSha256 = Sha256(refreshToken)
        });
        if (account.Tokens.Count > 10) account.Tokens.RemoveAt(0);
        return (idToken, refreshToken);
    }

    static List<Account> Load()
    {
        var path = LabData.PathOf("accounts.json");
        var text = File.Exists(path) ? File.ReadAllText(path) : "";
        return string.IsNullOrWhiteSpace(text) ? [] : JsonSerializer.Deserialize<List<Account>>(text, Json) ?? [];
    }

    static void Save(List<Account> accounts)
    {
        var path = LabData.PathOf("accounts.json");
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(accounts, Json));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    static IResult Error(string message, int code = 400) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, domain = "global", reason = "invalid" } } } }, statusCode: code);

    static string Str(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    static byte[] HashPassword(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));

    static string Sha256(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
}
