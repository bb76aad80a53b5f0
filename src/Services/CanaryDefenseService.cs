using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace CalveNia.Services;

public sealed class CanaryAlert
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string CanaryPath { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>Anti-ransomware: archivos señuelo en las carpetas del usuario.</summary>
public sealed class CanaryDefenseService : IDisposable
{
    // "!0000_" sorts before digits and letters, so ransomware walking a folder in name order
    // reaches the decoy before the user's own files.
    private static readonly (Environment.SpecialFolder Folder, string Name)[] Decoys =
    {
        (Environment.SpecialFolder.MyDocuments, "!0000_Respaldo_Contabilidad.docx"),
        (Environment.SpecialFolder.DesktopDirectory, "!0000_Claves_Banca.xlsx"),
        (Environment.SpecialFolder.MyPictures, "!0000_Escaneo_INE.jpg")
    };

    // One burst of writes/renames on a decoy gives one alert.
    private static readonly TimeSpan AlertCooldown = TimeSpan.FromSeconds(5);

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastAlert = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public event Action<CanaryAlert>? OnCanaryTriggered;

    /// <summary>Señuelos en disco. Se quedan al detener el escudo (solo se deja de vigilarlos) y se reescriben al iniciarlo.</summary>
    public List<string> DeployedCanaries { get; } = new();

    public void Start()
    {
        lock (_sync)
        {
            if (_watchers.Count > 0) return;
            DeployedCanaries.Clear();
            foreach (var (folder, name) in Decoys)
            {
                var dir = Environment.GetFolderPath(folder);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                var path = Path.Combine(dir, name);
                try
                {
                    if (File.Exists(path)) File.SetAttributes(path, FileAttributes.Normal);
                    File.WriteAllBytes(path, DecoyContent());
                    File.SetAttributes(path, FileAttributes.Hidden);

                    var w = new FileSystemWatcher(dir, name)
                    {
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size,
                        IncludeSubdirectories = false
                    };
                    w.Changed += (_, e) => Trigger(e.FullPath, "fue modificado");
                    w.Deleted += (_, e) => Trigger(e.FullPath, "fue eliminado");
                    w.Renamed += (_, e) => Trigger(e.OldFullPath, $"fue renombrado a «{e.Name}»");
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                    DeployedCanaries.Add(path);
                }
                catch { /* carpeta sin permiso de escritura: se omite */ }
            }
        }
    }

    public void Stop()
    {
        lock (_sync)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
        }
    }

    public void Dispose() => Stop();

    private void Trigger(string path, string what)
    {
        var now = DateTime.Now;
        if (_lastAlert.TryGetValue(path, out var last) && now - last < AlertCooldown) return;
        _lastAlert[path] = now;
        OnCanaryTriggered?.Invoke(new CanaryAlert
        {
            Timestamp = now,
            CanaryPath = path,
            Message = $"¡Posible ransomware! El archivo señuelo «{Path.GetFileName(path)}» {what}. " +
                      "Ningún programa legítimo lo toca: revisa y suspende los procesos que estén cifrando archivos."
        });
    }

    private static byte[] DecoyContent()
    {
        var note = Encoding.UTF8.GetBytes("Archivo señuelo de CalveNia (protección anti-ransomware). No lo modifiques, renombres ni borres.\r\n");
        var filler = new byte[16 * 1024];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(filler);
        return note.Concat(filler).ToArray();
    }

    // --- Suspensión de procesos (API nativa de Windows) ---

    private const uint ProcessSuspendResume = 0x0800;

    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory, ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor, SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ClientId
    {
        public IntPtr UniqueProcess, UniqueThread;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtOpenProcess(out IntPtr processHandle, uint desiredAccess, ref ObjectAttributes objectAttributes, ref ClientId clientId);

    [DllImport("ntdll.dll")]
    private static extern int NtSuspendProcess(IntPtr processHandle);

    [DllImport("ntdll.dll")]
    private static extern int NtClose(IntPtr handle);

    /// <summary>
    /// Congela todos los hilos del proceso (NtSuspendProcess) con un handle de acceso mínimo
    /// (PROCESS_SUSPEND_RESUME). Nunca suspende este mismo proceso.
    /// </summary>
    public static bool TrySuspendProcess(int pid)
    {
        if (pid <= 0 || pid == Process.GetCurrentProcess().Id) return false;
        try
        {
            var attrs = new ObjectAttributes { Length = Marshal.SizeOf(typeof(ObjectAttributes)) };
            var client = new ClientId { UniqueProcess = new IntPtr(pid) };
            if (NtOpenProcess(out var handle, ProcessSuspendResume, ref attrs, ref client) != 0) return false;
            try { return NtSuspendProcess(handle) == 0; }
            finally { NtClose(handle); }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}
