// Stand-in for the WebView2 renderer (Microsoft.Web.WebView2.WinForms / .Core), whose Edge runtime
// cannot exist here. Only the members MainForm uses. Filled by the [page] issue.
namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : System.Windows.Forms.Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2? CoreWebView2 { get; private set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment) => throw new NotImplementedException();
        public void NavigateToString(string html) => throw new NotImplementedException();
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, object? options) => throw new NotImplementedException();
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string TryGetWebMessageAsString() => throw new NotImplementedException();
    }

    public sealed class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public void PostWebMessageAsJson(string json) => throw new NotImplementedException();
    }
}
