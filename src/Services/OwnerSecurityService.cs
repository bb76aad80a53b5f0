using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace CalveNia.Services;

/// <summary>
/// Salvaguarda del propietario: PIN local y credenciales de Windows.
/// El PIN se guarda solo como hash PBKDF2-SHA256 con sal aleatoria en
/// LocalApplicationData\CalveNia\owner-pin.json; nunca en claro.
/// </summary>
public static class OwnerSecurityService
{
    private static readonly string PinPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalveNia", "owner-pin.json");
    private const int Iterations = 200_000;

    private sealed class PinRecord
    {
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public int Iterations { get; set; }
        public DateTime ActualizadoUtc { get; set; }
    }

    private static string WindowsAccount => $"{Environment.UserDomainName}\\{Environment.UserName}";

    public static object GetOwnerStatus()
    {
        var record = ReadPin();
        return new { pinConfigured = record != null, pinUpdatedUtc = record?.ActualizadoUtc, windowsAccount = WindowsAccount };
    }

    public static bool IsPinConfigured() => ReadPin() != null;

    public static (bool Ok, string Message) ConfigurePin(string newPin, string? currentPin)
    {
        if (newPin.Length is < 4 or > 8 || !newPin.All(c => c is >= '0' and <= '9'))
            return (false, "El PIN debe tener entre 4 y 8 dígitos (solo números).");

        bool changing = IsPinConfigured();
        if (changing)
        {
            if (string.IsNullOrEmpty(currentPin))
                return (false, "Ya hay un PIN de propietario: introduce el PIN actual para cambiarlo.");
            var (ok, _) = VerifyPin(currentPin!);
            if (!ok) return (false, "El PIN actual no es correcto. El PIN no se ha cambiado.");
        }

        var salt = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
        var record = new PinRecord
        {
            Salt = Convert.ToBase64String(salt),
            Hash = Convert.ToBase64String(Derive(newPin, salt, Iterations)),
            Iterations = Iterations,
            ActualizadoUtc = DateTime.UtcNow
        };
        Directory.CreateDirectory(Path.GetDirectoryName(PinPath)!);
        File.WriteAllText(PinPath, JsonSerializer.Serialize(record));
        return (true, changing ? "PIN de propietario actualizado." : "PIN de propietario configurado.");
    }

    public static (bool Ok, string Message) VerifyPin(string pin)
    {
        var record = ReadPin();
        if (record == null)
            return (false, "No hay PIN de propietario configurado. Configúralo primero o usa tus credenciales de Windows.");
        var expected = Convert.FromBase64String(record.Hash);
        var actual = Derive(pin ?? "", Convert.FromBase64String(record.Salt), record.Iterations);
        int diff = expected.Length ^ actual.Length;
        for (int i = 0; i < Math.Min(expected.Length, actual.Length); i++) diff |= expected[i] ^ actual[i];
        return diff == 0 ? (true, "PIN de propietario verificado.") : (false, "PIN de propietario incorrecto.");
    }

    private static byte[] Derive(string pin, byte[] salt, int iterations)
    {
        using var kdf = new Rfc2898DeriveBytes(pin, salt, iterations, HashAlgorithmName.SHA256);
        return kdf.GetBytes(32);
    }

    private static PinRecord? ReadPin()
    {
        try
        {
            if (!File.Exists(PinPath)) return null;
            var record = JsonSerializer.Deserialize<PinRecord>(File.ReadAllText(PinPath));
            return record is { Hash.Length: > 0, Salt.Length: > 0, Iterations: > 0 } ? record : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    // ── Credenciales de Windows (CredUI + LogonUser) ──

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDUI_INFO
    {
        public int cbSize;
        public IntPtr hwndParent;
        public string pszMessageText;
        public string pszCaptionText;
        public IntPtr hbmBanner;
    }

    private const int ERROR_CANCELLED = 1223;
    private const int CREDUIWIN_ENUMERATE_CURRENT_USER = 0x200;
    private const int LOGON32_LOGON_INTERACTIVE = 2;
    private const int LOGON32_PROVIDER_DEFAULT = 0;

    [DllImport("credui.dll", CharSet = CharSet.Unicode, EntryPoint = "CredUIPromptForWindowsCredentialsW")]
    private static extern int CredUIPromptForWindowsCredentials(ref CREDUI_INFO uiInfo, int authError, ref uint authPackage,
        IntPtr inAuthBuffer, uint inAuthBufferSize, out IntPtr outAuthBuffer, out uint outAuthBufferSize, ref bool save, int flags);

    [DllImport("credui.dll", CharSet = CharSet.Unicode, EntryPoint = "CredUnPackAuthenticationBufferW")]
    private static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr authBuffer, uint authBufferSize,
        StringBuilder userName, ref int maxUserName, StringBuilder domainName, ref int maxDomainName, StringBuilder password, ref int maxPassword);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "LogonUserW")]
    private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out SafeAccessTokenHandle token);

    /// <summary>
    /// Muestra el diálogo de credenciales de Windows con el motivo dado y valida la contraseña
    /// de la cuenta actual con LogonUser. Cancelar o fallar devuelve false con el motivo.
    /// </summary>
    public static (bool Ok, string Message) VerifyWindowsCredentialsInteractive(IntPtr owner, string reason)
    {
        var info = new CREDUI_INFO
        {
            cbSize = Marshal.SizeOf<CREDUI_INFO>(),
            hwndParent = owner,
            pszMessageText = reason,
            pszCaptionText = $"RENLENO Salvaguarda del Propietario — {WindowsAccount}"
        };
        uint authPackage = 0;
        bool save = false;
        IntPtr buffer = IntPtr.Zero;
        uint bufferSize = 0;
        try
        {
            int rc = CredUIPromptForWindowsCredentials(ref info, 0, ref authPackage, IntPtr.Zero, 0, out buffer, out bufferSize, ref save, CREDUIWIN_ENUMERATE_CURRENT_USER);
            if (rc == ERROR_CANCELLED) return (false, "Verificación de Windows cancelada por el usuario.");
            if (rc != 0) return (false, $"No se pudo mostrar el diálogo de credenciales de Windows (código {rc}).");

            int userLen = 514, domainLen = 256, passLen = 256;
            var user = new StringBuilder(userLen);
            var domain = new StringBuilder(domainLen);
            var password = new StringBuilder(passLen);
            if (!CredUnPackAuthenticationBuffer(0, buffer, bufferSize, user, ref userLen, domain, ref domainLen, password, ref passLen))
                return (false, "No se pudieron leer las credenciales introducidas.");

            // El diálogo puede devolver "DOMINIO\usuario": solo vale la cuenta actual.
            string userName = user.ToString();
            int slash = userName.LastIndexOf('\\');
            if (slash >= 0) userName = userName[(slash + 1)..];
            if (!string.Equals(userName, Environment.UserName, StringComparison.OrdinalIgnoreCase))
                return (false, $"Solo se aceptan las credenciales de la cuenta del propietario ({WindowsAccount}).");

            if (!LogonUser(Environment.UserName, Environment.UserDomainName, password.ToString(), LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out var token))
                return (false, "Contraseña de Windows incorrecta. Acción no autorizada.");
            token.Dispose();
            return (true, $"Credenciales de Windows verificadas ({WindowsAccount}).");
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (false, "La verificación con credenciales de Windows no está disponible en este equipo: " + ex.Message);
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.Copy(new byte[bufferSize], 0, buffer, (int)bufferSize);
                Marshal.FreeCoTaskMem(buffer);
            }
        }
    }
}
