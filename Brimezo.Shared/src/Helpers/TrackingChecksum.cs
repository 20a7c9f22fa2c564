/*
 * Checks the check digit of UPS "1Z" numbers and of 12-digit FedEx numbers after normalizing them
 * with ShippingLabelParser.NormalizeTracking. The carrier is used only to rule out the other
 * scheme. EsValido returns null for any other format, so callers can tell "unknown" apart from
 * "wrong".
 */
using System.Text.RegularExpressions;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Verifica el digito verificador de un numero de guia. Aqui si se puede ser duro: no
/// inventamos nada, comprobamos una aritmetica publicada.
/// </summary>
public static class TrackingChecksum
{
    private static readonly Regex Ups = new(@"^1Z[0-9A-Z]{15}[0-9]$", RegexOptions.CultureInvariant);
    private static readonly Regex FedEx12 = new(@"^[0-9]{12}$", RegexOptions.CultureInvariant);

    // FedEx: suma ponderada 3,1,7 mod 11. Un resultado de 10 se lee como 0.
    private static readonly int[] PesosFedEx = { 3, 1, 7 };

    /// <summary>
    /// <c>true</c>/<c>false</c> si se pudo calcular el check, <c>null</c> si el formato no
    /// corresponde a ningun esquema conocido y conviene no decir nada.
    /// </summary>
    public static bool? EsValido(string? tracking, ShippingCarrier carrier)
    {
        var t = ShippingLabelParser.NormalizeTracking(tracking);
        if (string.IsNullOrEmpty(t)) return null;

        // Each scheme runs unless the carrier points to the other scheme. With carrier Unknown,
        // either scheme may run. A 12-digit number with carrier UPS, or a number of any other
        // format, gives null.
        if (Ups.IsMatch(t) && carrier != ShippingCarrier.FedEx)
            return ValidarUps(t);

        if (FedEx12.IsMatch(t) && carrier != ShippingCarrier.UPS)
            return ValidarFedEx12(t);

        return null;
    }

    /// <summary>Check de UPS sobre los 15 caracteres que siguen a <c>1Z</c>; el ultimo digito es el verificador.</summary>
    public static bool ValidarUps(string tracking)
    {
        // This method needs at least 18 characters with a digit at index 17, which EsValido
        // guarantees through the Ups regex. A shorter string passed in directly raises an
        // exception.
        var datos = tracking.Substring(2, 15);
        var check = tracking[17] - '0';

        var suma = 0;
        for (var i = 0; i < datos.Length; i++)
        {
            var c = datos[i];
            int valor;
            if (c >= '0' && c <= '9')
                valor = c - '0';
            else
                // Las letras valen (codigo ASCII - 63) mod 10: A=2 ... H=9, I=0, J=1 ... Z=7.
                valor = (c - 'A' + 2) % 10;

            // Characters at even positions count once, and characters at odd positions count
            // double. The check is the amount needed to reach the next multiple of 10, so a sum of
            // 47 needs a check digit of 3, and a sum of 50 needs 0.
            suma += i % 2 == 0 ? valor : valor * 2;
        }

        return (10 - suma % 10) % 10 == check;
    }

    /// <summary>Check de FedEx de 12 digitos: los 11 primeros ponderados 3,1,7 y mod 11.</summary>
    public static bool ValidarFedEx12(string tracking)
    {
        // This method needs at least 12 digits. Example "123456789012": weighted sum 178, and 178
        // mod 11 is 2. Taking mod 10 turns a remainder of 10 into 0. The result 2 equals the last
        // digit, so the number is valid.
        var check = tracking[11] - '0';

        var suma = 0;
        for (var i = 0; i < 11; i++)
            suma += (tracking[i] - '0') * PesosFedEx[i % PesosFedEx.Length];

        var residuo = suma % 11 % 10;
        return residuo == check;
    }
}
