namespace CalveNia.Services;

/// <summary>Escudo de navegadores (extensiones) y protector anti-ClipBanker del portapapeles.</summary>
public sealed class BrowserAndClipboardShieldService : IDisposable
{
    public event Action<string, string, string>? OnClipboardHijackDetected;
    public bool IsClipboardGuardRunning => throw new NotImplementedException();
    public int InterceptionsCount => throw new NotImplementedException();
    public Task<BrowserSecurityReport> AuditBrowsersAsync() => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
