namespace CalveNia.Services;

/// <summary>Salvaguarda del propietario: PIN local y credenciales de Windows.</summary>
public static class OwnerSecurityService
{
    public static object GetOwnerStatus() => throw new NotImplementedException();
    public static bool IsPinConfigured() => throw new NotImplementedException();
    public static (bool Ok, string Message) ConfigurePin(string newPin, string? currentPin) => throw new NotImplementedException();
    public static (bool Ok, string Message) VerifyPin(string pin) => throw new NotImplementedException();
    public static (bool Ok, string Message) VerifyWindowsCredentialsInteractive(IntPtr owner, string reason) => throw new NotImplementedException();
}
