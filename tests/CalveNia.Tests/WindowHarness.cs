using System.Diagnostics;
using System.Net;
using System.Text.Json;

namespace CalveNia.Tests;

/// <summary>
/// The real window (mono CalveNia.exe) started in the lab under Xvfb, driven through the WebView2
/// stand-in's endpoints as a page would drive it.
/// </summary>
internal sealed class WindowHarness : IDisposable
{
    private readonly Process _proc;
    private readonly string _url;
    private int _seen;
    private readonly List<JsonElement> _pending = new();

    /// <summary>The window's current directory.</summary>
    public string WorkDir { get; }
    /// <summary>The window's own HOME: its LocalApplicationData (session, quarantine, exclusions...) is Home/.local/share.</summary>
    public string Home { get; }

    public WindowHarness(string args = "--accept-privacy")
    {
        Lab.Require();
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}/";
        WorkDir = Lab.NewDir();
        Home = Directory.CreateDirectory(Path.Combine(WorkDir, "home")).FullName;
        foreach (var folder in new[] { "Desktop", "Documents", "Downloads", "Pictures", ".local/share", ".config" })
            Directory.CreateDirectory(Path.Combine(Home, folder));
        // The lab CA that Mono trusts lives in the lab user's config; each window shares it.
        CopyDirectory(Path.Combine(Lab.Home, ".config", ".mono"), Path.Combine(Home, ".config", ".mono"));
        // A test process that set the clipboard owns it without serving it, and Mono's clipboard reads
        // (the signed-in window's anti-ClipBanker guard) wait for an owner's answer forever: a live xclip takes it.
        using (var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -i /dev/null") { UseShellExecute = false })!)
            xclip.WaitForExit(5000);
        var psi = new ProcessStartInfo("mono", $"\"{ProgramRunner.ExePath}\" {args}")
        {
            UseShellExecute = false,
            WorkingDirectory = WorkDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        psi.EnvironmentVariables["CALVENIA_WEBVIEW_PORT"] = port.ToString();
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Home, ".local", "share");
        psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Home, ".config");
        _proc = Process.Start(psi)!;
        _proc.OutputDataReceived += (_, _) => { };
        _proc.ErrorDataReceived += (_, _) => { };
        _proc.BeginOutputReadLine();
        _proc.BeginErrorReadLine();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { using var c = new WebClient(); c.DownloadString(_url); break; }
            catch (WebException) when (DateTime.UtcNow < deadline && !_proc.HasExited) { Thread.Sleep(300); }
        }
    }

    public void Post(object message)
    {
        using var c = new WebClient();
        c.UploadString(_url + "post", JsonSerializer.Serialize(message));
    }

    /// <summary>Waits for the next message of that type; the messages before it are passed over.</summary>
    public JsonElement WaitFor(string type, int seconds = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            Fetch();
            int i = _pending.FindIndex(m => m.GetProperty("type").GetString() == type);
            if (i >= 0)
            {
                var found = _pending[i];
                _pending.RemoveRange(0, i + 1);
                return found;
            }
            Thread.Sleep(200);
        }
        throw new TimeoutException("La ventana no envió " + type);
    }

    private void Fetch()
    {
        using var c = new WebClient { Encoding = System.Text.Encoding.UTF8 };
        var list = JsonDocument.Parse(c.DownloadString(_url + "messages?since=" + _seen)).RootElement.EnumerateArray()
            .Select(m => m.GetProperty("data").Clone()).ToList();
        _seen += list.Count;
        _pending.AddRange(list);
    }

    /// <summary>
    /// Answers the next dialog whose title contains titlePart (MessageBox, file dialogs) as a person
    /// would: types text if given (a path in a file dialog), then presses Return (the default button).
    /// </summary>
    public static void Answer(string titlePart, string? text = null, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (Xdotool($"search --name \"{titlePart}\"").Trim().Length > 0)
            {
                Thread.Sleep(500);
                if (text != null) Xdotool($"type --delay 5 \"{text}\"");
                Xdotool("key Return");
                return;
            }
            Thread.Sleep(300);
        }
        throw new TimeoutException("No apareció el diálogo " + titlePart);
    }

    private static string Xdotool(string args) => Lab.Run("xdotool", args);

    private static void CopyDirectory(string from, string to)
    {
        foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(from, to));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(from, to), true);
    }

    public void Dispose()
    {
        try { if (!_proc.HasExited) _proc.Kill(); } catch (InvalidOperationException) { }
        _proc.Dispose();
    }
}
