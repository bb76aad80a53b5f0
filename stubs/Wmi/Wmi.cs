// Stand-in for Windows WMI (System.Management), compiled into CalveNia in place of Mono's assembly,
// whose queries all throw NotImplementedException. It answers the queries the program issues, from
// /proc: Win32_ProcessStartTrace events (new PIDs, polled), Win32_Process (optionally WHERE
// ProcessId = N) and Win32_Keyboard (/proc/bus/input/devices). Any other class fails as WMI does.
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management;

public class ManagementException : SystemException
{
    public ManagementException(string message) : base(message) { }
}

public class PropertyData
{
    internal PropertyData(object? value) => Value = value;
    public object? Value { get; }
}

public class PropertyDataCollection
{
    private readonly Dictionary<string, PropertyData> _props = new(StringComparer.OrdinalIgnoreCase);
    internal PropertyDataCollection(IEnumerable<KeyValuePair<string, object?>> values)
    {
        foreach (var kv in values) _props[kv.Key] = new PropertyData(kv.Value);
    }
    public PropertyData this[string propertyName] =>
        _props.TryGetValue(propertyName, out var p) ? p : throw new ManagementException("Not found ");
}

public class ManagementBaseObject : IDisposable
{
    internal ManagementBaseObject(IEnumerable<KeyValuePair<string, object?>> values) => Properties = new PropertyDataCollection(values);
    public PropertyDataCollection Properties { get; }
    public object? this[string propertyName] => Properties[propertyName].Value;
    public void Dispose() { }
}

public class ManagementObject : ManagementBaseObject
{
    internal ManagementObject(IEnumerable<KeyValuePair<string, object?>> values) : base(values) { }
}

public class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly List<ManagementObject> _items;
    internal ManagementObjectCollection(List<ManagementObject> items) => _items = items;
    public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}

public class ManagementObjectSearcher : IDisposable
{
    private readonly string _query;
    public ManagementObjectSearcher(string queryString) => _query = queryString;

    public ManagementObjectCollection Get()
    {
        var (select, cls, where) = Wql.Parse(_query);
        var rows = cls.ToLowerInvariant() switch
        {
            "win32_process" => ProcImage.Win32Processes(Wql.ProcessIdFilter(where)),
            "win32_keyboard" when where == null => InputDevices.Keyboards(),
            "win32_keyboard" => throw new ManagementException("Invalid query "),
            _ => throw new ManagementException("Invalid class ")
        };
        return new ManagementObjectCollection(rows.Select(r => new ManagementObject(Wql.Project(r, select))).ToList());
    }

    public void Dispose() { }
}

public class WqlEventQuery
{
    public WqlEventQuery(string queryOrEventClassName) =>
        QueryString = queryOrEventClassName.TrimStart().StartsWith("select", StringComparison.OrdinalIgnoreCase)
            ? queryOrEventClassName : "select * from " + queryOrEventClassName;
    public string QueryString { get; }
}

public class EventArrivedEventArgs : EventArgs
{
    internal EventArrivedEventArgs(ManagementBaseObject newEvent) => NewEvent = newEvent;
    public ManagementBaseObject NewEvent { get; }
}

public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

/// <summary>Win32_ProcessStartTrace: PIDs that appear in /proc between two polls raise EventArrived.</summary>
public class ManagementEventWatcher : IDisposable
{
    private const int PollMs = 100;
    private readonly WqlEventQuery _query;
    private CancellationTokenSource? _cts;
    private Thread? _thread;

    public ManagementEventWatcher(WqlEventQuery query) => _query = query;

    public event EventArrivedEventHandler? EventArrived;

