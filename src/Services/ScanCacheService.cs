using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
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

            if (!HasValidCodeSigningChain(cert) || !VerifyFileSignature(filePath))
                return (false, subject);

            // The signer's name (CN) must be a trusted publisher, not merely contain one.
            var signerName = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
            var isTrusted = TrustedPublishers.Any(tp => signerName.Equals(tp, StringComparison.OrdinalIgnoreCase));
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

    /// <summary>
    /// WinVerifyTrust checks the file's Authenticode signature against the file's content: the
    /// certificate that CreateFromSignedFile extracts is still there when the file was changed after signing.
    /// </summary>
    internal static bool VerifyFileSignature(string filePath)
    {
        var file = new WINTRUST_FILE_INFO { cbStruct = Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = filePath };
        var filePtr = Marshal.AllocHGlobal(file.cbStruct);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WINTRUST_DATA { cbStruct = Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = WTD_UI_NONE, dwUnionChoice = WTD_CHOICE_FILE, pFile = filePtr };
            return WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) == 0;
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int WTD_UI_NONE = 2;
    private const int WTD_CHOICE_FILE = 1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public int cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public int cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public int dwUIChoice;
        public int fdwRevocationChecks;
        public int dwUnionChoice;
        public IntPtr pFile;
        public int dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public int dwProvFlags;
        public int dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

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
