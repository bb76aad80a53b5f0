using CalveNia.Models;

namespace CalveNia.Services;

/// <summary>
/// Anillo de equipo de la auditoría: consentimiento, periféricos, drivers de teclado, persistencia,
/// procesos y análisis estático de binarios.
/// </summary>
public static class WindowsAuditService
{
    public static bool EnsurePrivacyConsent(bool accept) => throw new NotImplementedException();
    public static (bool InUse, string App) AuditConsentStore(string capability) => throw new NotImplementedException();
    public static (List<string> UpperFilters, List<string> Suspicious) AuditKeyboardDrivers(CloudPolicy policy) => throw new NotImplementedException();
    public static List<RunKeyItem> AuditRunKeys() => throw new NotImplementedException();
    public static List<RunKeyItem> AuditScheduledTasks() => throw new NotImplementedException();
    public static (List<ProcessAuditItem> All, List<ProcessAuditItem> Suspicious, List<BinaryAuditItem> Binaries) AuditProcessesAndBinaries(CloudPolicy policy) => throw new NotImplementedException();
    public static BinaryAuditItem AnalyzeBinary(int pid, string path, CloudPolicy policy) => throw new NotImplementedException();
}
