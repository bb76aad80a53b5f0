// Stand-in for the cloud services CalveNia calls, one process routed by Host header:
//   functions.example, sentinel-cloud.example  /escanerPolicyWebhook  GET policy, POST telemetry -> verdict (Analyst.cs)
//   functions.example  /escanerChatWebhook  chat answer (Analyst.cs); {type:"perfil_plan"}: billing (Identity.cs)
//   identitytoolkit.googleapis.com /v1/accounts:*, securetoken.googleapis.com /v1/token  Firebase sign-in (Identity.cs)
//   updates.example, updates-mirror.example  OTA manifest and packages
//   cloudflare-dns.com /dns-query  DNS-over-HTTPS JSON;  api.pwnedpasswords.com /range/{prefix}  k-anonymity ranges
// Every answer is computed from the request and the lab data folder (CALVENIA_LAB_DATA), read on each request:
//   policy.json           the "politica" object served as is ("actualizado" defaults to the file's time)
//   accounts.json         accounts the sign-in stand-in creates (salted PBKDF2 hashes, hashed tokens)
//   zones.json            {"name.example": {"A": ["192.0.2.7"], "TXT": ["v=spf1 -all"]}, ...}
//   leaked-passwords.txt  one leaked password per line (a repeated line counts again)
//   updates/              files served at the same path under https://updates.example/ (nothing published by default)
// Listens on CALVENIA_CLOUD_URLS (default "https://0.0.0.0:443;http://0.0.0.0:80"); HTTPS uses the PEM pair
// CALVENIA_LAB_CERT / CALVENIA_LAB_KEY. Each request is logged to CALVENIA_LAB_LOG/cloud-requests.log.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using CloudStandIn;

var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
builder.WebHost.ConfigureKestrel(k =>
{
    X509Certificate2? cert = null;
    foreach (var url in (Environment.GetEnvironmentVariable("CALVENIA_CLOUD_URLS") ?? "https://0.0.0.0:443;http://0.0.0.0:80")
                 .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
    {
        var uri = new Uri(url);
        k.Listen(IPAddress.Parse(uri.Host), uri.Port, o =>
        {
            if (uri.Scheme != "https") return;
            cert ??= X509Certificate2.CreateFromPemFile(Env("CALVENIA_LAB_CERT"), Env("CALVENIA_LAB_KEY"));
            o.UseHttps(cert);
        });
    }
});
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    await next();
    var log = Environment.GetEnvironmentVariable("CALVENIA_LAB_LOG");
    if (string.IsNullOrEmpty(log)) return;
    lock (app) File.AppendAllText(Path.Combine(log, "cloud-requests.log"),
        $"{DateTime.UtcNow:O} {ctx.Request.Method} {ctx.Request.Scheme}://{ctx.Request.Host}{ctx.Request.Path} -> {ctx.Response.StatusCode}\n");
});

string[] policyHosts = ["functions.example", "sentinel-cloud.example"];
app.MapGet("/escanerPolicyWebhook", () =>
{
    var path = LabData.PathOf("policy.json");
    if (!File.Exists(path)) return Results.NotFound();
    var politica = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
    if (!politica.Any(p => p.Key.Equals("actualizado", StringComparison.OrdinalIgnoreCase)))
        politica["actualizado"] = File.GetLastWriteTimeUtc(path).ToString("O");
    return Results.Json(new JsonObject { ["politica"] = politica });
}).RequireHost(policyHosts);
app.MapPost("/escanerPolicyWebhook", async (HttpRequest req) =>
    await LabData.ReadJsonAsync(req) is JsonElement payload
        ? Results.Json(new { veredicto = Analyst.Verdict(payload) })
        : Results.BadRequest()).RequireHost(policyHosts);
app.MapPost("/escanerChatWebhook", async (HttpRequest req) =>
{
    if (await LabData.ReadJsonAsync(req) is not JsonElement body) return Results.BadRequest();
    if (body.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "perfil_plan")
        return await Identity.PlanProfileAsync(req);
    return Results.Json(Analyst.Chat(body));
}).RequireHost("functions.example");

