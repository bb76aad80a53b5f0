using CalveNia.Models;

namespace CalveNia.Services;

/// <summary>Escudo en tiempo real sobre las carpetas donde llegan descargas y archivos soltados.</summary>
public sealed class RealTimeShieldService : IDisposable
{
    public RealTimeShieldService(CloudPolicy policy) => throw new NotImplementedException();
    public event Action<RealTimeEvent>? OnEvent;
    public bool IsRunning => throw new NotImplementedException();
    public void Start() => throw new NotImplementedException();
    public void Stop() => throw new NotImplementedException();
    public void UpdatePolicy(CloudPolicy policy) => throw new NotImplementedException();
    public void Dispose() => throw new NotImplementedException();
}