    public void Start()
    {
        var (select, cls, where) = Wql.Parse(_query.QueryString);
        if (!cls.Equals("Win32_ProcessStartTrace", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException("Invalid class ");
        if (where != null) throw new ManagementException("Invalid query ");
        if (_thread != null) return;
        var cts = _cts = new CancellationTokenSource();
        var seen = new HashSet<int>(ProcImage.Pids());
        _thread = new Thread(() =>
        {
            while (!cts.Token.WaitHandle.WaitOne(PollMs))
            {
                var current = ProcImage.Pids();
                foreach (var pid in current.Where(p => !seen.Contains(p)).OrderBy(p => p))
                {
                    var img = ProcImage.Read(pid);
                    if (img == null) continue;
                    var props = new Dictionary<string, object?>
                    {
                        ["ProcessID"] = (uint)pid,
                        ["ParentProcessID"] = img.ParentPid,
                        ["ProcessName"] = img.Name
                    };
                    try { EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(Wql.Project(props, select)))); }
                    catch { }
                }
                seen = new HashSet<int>(current);
            }
        }) { IsBackground = true, Name = "WMI Win32_ProcessStartTrace" };
        _thread.Start();
    }

    public void Stop()
    {
        _cts?.Cancel();
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
        _cts?.Dispose();
        _cts = null;
    }

    public void Dispose() => Stop();
}

internal static class Wql
{
    private static readonly Regex Query = new(
        @"^\s*select\s+(?<sel>\*|\w+(?:\s*,\s*\w+)*)\s+from\s+(?<cls>\w+)(?:\s+where\s+(?<where>.+?))?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    public static (string[]? Select, string Class, string? Where) Parse(string query)
    {
        var m = Query.Match(query ?? "");
        if (!m.Success) throw new ManagementException("Invalid query ");
        var sel = m.Groups["sel"].Value.Trim();
        return (sel == "*" ? null : sel.Split(',').Select(s => s.Trim()).ToArray(),
                m.Groups["cls"].Value,
                m.Groups["where"].Success ? m.Groups["where"].Value : null);
    }

    public static int? ProcessIdFilter(string? where)
    {
        if (where == null) return null;
        var m = Regex.Match(where, @"^\s*ProcessId\s*=\s*'?(-?\d+)'?\s*$", RegexOptions.IgnoreCase);
        if (!m.Success) throw new ManagementException("Invalid query ");
        return int.Parse(m.Groups[1].Value);
    }

    /// <summary>Only the selected properties come back, as WMI does; naming one the class lacks is an invalid query.</summary>
    public static IEnumerable<KeyValuePair<string, object?>> Project(IDictionary<string, object?> row, string[]? select)
    {
        if (select == null) return row;
        var byName = new Dictionary<string, object?>(row, StringComparer.OrdinalIgnoreCase);
        return select.Select(name => byName.ContainsKey(name)
            ? new KeyValuePair<string, object?>(row.Keys.First(k => k.Equals(name, StringComparison.OrdinalIgnoreCase)), byName[name])
            : throw new ManagementException("Invalid query "));
    }
}

/// <summary>
/// A /proc process as Windows would name it: the image is the program file that was started, so
/// for a script or assembly run by an interpreter or by Mono it is that file, not the host.
/// </summary>
internal sealed class ProcImage
{
    private static readonly Regex Hosts = new(@"^(bash|sh|dash|python[\d.]*|perl|mono|mono-sgen)$");

    public uint ParentPid { get; private set; }
    public string Name { get; private set; } = "";
    public string? ExecutablePath { get; private set; }
    public string? CommandLine { get; private set; }

    public static List<int> Pids() =>
        Directory.EnumerateDirectories("/proc").Select(Path.GetFileName)
            .Select(n => int.TryParse(n, out var pid) ? pid : -1).Where(p => p > 0).ToList();

