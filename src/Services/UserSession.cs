/*
 * Mutable holder for a signed-in user's identity tokens, token expiry and subscription or trial
 * state; strings start empty and both dates start at DateTime.MinValue until assigned.
 */
namespace CalveNia.Services;

public sealed class UserSession
{
    public string Uid { get; set; } = "";
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string IdToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTime ExpiresAtUtc { get; set; } = DateTime.MinValue;

    // Suscripción y Modelo Freemium
    public bool IsPaidSubscriber { get; set; } = false;
    public bool IsTrialActive { get; set; }
    public int TrialDaysRemaining { get; set; }
    public string Plan { get; set; } = "Nivel Avanzado (Gratis)";
    /// <summary>
    /// A whole-peso amount stored as an integer.
    /// </summary>
    public int FuturePriceMxn { get; set; } = 199;
    public bool HasPaidAuditorPlan { get; set; } = false;
    public DateTime TrialEndsAtUtc { get; set; } = DateTime.MinValue;
}
