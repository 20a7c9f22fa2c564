/*
 * Adds DefaultDomain to a login name when it has no '@': a trimmed "operador" becomes "operador@"
 * followed by DefaultDomain. An empty value stays empty, and a name that already has '@' is only
 * trimmed.
 */
namespace Brimezo.Shared.Helpers;

/// <summary>
/// Dominio de correo para EASERP cuando el usuario ingresa sin dominio, misma regla que <c>BrimezoAuthService</c>.
/// </summary>
public static class UserLoginName
{
    public const string DefaultDomain = "brimezo.example";

    public static string Normalize(string? value)
    {
        var u = value?.Trim() ?? string.Empty;
        if (u.Length == 0 || u.Contains('@')) return u;
        return $"{u}@{DefaultDomain}";
    }
}