app.MapPost("/v1/{operation}", Identity.AccountsAsync).RequireHost("identitytoolkit.googleapis.com");
app.MapPost("/v1/token", Identity.RefreshAsync).RequireHost("securetoken.googleapis.com");

app.MapGet("/{**file}", (string? file) =>
{
    var root = Path.GetFullPath(LabData.PathOf("updates"));
    var path = Path.GetFullPath(Path.Combine(root, file ?? ""));
    if (!path.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(path)) return Results.NotFound();
    return Results.File(path, path.EndsWith(".json") ? "application/json" : "application/octet-stream");
}).RequireHost("updates.example", "updates-mirror.example");

app.MapGet("/dns-query", (HttpRequest req, string? name, string? type, string? ct) =>
{
    // Cloudflare answers JSON only when asked for it; otherwise it expects a wire-format "dns" parameter.
    if (ct != "application/dns-json" && !req.Headers.Accept.ToString().Contains("application/dns-json"))
        return Results.Text("Expected dns parameter or application/dns-json", statusCode: 400);
    int typeCode = (type ?? "A").ToUpperInvariant() switch { "A" or "1" => 1, "TXT" or "16" => 16, _ => 0 };
    if (string.IsNullOrWhiteSpace(name) || typeCode == 0) return Results.Text("Invalid name or type", statusCode: 400);
    var qname = name.Trim().TrimEnd('.').ToLowerInvariant();
    JsonNode? zone = null;
    var zonesPath = LabData.PathOf("zones.json");
    if (File.Exists(zonesPath))
        zone = JsonNode.Parse(File.ReadAllText(zonesPath))!.AsObject()
            .FirstOrDefault(z => z.Key.TrimEnd('.').Equals(qname, StringComparison.OrdinalIgnoreCase)).Value;
    var answers = new JsonArray();
    if (zone is JsonObject records)
        foreach (var r in records.Where(r => r.Key.Equals(typeCode == 1 ? "A" : "TXT", StringComparison.OrdinalIgnoreCase)))
            foreach (var data in r.Value?.AsArray() ?? [])
                answers.Add(new JsonObject
                {
                    ["name"] = qname, ["type"] = typeCode, ["TTL"] = 300,
                    ["data"] = typeCode == 16 ? JsonSerializer.Serialize(data!.GetValue<string>()) : data!.GetValue<string>()
                });
    var result = new JsonObject
    {
        ["Status"] = zone == null ? 3 : 0, ["TC"] = false, ["RD"] = true, ["RA"] = true, ["AD"] = false, ["CD"] = false,
        ["Question"] = new JsonArray(new JsonObject { ["name"] = qname, ["type"] = typeCode })
    };
    if (answers.Count > 0) result["Answer"] = answers;
    return Results.Text(result.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), "application/dns-json");
}).RequireHost("cloudflare-dns.com");

app.MapGet("/range/{prefix}", (string prefix) =>
{
    if (prefix.Length != 5 || !prefix.All(Uri.IsHexDigit))
        return Results.Text("The hash prefix was not in a valid format", statusCode: 400);
    var path = LabData.PathOf("leaked-passwords.txt");
    var lines = (File.Exists(path) ? File.ReadAllLines(path) : [])
        .Where(l => l.Length > 0)
        .Select(l => Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(l))))
        .Where(h => h.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        .GroupBy(h => h[5..])
        .Select(g => $"{g.Key}:{g.Count()}");
    return Results.Text(string.Join("\r\n", lines), "text/plain");
}).RequireHost("api.pwnedpasswords.com");

app.Run();

static string Env(string name) =>
    Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set");

namespace CloudStandIn
{
    static class LabData
    {
        public static string PathOf(string name) =>
            Path.Combine(Environment.GetEnvironmentVariable("CALVENIA_LAB_DATA") ?? ".", name);

        public static async Task<JsonElement?> ReadJsonAsync(HttpRequest req)
        {
            try { return (await JsonDocument.ParseAsync(req.Body)).RootElement; }
            catch (JsonException) { return null; }
        }
    }
}
