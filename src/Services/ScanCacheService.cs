using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace CalveNia.Services;

public sealed class ScanCacheEntry
{
    public string Sha256 { get; set; } = "";
    public long LastWriteUtcTicks { get; set; }
    public long FileSize { get; set; }
    public bool IsClean { get; set; }
    public string? Publisher { get; set; }
}

public static class ScanCacheService
{
    private static readonly ConcurrentDictionary<string, ScanCacheEntry> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static bool _loaded;
    private static readonly object LoadLock = new();

    private static readonly string[] TrustedPublishers =
    [
        "Microsoft Corporation",
        "Microsoft Windows",
        "Google LLC",
        "Apple Inc.",
        "MenuRenleno / Renleno Global"
    ];

    private static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalveNia", "scan-cache.json");

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        lock (LoadLock)
        {
            if (_loaded) return;
            try
            {
                if (File.Exists(CachePath))
                {
                    var json = File.ReadAllText(CachePath);
                    var entries = JsonSerializer.Deserialize<Dictionary<string, ScanCacheEntry>>(json);
                    if (entries is not null)
                        foreach (var kv in entries)
                            Cache[kv.Key] = kv.Value;
                }
            }
            catch { }
            _loaded = true;
        }
    }

    public static bool TryGetCleanHit(string filePath, FileInfo fi, out ScanCacheEntry? entry)
    {
        EnsureLoaded();
        if (Cache.TryGetValue(filePath, out entry) && entry.IsClean)
        {
            if (entry.LastWriteUtcTicks == fi.LastWriteTimeUtc.Ticks && entry.FileSize == fi.Length)
                return true;
        }
        entry = null;
        return false;
    }

    public static void Record(string filePath, FileInfo fi, string? sha256, bool isClean, string? publisher = null)
    {
        EnsureLoaded();
        Cache[filePath] = new ScanCacheEntry
        {
            LastWriteUtcTicks = fi.LastWriteTimeUtc.Ticks,
            FileSize = fi.Length,
            Sha256 = sha256!,
            IsClean = isClean,
            Publisher = publisher
        };
    }

    public static void Flush()
    {
        try
        {
            var dir = Path.GetDirectoryName(CachePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Limite tamaño
            var toSave = Cache.Count > 20_000 ? Cache.Take(20_000).ToDictionary(k => k.Key, v => v.Value) : new Dictionary<string, ScanCacheEntry>(Cache);
            File.WriteAllText(CachePath, JsonSerializer.Serialize(toSave));
        }
        catch { }
    }

    public static (bool IsValid, string? Subject) CheckDigitalSignature(string filePath)
    {
        try
        {
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var subject = cert.Subject ?? "";

            if (!HasValidCodeSigningChain(cert))
                return (false, subject);

            var isTrusted = TrustedPublishers.Any(tp => subject.Contains(tp, StringComparison.OrdinalIgnoreCase));
            if (isTrusted && DateTime.UtcNow <= cert.NotAfter.ToUniversalTime())
            {
                return (true, subject);
            }
            return (false, subject);
        }
        catch
        {
            return (false, null);
        }
    }

    private static bool HasValidCodeSigningChain(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
            | X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown
            | X509VerificationFlags.IgnoreEndRevocationUnknown;
        chain.ChainPolicy.ApplicationPolicy.Add(new Oid("1.3.6.1.5.5.7.3.3"));
        return chain.Build(cert);
    }
}
