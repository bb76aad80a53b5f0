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
    public event Action<CanaryAlert>? OnCanaryTriggered;
    public List<string> DeployedCanaries => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
    public static bool TrySuspendProcess(int pid) => throw new NotImplementedException();
}
