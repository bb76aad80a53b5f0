/*
 * Watches for removable drives and inspects each one's root for auto-run files, script or shortcut
 * lures and hidden folders. After Start, a timer polls the drive list every 3.5 seconds. It
 * compares the list with the set captured at construction or on the previous tick, passes each
 * newly seen drive through InspectSingleRemovableDrive and raises OnUsbDriveScanned with the
 * result. The static audit inspects every ready removable drive at once and counts keyboards
 * reported by WMI. The static disinfect re-inspects one drive, quarantines the files that
 * inspection lists and clears hidden flags on root folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace CalveNia.Services
{
    /// <summary>
    /// Result of inspecting one drive; Status stays "LIMPIA" unless the inspection sets "INFECTADA"
    /// or "SOSPECHOSA".
    /// </summary>
    public sealed class UsbDriveAuditItem
    {
        public string DriveLetter { get; set; } = "";
        public string VolumeLabel { get; set; } = "";
        public string FileSystem { get; set; } = "";
        public double TotalSizeGb { get; set; }
        public int HiddenFoldersCount { get; set; }
        public List<string> ThreatsFound { get; set; } = new();
        /// <summary>
        /// Full paths of flagged files; DisinfectUsbDriveAsync quarantines the entries from its own
        /// fresh inspection.
        /// </summary>
        public List<string> MaliciousFilePaths { get; set; } = new();
        public string Status { get; set; } = "LIMPIA";
    }

    /// <summary>
    /// Aggregated result of AuditUsbAndPeripheralsAsync; the two counts are set to the sizes of
    /// Drives and HidKeyboards.
    /// </summary>
    public sealed class UsbSecurityReport
    {
        public int ConnectedUsbStorageCount { get; set; }
        public int UsbKeyboardsCount { get; set; }
        public bool BadUsbSuspected { get; set; }
        public string Summary { get; set; } = "";
        public List<UsbDriveAuditItem> Drives { get; set; } = new();
        public List<string> HidKeyboards { get; set; } = new();
    }

    public sealed class UsbShieldService : IDisposable
    {
        private readonly Timer _driveWatchTimer;
        public event Action<UsbDriveAuditItem>? OnUsbDriveScanned;

        /// <summary>
        /// Eleven script and executable extensions that are flagged when found directly in a drive
        /// root; matching ignores case, so ".VBS" counts too.
        /// </summary>
        private static readonly HashSet<string> DangerousRootExts = new(StringComparer.OrdinalIgnoreCase)
        {
            ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".scr", ".pif", ".bat", ".cmd"
        };

        /// <summary>
        /// Names of the ready removable drives seen on the last poll, for example "E:\", compared
        /// without case; each tick replaces the whole set rather than editing it.
        /// </summary>
        private HashSet<string> _knownRemovableDrives = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds 1 while a tick is checking drives and 0 otherwise, serving as the guard in the
        /// Elapsed handler.
        /// </summary>
        private int _checking;

        public UsbShieldService()
        {
            // Taking the snapshot first means drives already plugged in when the service is
            // created are not reported by the watcher; only drives that appear later are reported.
            SnapshotCurrentDrives();
            // The timer is created stopped, so nothing is polled until Start is called; with
            // AutoReset it then fires every 3500 ms on a thread pool thread.
            _driveWatchTimer = new Timer(3500) { AutoReset = true };
            _driveWatchTimer.Elapsed += (_, _) =>
            {
                // A tick that comes while the previous inspection still runs is skipped, so a drive is inspected once.
                if (Interlocked.Exchange(ref _checking, 1) == 1) return;
                // Resetting the flag in finally keeps later ticks running even when the check
                // throws.
                try { CheckForNewRemovableDrives(); } finally { _checking = 0; }
            };
        }

        public void Start() => _driveWatchTimer.Start();
        public void Stop() => _driveWatchTimer.Stop();

        private void SnapshotCurrentDrives()
        {
            try
            {
                // If this fails, the field keeps its initial empty set, so every drive found on
                // the first tick is treated as new.
                _knownRemovableDrives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .Select(d => d.Name)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch { }
        }

        /// <summary>
        /// Reports each drive that is ready and removable now but was absent from the previous
        /// poll, then remembers the current list. Because the set is replaced, a drive that
        /// disappears for at least one tick and comes back is inspected again.
        /// </summary>
        private void CheckForNewRemovableDrives()
        {
            try
            {
                var currentDrives = DriveInfo.GetDrives()
                    .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                    .ToList();

                var currentNames = currentDrives.Select(d => d.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
                
                foreach (var drv in currentDrives)
                {
                    if (!_knownRemovableDrives.Contains(drv.Name))
                    {
                        var auditItem = InspectSingleRemovableDrive(drv);
                        // Handlers run synchronously on the timer thread, so a slow handler delays
                        // the rest of this loop and the update of the known set.
                        OnUsbDriveScanned?.Invoke(auditItem);
                    }
                }

                // Reached only if nothing above threw; after an exception the old set stays, and
                // the next tick compares against it again.
                _knownRemovableDrives = currentNames;
            }
            catch { }
        }

        /// <summary>
        /// Runs on a thread pool task and inspects every ready removable drive present now,
        /// regardless of the watcher's set. Drive and keyboard checks have separate catches, so a
        /// failure in one leaves the other's data in the report.
        /// </summary>
        public static Task<UsbSecurityReport> AuditUsbAndPeripheralsAsync()
        {
            return Task.Run(() =>
            {
                var report = new UsbSecurityReport();

                // 1. Audit Mass Storage Removable Drives
                try
                {
                    var drives = DriveInfo.GetDrives()
                        .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                        .ToList();

                    foreach (var drv in drives)
                    {
                        var driveItem = InspectSingleRemovableDrive(drv);
                        report.Drives.Add(driveItem);
                    }
                }
                catch { }

                report.ConnectedUsbStorageCount = report.Drives.Count;

                // 2. Audit Keyboards (HID)
                try
                {
                    using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_Keyboard");
                    foreach (ManagementObject keyboard in searcher.Get())
                    {
                        var name = keyboard["Name"]?.ToString() ?? "Teclado";
                        var pnp = keyboard["PNPDeviceID"]?.ToString() ?? "";

                        // Only keyboards whose PNP device ID begins with HID\ or USB\ are listed;
                        // those with any other prefix are ignored.
                        if (pnp.StartsWith("HID\\", StringComparison.OrdinalIgnoreCase) ||
                            pnp.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase))
                        {
                            report.HidKeyboards.Add($"{name} ({pnp})");
                        }
                    }
                }
                catch { }

                report.UsbKeyboardsCount = report.HidKeyboards.Count;
                // Example: three listed keyboards and one USB drive give true; three keyboards
                // with no drive, or two keyboards with a drive, give false.
                report.BadUsbSuspected = report.UsbKeyboardsCount >= 3 && report.ConnectedUsbStorageCount > 0;

                // Any status other than "LIMPIA" counts, so a "SOSPECHOSA" drive also produces the
                // alert summary.
                int infectedCount = report.Drives.Count(d => d.Status != "LIMPIA");
                if (infectedCount > 0)
                {
                    report.Summary = $"ALERTA: Se detectaron archivos maliciosos o carpetas ocultadas por virus en {infectedCount} memoria(s) USB conectada(s). Usa 'Desinfectar y Recuperar Carpetas'.";
                }
                else if (report.ConnectedUsbStorageCount > 0)
                {
                    report.Summary = $"Se analizaron {report.ConnectedUsbStorageCount} memoria(s) USB conectada(s): están limpias y sin accesos directos trampa.";
                }
                else
                {
                    report.Summary = "Vigilancia automática activa: en cuanto conectes una memoria USB, CalveNia la revisará al instante antes de que abras archivos.";
                }

                return report;
            });
        }

        /// <summary>
        /// Examines only the top level of the drive root; subfolders are not searched.
        /// </summary>
        public static UsbDriveAuditItem InspectSingleRemovableDrive(DriveInfo drv)
        {
            // TotalSizeGb divides by 1024 three times and rounds to one decimal, so 16,000,000,000
            // bytes gives 14.9. These properties are read outside the try, so an error reading
            // them reaches the caller.
            var driveItem = new UsbDriveAuditItem
            {
                DriveLetter = drv.Name,
                VolumeLabel = string.IsNullOrWhiteSpace(drv.VolumeLabel) ? "Memoria USB" : drv.VolumeLabel,
                FileSystem = drv.DriveFormat,
                TotalSizeGb = Math.Round(drv.TotalSize / 1024.0 / 1024.0 / 1024.0, 1)
            };

            // An exception anywhere in the scan stops it and returns the item as filled so far,
            // with Status still at its default.
            try
            {
                var rootDir = drv.RootDirectory;

                // Check autorun.inf
                var autorunPath = Path.Combine(drv.Name, "autorun.inf");
                // autorun.inf is recorded as a malicious path, so on its own it makes the drive
                // "INFECTADA" and gets quarantined by disinfection.
                if (File.Exists(autorunPath))
                {
                    driveItem.ThreatsFound.Add("Archivo autorun.inf de ejecución automática sospechosa");
                    driveItem.MaliciousFilePaths.Add(autorunPath);
                }

                // Check ALL hidden folders at root level (directories with Hidden attribute)
                foreach (var dir in rootDir.GetDirectories())
                {
                    var name = dir.Name;
                    // Folders named System Volume Information or starting with $ or a dot are
                    // skipped and never counted, whatever their attributes.
                    if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                        name.StartsWith("$", StringComparison.Ordinal) ||
                        name.StartsWith(".", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    if ((dir.Attributes & FileAttributes.Hidden) != 0)
                    {
                        driveItem.HiddenFoldersCount++;
                    }
                }

                // Check files at root
                foreach (var file in rootDir.GetFiles())
                {
                    var ext = file.Extension;
                    // A dangerous extension is flagged by its name alone, whereas a .lnk file is
                    // flagged only when its contents match.
                    if (DangerousRootExts.Contains(ext))
                    {
                        driveItem.ThreatsFound.Add($"Script / ejecutable trampa en raíz: {file.Name}");
                        driveItem.MaliciousFilePaths.Add(file.FullName);
                    }
                    else if (string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsMaliciousUsbShortcut(file.FullName))
                        {
                            driveItem.ThreatsFound.Add($"Acceso directo falso con virus: {file.Name}");
                            driveItem.MaliciousFilePaths.Add(file.FullName);
                        }
                    }
                }

                // Malicious files take priority over hidden folders. One flagged path gives
                // "INFECTADA" even with no hidden folders. Zero paths and two hidden folders give
                // "SOSPECHOSA" plus an explanatory threat, and a single hidden folder leaves
                // "LIMPIA".
                if (driveItem.MaliciousFilePaths.Count > 0)
                {
                    driveItem.Status = "INFECTADA";
                }
                else if (driveItem.HiddenFoldersCount >= 2)
                {
                    driveItem.Status = "SOSPECHOSA";
                    driveItem.ThreatsFound.Add($"{driveItem.HiddenFoldersCount} carpetas de usuario están ocultas (posible secuela de virus USB)");
                }
            }
            catch { }

            return driveItem;
        }

        /// <summary>
        /// Reads the whole shortcut and decodes it as both ASCII and UTF-16, so a command name
        /// stored in either encoding appears in the lowercased text. Any of the eight fragments
        /// gives true, and a read failure gives false.
        /// </summary>
        private static bool IsMaliciousUsbShortcut(string lnkPath)
        {
            try
            {
                var bytes = File.ReadAllBytes(lnkPath);
                var asciiText = System.Text.Encoding.ASCII.GetString(bytes);
                var unicodeText = System.Text.Encoding.Unicode.GetString(bytes);
                var combined = (asciiText + " " + unicodeText).ToLowerInvariant();

                return combined.Contains("cmd.exe") ||
                       combined.Contains("powershell") ||
                       combined.Contains("wscript") ||
                       combined.Contains("cscript") ||
                       combined.Contains("mshta") ||
                       combined.Contains("rundll32") ||
                       combined.Contains(".vbs") ||
                       combined.Contains(".bat");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the drive by name prefix after trimming trailing backslashes, so "E:\" and "E:"
        /// both find "E:\". The drive is inspected again here rather than reusing an earlier
        /// report, so the listed files are the ones present now.
        /// </summary>
        public static Task<(bool Success, string Detail)> DisinfectUsbDriveAsync(string driveLetter)
        {
            return Task.Run(() =>
            {
                try
                {
                    var drv = DriveInfo.GetDrives().FirstOrDefault(d => d.DriveType == DriveType.Removable && d.IsReady && d.Name.StartsWith(driveLetter.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
                    if (drv is null) return (false, "La memoria USB ya no se encuentra conectada.");

                    var report = InspectSingleRemovableDrive(drv);
                    int quarantinedCount = 0;
                    int restoredCount = 0;

                    // Step 1: Quarantine malicious scripts & shortcuts
                    foreach (var malPath in report.MaliciousFilePaths)
                    {
                        try
                        {
                            // Attributes are reset to Normal before quarantining; if one file
                            // fails, it is skipped and not counted, and the loop goes on.
                            File.SetAttributes(malPath, FileAttributes.Normal);
                            QuarantineService.QuarantineFile(malPath, $"Limpieza automática de Memoria USB ({drv.Name})");
                            quarantinedCount++;
                        }
                        catch { }
                    }

                    // Step 2: Reveal ALL hidden folders (excluding system ones)
                    var rootDir = drv.RootDirectory;
                    foreach (var dir in rootDir.GetDirectories())
                    {
                        var name = dir.Name;
                        // Here only System Volume Information and $ names are excluded, and a
                        // folder counts as hidden if it has either the Hidden or the System
                        // attribute.
                        if (name.Equals("System Volume Information", StringComparison.OrdinalIgnoreCase) ||
                            name.StartsWith("$", StringComparison.Ordinal)) continue;

                        if ((dir.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                        {
                            try
                            {
                                // Only those two flags are cleared, leaving other attributes as
                                // they were; restoredCount counts folders whose attribute change
                                // did not throw.
                                dir.Attributes &= ~(FileAttributes.Hidden | FileAttributes.System);
                                restoredCount++;
                            }
                            catch { }
                        }
                    }

                    // Per-item errors are swallowed above, so success is returned with counts
                    // showing only what actually succeeded.
                    return (true, $"Memoria {drv.Name} limpia: {quarantinedCount} archivo(s) malicioso(s) enviado(s) a Cuarentena y {restoredCount} carpeta(s) oculta(s) recuperada(s) intactas.");
                }
                catch (Exception ex)
                {
                    return (false, "Error al limpiar memoria USB: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Stops polling before releasing the timer.
        /// </summary>
        public void Dispose()
        {
            _driveWatchTimer.Stop();
            _driveWatchTimer.Dispose();
        }
    }
}
