/*
 * Gathers a security snapshot of the local Windows host and keeps an encrypted per-user quarantine
 * of files. AuditHostSocketsAndPosture reads UAC and SMBv1 registry values and checks for an
 * MsMpEng process. It also lists IPv4 TCP rows read straight from GetExtendedTcpTable, each tied
 * to its owning process and flagged by simple heuristics. ListeningTcpEndpoints walks the same
 * native table for LISTEN rows only. QuarantineService encrypts a file into a vault under
 * LocalApplicationData and records it in a JSON manifest, and RestoreFile reverses both steps by
 * finding vault files through that manifest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace CalveNia.Services;

/// <summary>
/// One socket row after filtering, with its owning process resolved; listeners have RemoteEndpoint
/// "-" and RemotePort 0.
/// </summary>
public sealed class ProcessSocketBinding
{
    public int Pid { get; set; }
    public string ProcessName { get; set; } = "";
    public string ExecutablePath { get; set; } = "";
    /// <summary>
    /// Also true when no signature check ran, because ResolveProcessQuick assumes signed for
    /// processes with no readable path.
    /// </summary>
    public bool IsSigned { get; set; }
    public string LocalEndpoint { get; set; } = "";
    public int LocalPort { get; set; }
    public string RemoteEndpoint { get; set; } = "";
    public int RemotePort { get; set; }
    public string State { get; set; } = "";
    public bool Suspicious { get; set; }
    public string Reason { get; set; } = "";
}

/// <summary>
/// The defaults are the favorable values, so a check that fails or finds no registry value reports
/// the host as fine on that point.
/// </summary>
public sealed class HostPostureSummary
{
    public bool UacEnabled { get; set; } = true;
    public bool DefenderRunning { get; set; } = true;
    public bool SmbV1Disabled { get; set; } = true;
    /// <summary>
    /// Holds the first 80 rows of the sorted list, while SuspiciousSockets holds every flagged row.
    /// </summary>
    public List<ProcessSocketBinding> ActiveSockets { get; set; } = new();
    public List<ProcessSocketBinding> SuspiciousSockets { get; set; } = new();
}

public static class ProcessSocketMapper
{
    /// <summary>
    /// IPv4 address family value passed to GetExtendedTcpTable.
    /// </summary>
    private const int AF_INET = 2;
    /// <summary>
    /// Table class that returns rows in every state together with the owning PID, which is the
    /// layout of MIB_TCPROW_OWNER_PID.
    /// </summary>
    private const int TCP_TABLE_OWNER_PID_ALL = 5;

    /// <summary>
    /// Mirrors the native row field by field, and its size is the stride used to walk the table.
    /// Each port takes four bytes, with the value in network order in the first two; addresses are
    /// IPv4 in network byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MIB_TCPROW_OWNER_PID
    {
        public uint state;
        public uint localAddr;
        public byte localPort1;
        public byte localPort2;
        public byte localPort3;
        public byte localPort4;
        public uint remoteAddr;
        public byte remotePort1;
        public byte remotePort2;
        public byte remotePort3;
        public byte remotePort4;
        public int owningPid;
    }

    /// <summary>
    /// Called twice: first with a null buffer to learn the needed size, then with a buffer of that
    /// size. A nonzero return on the second call means failure, for example when the table grew in
    /// between.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "GetExtendedTcpTable", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int dwOutBufLen, bool sort, int ipVersion, int tblClass, uint reserved = 0);

    public static HostPostureSummary AuditHostSocketsAndPosture()
    {
        var summary = new HostPostureSummary();

        // 1. UAC Integrity
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            var val = key?.GetValue("EnableLUA");
            // Only a DWORD value changes the default; EnableLUA 1 means enabled and any other
            // number means disabled, while a missing key or value leaves true.
            if (val is int l)
                summary.UacEnabled = (l == 1);
        }
        catch {}

        // 2. Defender Status
        try
        {
            // Counts as running when at least one process named MsMpEng is visible.
            var procs = Process.GetProcessesByName("MsMpEng");
            summary.DefenderRunning = procs.Length > 0;
        }
        catch {}

        // 3. SMB Posture
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\LanmanServer\Parameters");
            var val = key?.GetValue("SMB1");
            // An SMB1 value of 0 counts as disabled; a missing value keeps the default of true.
            if (val is int smb)
                summary.SmbV1Disabled = (smb == 0);
        }
        catch {}

        // 4. Active Sockets via Native iphlpapi
        var sockets = ReadTcpv4WithPid();
        // The list is already sorted with suspicious rows first, so the cap keeps flagged rows
        // ahead of the rest.
        summary.ActiveSockets = sockets.Take(80).ToList();
        summary.SuspiciousSockets = sockets.Where(b => b.Suspicious).ToList();

        return summary;
    }

    /// <summary>
    /// Local endpoints of the IPv4 TCP rows in LISTEN state, loopback included, distinct and sorted
    /// by port. (Mono's IPGlobalProperties.GetActiveTcpListeners returns every row, TIME_WAIT too.)
    /// </summary>
    public static List<IPEndPoint> ListeningTcpEndpoints()
    {
        var endpoints = new List<IPEndPoint>();
        int bufferSize = 0;
        // The probe with a null buffer only fills bufferSize; zero means there is nothing to read.
        GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL);
        if (bufferSize <= 0) return endpoints;
        IntPtr tablePtr = Marshal.AllocHGlobal(bufferSize);
        try
        {
            // Any error on the real call returns the empty list.
            if (GetExtendedTcpTable(tablePtr, ref bufferSize, false, AF_INET, TCP_TABLE_OWNER_PID_ALL) != 0) return endpoints;
            // The table starts with a 4-byte row count, and rows follow from offset 4 at a stride
            // of the struct size.
            int rowCount = Marshal.ReadInt32(tablePtr);
            int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();
            for (int i = 0; i < rowCount; i++)
            {
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(IntPtr.Add(tablePtr, 4 + i * rowSize));
                // Port bytes combine big-endian: 0x1F and 0x90 give (0x1F << 8) + 0x90 = 8080.
                if (MapTcpState(row.state) == "LISTEN") endpoints.Add(new IPEndPoint(new IPAddress(row.localAddr), (row.localPort1 << 8) + row.localPort2));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(tablePtr);
        }
        // Distinct uses IPEndPoint equality by address and port, so an endpoint held by several
        // rows appears once.
        return endpoints.Distinct().OrderBy(e => e.Port).ToList();
    }

    /// <summary>
    /// Builds the sorted list used by the audit; an exception while walking rows is swallowed, and
    /// the rows gathered so far are still sorted and returned.
    /// </summary>
    private static List<ProcessSocketBinding> ReadTcpv4WithPid()
    {
        var result = new List<ProcessSocketBinding>();
        // Caches name, path and signature per PID, so a process with many sockets is resolved and
        // signature-checked only once per call.
        var procCache = new Dictionary<int, (string Name, string Path, bool Signed)>();

        int bufferSize = 0;
        // Passing true requests a sorted native table; the LINQ sort at the end reorders the rows
        // and keeps native order only among ties.
        GetExtendedTcpTable(IntPtr.Zero, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL);
        if (bufferSize <= 0) return result;

        IntPtr tablePtr = Marshal.AllocHGlobal(bufferSize);
        try
        {
            uint ret = GetExtendedTcpTable(tablePtr, ref bufferSize, true, AF_INET, TCP_TABLE_OWNER_PID_ALL);
            if (ret != 0) return result;

            int rowCount = Marshal.ReadInt32(tablePtr);
            IntPtr rowPtr = IntPtr.Add(tablePtr, 4);
            int rowSize = Marshal.SizeOf<MIB_TCPROW_OWNER_PID>();

            for (int i = 0; i < rowCount; i++)
            {
                var row = Marshal.PtrToStructure<MIB_TCPROW_OWNER_PID>(rowPtr);
                // Advances by the struct size before any continue, so skipped rows cannot throw
                // the walk out of step.
                rowPtr = IntPtr.Add(rowPtr, rowSize);

                string state = MapTcpState(row.state);
                // Keeps only listeners and live or opening connections; TIME_WAIT, CLOSE_WAIT and
                // the rest map to OTHER and are dropped.
                if (state != "LISTEN" && state != "ESTABLISHED" && state != "SYN_SENT") continue;

                string localIp = new IPAddress(row.localAddr).ToString();
                int localPort = (row.localPort1 << 8) + row.localPort2;
                string remoteIp = new IPAddress(row.remoteAddr).ToString();
                int remotePort = state == "LISTEN" ? 0 : (row.remotePort1 << 8) + row.remotePort2;

                // Ignore local loopback traffic
                if (localIp == "127.0.0.1" && (remoteIp == "127.0.0.1" || remoteIp == "0.0.0.0")) continue;

                if (!procCache.TryGetValue(row.owningPid, out var meta))
                {
                    meta = ResolveProcessQuick(row.owningPid);
                    procCache[row.owningPid] = meta;
                }

                // Substring match that ignores case, so C:\Users\x\AppData\Local\Temp\a.exe
                // matches \Temp\.
                bool tempPath = meta.Path.Contains(@"\Temp\", StringComparison.OrdinalIgnoreCase) 
                                || meta.Path.Contains(@"\Users\Public\", StringComparison.OrdinalIgnoreCase);
                // Process names come without an extension, so they are compared as bare names such
                // as "powershell".
                bool suspInterpreter = meta.Name.Equals("powershell", StringComparison.OrdinalIgnoreCase)
                                       || meta.Name.Equals("pwsh", StringComparison.OrdinalIgnoreCase)
                                       || meta.Name.Equals("cmd", StringComparison.OrdinalIgnoreCase)
                                       || meta.Name.Equals("mshta", StringComparison.OrdinalIgnoreCase)
                                       || meta.Name.Equals("wscript", StringComparison.OrdinalIgnoreCase)
                                       || meta.Name.Equals("cscript", StringComparison.OrdinalIgnoreCase);

                bool suspicious = false;
                string reason = "";

                // The interpreter rule takes precedence: an interpreter with an established
                // connection gets this reason even if it is also unsigned in Temp. Interpreters
                // that are listening or in SYN_SENT are not flagged by this branch.
                if (suspInterpreter && state == "ESTABLISHED")
                {
                    suspicious = true;
                    reason = $"Intérprete de comandos ({meta.Name}) con conexión remota activa hacia {remoteIp}:{remotePort}";
                }
                else if (tempPath && !meta.Signed)
                {
                    suspicious = true;
                    reason = $"Binario sin firma en ruta temporal con socket {state} ({localPort})";
                }

                result.Add(new ProcessSocketBinding
                {
                    Pid = row.owningPid,
                    ProcessName = meta.Name,
                    ExecutablePath = meta.Path,
                    IsSigned = meta.Signed,
                    LocalEndpoint = $"{localIp}:{localPort}",
                    LocalPort = localPort,
                    RemoteEndpoint = state == "LISTEN" ? "-" : $"{remoteIp}:{remotePort}",
                    RemotePort = remotePort,
                    State = state,
                    Suspicious = suspicious,
                    Reason = reason
                });
            }
        }
        catch {}
        finally
        {
            Marshal.FreeHGlobal(tablePtr);
        }

        // Order: suspicious rows first, then ESTABLISHED ahead of LISTEN and SYN_SENT, then by
        // ascending local port.
        return result.OrderByDescending(x => x.Suspicious).ThenBy(x => x.State == "ESTABLISHED" ? 0 : 1).ThenBy(x => x.LocalPort).ToList();
    }

    private static (string Name, string Path, bool Signed) ResolveProcessQuick(int pid)
    {
        // On Windows, PIDs 0 and 4 are the idle and System processes; any PID up to 4 is reported
        // as System and treated as signed without a lookup.
        if (pid <= 4) return ("System", "Kernel NT", true);
        try
        {
            using var p = Process.GetProcessById(pid);
            string name = p.ProcessName;
            string path = "";
            // MainModule can throw for protected processes or processes of another bitness; the
            // path then stays empty, the signature check is skipped and signed stays true.
            try { path = p.MainModule?.FileName ?? ""; } catch { }

            bool signed = true;
            if (!string.IsNullOrEmpty(path))
            {
                // Only the Valid flag of RemediationService.VerifyDigitalSignature is used.
                signed = RemediationService.VerifyDigitalSignature(path).Valid;
            }
            return (name, path, signed);
        }
        catch
        {
            // A process that has exited or cannot be opened gets a placeholder such as "PID-1234",
            // no path and signed true, so it cannot trigger the temp-path rule.
            return ($"PID-{pid}", "", true);
        }
    }

    /// <summary>
    /// Values follow the Windows MIB_TCP_STATE enumeration, where 2 is LISTEN, 3 SYN_SENT and 5
    /// ESTABLISHED; every other value collapses to OTHER.
    /// </summary>
    private static string MapTcpState(uint state) => state switch
    {
        2 => "LISTEN",
        3 => "SYN_SENT",
        5 => "ESTABLISHED",
        _ => "OTHER"
    };
}

/// <summary>
/// Manifest record for one quarantined file, serialized into manifest.json by property name.
/// </summary>
public sealed class QuarantineEntry
{
    public string Id { get; set; } = "";
    public string NombreOriginal { get; set; } = "";
    public string RutaOriginal { get; set; } = "";
    public string RutaBoveda { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Motivo { get; set; } = "";
    public string FechaIso { get; set; } = "";
    /// <summary>
    /// QuarantineFile always writes true, but RestoreFile ignores this flag and decides from the
    /// vault file's header.
    /// </summary>
    public bool CifradoAes256 { get; set; } = true;
}

public static class QuarantineService
{
    /// <summary>
    /// The key is the SHA-256 of a string built from the machine name, user name and processor
    /// count, which yields the 32 bytes AES-256 needs. A vault file decrypts only where all three
    /// values match.
    /// </summary>
    private static byte[] DeriveMachineKey()
    {
        string entropy = $"CALVENIA_VAULT_V7|{Environment.MachineName}|{Environment.UserName}|{Environment.ProcessorCount}";
        return System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(entropy));
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Written at the start of every vault file; RestoreFile checks for it to tell encrypted files
    /// from plain ones.
    /// </summary>
    private static readonly byte[] MagicHeader = System.Text.Encoding.ASCII.GetBytes("GEPIQ1");

    /// <summary>
    /// Per-user folder, recomputed on every access.
    /// </summary>
    private static string VaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CalveNia", "Quarantine");

    private static string ManifestPath => Path.Combine(VaultDir, "manifest.json");

    /// <summary>
    /// A missing or unreadable manifest yields an empty list instead of an exception.
    /// </summary>
    public static List<QuarantineEntry> ListEntries()
    {
        if (!File.Exists(ManifestPath)) return new();
        try
        {
            var json = File.ReadAllText(ManifestPath);
            return System.Text.Json.JsonSerializer.Deserialize<List<QuarantineEntry>>(json, JsonOpts) ?? new();
        }
        catch { return new(); }
    }

    /// <summary>
    /// Creates the folder if needed and replaces the whole manifest with the given list.
    /// </summary>
    private static void SaveEntries(List<QuarantineEntry> list)
    {
        Directory.CreateDirectory(VaultDir);
        var json = System.Text.Json.JsonSerializer.Serialize(list, JsonOpts);
        File.WriteAllText(ManifestPath, json);
    }

    public static QuarantineEntry QuarantineFile(string sourcePath, string motivo)
    {
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("El archivo seleccionado no existe.", sourcePath);

        // Creates the vault folder before anything is read from or written to it.
        Directory.CreateDirectory(VaultDir);
        // Read before anything is moved: an unreadable manifest throws here, with the source in
        // place, instead of being rewritten with this entry alone.
        var list = File.Exists(ManifestPath)
            ? System.Text.Json.JsonSerializer.Deserialize<List<QuarantineEntry>>(File.ReadAllText(ManifestPath), JsonOpts) ?? new()
            : new List<QuarantineEntry>();

        // The id joins the UTC time to the second as 14 digits with six uppercase hex characters
        // from a new GUID, for example Q-<14 digits>-3FA9C1.
        string id = $"Q-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6].ToUpperInvariant()}";
        string vaultFile = Path.Combine(VaultDir, id + ".gquar");

        string hash;
        // The hash is taken from the plaintext before encryption, so it identifies the original
        // file.
        using (var h = File.OpenRead(sourcePath))
        {
            hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(h)).ToLowerInvariant();
        }

        using (var aes = System.Security.Cryptography.Aes.Create())
        {
            aes.KeySize = 256;
            aes.Key = DeriveMachineKey();
            // A fresh random 16-byte IV for each file, stored in clear after the header because
            // decryption needs it.
            aes.GenerateIV();

            using var outFs = File.Create(vaultFile);
            // Vault file layout: the header, then the IV, then the ciphertext in the Aes defaults
            // of CBC with PKCS7 padding.
            outFs.Write(MagicHeader, 0, MagicHeader.Length);
            outFs.Write(aes.IV, 0, aes.IV.Length);

            using var cs = new System.Security.Cryptography.CryptoStream(outFs, aes.CreateEncryptor(),
                System.Security.Cryptography.CryptoStreamMode.Write);
            using var inFs = File.OpenRead(sourcePath);
            // Disposing the CryptoStream when the block ends writes the final padded block and
            // closes the output file.
            inFs.CopyTo(cs);
        }

        // The source is deleted only after the vault file is fully written; if encryption throws,
        // the original stays where it was.
        File.Delete(sourcePath);

        var entry = new QuarantineEntry
        {
            Id = id,
            NombreOriginal = Path.GetFileName(sourcePath),
            RutaOriginal = Path.GetFullPath(sourcePath),
            RutaBoveda = vaultFile,
            Sha256 = hash,
            Motivo = motivo,
            FechaIso = DateTime.UtcNow.ToString("O"),
            CifradoAes256 = true
        };

        // Newest entries go first in the manifest.
        list.Insert(0, entry);
        SaveEntries(list);
        return entry;
    }

    /// <summary>
    /// Finds the entry by id, ignoring case, and writes the original content back to its recorded
    /// path before dropping the entry. Throws when the id or the vault file is missing.
    /// </summary>
    public static string RestoreFile(string quarantineId)
    {
        var list = ListEntries();
        var entry = list.FirstOrDefault(e => e.Id.Equals(quarantineId, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("Registro de cuarentena no encontrado.");

        if (!File.Exists(entry.RutaBoveda))
            throw new FileNotFoundException("El archivo aislado ya no está en la bóveda.", entry.RutaBoveda);

        var dir = Path.GetDirectoryName(entry.RutaOriginal);
        // Recreates the original folder in case it was deleted after quarantine.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        byte[] header = new byte[MagicHeader.Length];
        bool isEncrypted = false;

        using (var fs = File.OpenRead(entry.RutaBoveda))
        {
            int read = fs.Read(header, 0, header.Length);
            // A file shorter than the header or with different leading bytes is treated as
            // unencrypted and is moved back unchanged.
            if (read == MagicHeader.Length && header.SequenceEqual(MagicHeader))
                isEncrypted = true;
        }

        if (isEncrypted)
        {
            using (var inFs = File.OpenRead(entry.RutaBoveda))
            {
                inFs.Seek(MagicHeader.Length, SeekOrigin.Begin);

                // The 16-byte length matches the AES block size of the IV written at quarantine
                // time.
                byte[] iv = new byte[16];
                inFs.Read(iv, 0, iv.Length);

                using var aes = System.Security.Cryptography.Aes.Create();
                aes.KeySize = 256;
                aes.Key = DeriveMachineKey();
                // Uses the same derived key as QuarantineFile; under a different machine name,
                // user or processor count, decryption fails with a padding error that propagates
                // before the vault file or manifest change.
                aes.IV = iv;

                using var cs = new System.Security.Cryptography.CryptoStream(inFs, aes.CreateDecryptor(),
                    System.Security.Cryptography.CryptoStreamMode.Read);
                // Overwrites any file now at the original path.
                using var outFs = File.Create(entry.RutaOriginal);
                cs.CopyTo(outFs);
            }

            // The vault file is deleted only after decryption has finished.
            File.Delete(entry.RutaBoveda);
        }
        else
        {
            // A vault file without the header is moved back directly and replaces anything at the
            // original path.
            File.Move(entry.RutaBoveda, entry.RutaOriginal, overwrite: true);
        }

        // Removes by reference the same instance found above, then saves the shortened list.
        list.Remove(entry);
        SaveEntries(list);
        return entry.RutaOriginal;
    }
}

/// <summary>
/// Timestamped record with a file name, path, level and detail; Timestamp defaults to the local
/// time at construction and Nivel defaults to "OK".
/// </summary>
public sealed class RealTimeEvent
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Archivo { get; set; } = "";
    public string Ruta { get; set; } = "";
    public string Nivel { get; set; } = "OK";
    public string Detalle { get; set; } = "";
}