    public static ProcImage? Read(int pid)
    {
        try
        {
            var dir = "/proc/" + pid;
            var stat = File.ReadAllText(dir + "/stat");
            var close = stat.LastIndexOf(')');
            var comm = stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1);
            var ppid = uint.Parse(stat.Substring(close + 2).Split(' ')[1]);
            var argv = File.ReadAllText(dir + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
            var exe = ReadLink(dir + "/exe");
            if (argv.Length == 0 || exe == null)
                return new ProcImage { ParentPid = ppid, Name = comm };   // kernel thread or not ours to read

            int imageIndex = 0;
            if (Hosts.IsMatch(Path.GetFileName(exe)))
            {
                var cwd = ReadLink(dir + "/cwd");
                for (int i = 1; i < argv.Length; i++)
                {
                    if (argv[i] is "-c" or "-m" or "-e") break;
                    if (argv[i].StartsWith("-")) continue;
                    var candidate = Path.IsPathRooted(argv[i]) || cwd == null ? argv[i] : Path.Combine(cwd, argv[i]);
                    if (File.Exists(candidate)) { imageIndex = i; exe = Path.GetFullPath(candidate); }
                    break;
                }
            }
            var file = Path.GetFileName(exe);
            return new ProcImage
            {
                ParentPid = ppid,
                Name = Path.HasExtension(file) ? file : file + ".exe",
                ExecutablePath = exe,
                CommandLine = string.Join(" ", argv.Skip(imageIndex).Select(QuoteArg))
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            return null;   // the process exited while being read
        }
    }

    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "readlink", SetLastError = true)]
    private static extern long readlink(string path, byte[] buf, long size);

    private static string? ReadLink(string path)
    {
        var buf = new byte[4096];
        var n = readlink(path, buf, buf.Length);
        return n > 0 ? Encoding.UTF8.GetString(buf, 0, (int)n) : null;
    }

    private static string QuoteArg(string a) =>
        a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\"";

    public static List<IDictionary<string, object?>> Win32Processes(int? onlyPid)
    {
        var rows = new List<IDictionary<string, object?>>();
        foreach (var pid in onlyPid is int p ? new List<int> { p } : Pids())
        {
            var img = pid > 0 ? Read(pid) : null;
            if (img == null) continue;
            rows.Add(new Dictionary<string, object?>
            {
                ["Name"] = img.Name,
                ["ProcessId"] = (uint)pid,
                ["ParentProcessId"] = img.ParentPid,
                ["ExecutablePath"] = img.ExecutablePath,
                ["CommandLine"] = img.CommandLine
            });
        }
        return rows;
    }
}

/// <summary>Keyboards listed by the kernel input layer: a kbd handler and key repeat (EV_REP).</summary>
internal static class InputDevices
{
    public static List<IDictionary<string, object?>> Keyboards()
    {
        var rows = new List<IDictionary<string, object?>>();
        string text;
        try { text = File.ReadAllText("/proc/bus/input/devices"); } catch (IOException) { return rows; } catch (UnauthorizedAccessException) { return rows; }
        foreach (var block in Regex.Split(text.Replace("\r", ""), @"\n\s*\n"))
        {
            string Field(string pattern) { var m = Regex.Match(block, pattern, RegexOptions.Multiline); return m.Success ? m.Groups[1].Value : ""; }
            var handlers = Field(@"^H: Handlers=(.*)$").Split(' ');
            var ev = Convert.ToUInt64(Field(@"^B: EV=([0-9a-fA-F]+)") is { Length: > 0 } e ? e : "0", 16);
            if (!handlers.Contains("kbd") || (ev & (1UL << 0x14)) == 0) continue;
            var bus = Convert.ToInt32(Field(@"^I: Bus=([0-9a-fA-F]+)") is { Length: > 0 } b ? b : "0", 16);
            var vendor = Field(@"Vendor=([0-9a-fA-F]+)").ToUpperInvariant();
            var product = Field(@"Product=([0-9a-fA-F]+)").ToUpperInvariant();
            var instance = Path.GetFileName(Field(@"^S: Sysfs=(.*)$")).ToUpperInvariant();
            var pnp = bus switch
            {
                0x03 or 0x05 => $@"HID\VID_{vendor}&PID_{product}\{instance}",   // USB, Bluetooth
                0x11 => $@"ACPI\PNP0303\{instance}",                              // i8042 (PS/2)
                _ => $@"ROOT\KEYBOARD\{instance}"
            };
            rows.Add(new Dictionary<string, object?> { ["Name"] = Field("^N: Name=\"(.*)\"$"), ["PNPDeviceID"] = pnp });
        }
        return rows;
    }
}
