namespace CalveNia.Services;

public sealed class WindowsForensicsReport
{
}

/// <summary>Forense del Visor de Eventos (Security / System).</summary>
public static class WindowsEventForensicsService
{
    public static Task<WindowsForensicsReport> RunForensicsAuditAsync() => throw new NotImplementedException();
}
