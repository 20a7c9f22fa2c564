/*
 * Checks a webhook signature by recomputing an HMAC-SHA256 of the UTF-8 payload with the secret
 * and comparing it in fixed time with the received value. The received value may be hex or Base64,
 * with an optional "sha256=" prefix.
 */
using System.Security.Cryptography;
using System.Text;

namespace Brimezo.Server.Services.WhatsApp;

public static class WaapiWebhookSecurity
{
    public static bool ValidarFirma(string payload, string? firma, string? secreto)
    {
        // Any blank input is rejected rather than compared.
        if (string.IsNullOrWhiteSpace(payload) || string.IsNullOrWhiteSpace(firma) || string.IsNullOrWhiteSpace(secreto))
            return false;

        var valor = firma.Trim();
        if (valor.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
            valor = valor["sha256=".Length..];

        byte[] recibida;
        try
        {
            // Hex is tried first; if the value is neither hex nor Base64, the check fails.
            recibida = Convert.FromHexString(valor);
        }
        catch (FormatException)
        {
            try { recibida = Convert.FromBase64String(valor); }
            catch (FormatException) { return false; }
        }

        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secreto));
        var esperada = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
        // The length check comes first, so values of the wrong length are rejected before the
        // constant-time comparison.
        return recibida.Length == esperada.Length && CryptographicOperations.FixedTimeEquals(recibida, esperada);
    }
}
