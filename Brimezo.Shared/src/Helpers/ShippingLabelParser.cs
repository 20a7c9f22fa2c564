/*
 * Turns a ShippingLabelRaw read by the model into a ShippingLabelResult. Text fields are cleaned
 * to single spaces, the tracking number is uppercased with separators removed, the carrier text
 * becomes an enum value, and the check-in date is parsed. When the carrier text is not recognized,
 * the carrier is inferred from the tracking format and a note records this. When the model gives
 * no usable kind, the kind is inferred from which fields are present. The helpers are public so
 * that TrackingChecksum and other callers can reuse NormalizeTracking and the carrier rules.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Normaliza la salida del modelo de vision (<see cref="ShippingLabelRaw"/>) al resultado
/// canonico (<see cref="ShippingLabelResult"/>): tracking sin separadores en MAYUSCULAS,
/// transportista como enum, fecha parseada y tipo de etiqueta inferido.
/// </summary>
public static class ShippingLabelParser
{
    private static readonly RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    /// <summary>
    /// These patterns run on tracking numbers that are already normalized. Their lengths and
    /// prefixes do not overlap: "1Z" followed by 16 characters, 22 digits starting with 92 to 95,
    /// or 12, 15 or 20 digits. So at most one pattern matches.
    /// </summary>
    private static readonly Regex UpsPattern = new(@"^1Z[0-9A-Z]{16}$", Opts);
    private static readonly Regex FedExPattern = new(@"^(\d{12}|\d{15}|\d{20})$", Opts);
    private static readonly Regex UspsPattern = new(@"^(94|93|92|95)\d{20}$", Opts);

    // Formatos de fecha observados en etiquetas: "7/1/2025", "10/08/2025", "10/08/25".
    private static readonly string[] DateFormats =
    {
        "M/d/yyyy", "MM/dd/yyyy", "M/d/yy", "MM/dd/yy", "yyyy-MM-dd"
    };

    public static ShippingLabelResult Normalize(ShippingLabelRaw? raw)
    {
        // A null raw object gives a result with Unknown kind and carrier and every other field
        // left at its default.
        if (raw == null)
            return new ShippingLabelResult { Kind = ShippingLabelKind.Unknown, Carrier = ShippingCarrier.Unknown };

        var tracking = NormalizeTracking(raw.TrackingNumber);
        var carrierRaw = Clean(raw.Carrier);
        var carrier = CanonicalizeCarrier(carrierRaw);
        string? trackingNote = null;

        // Si el texto del transportista no se reconoce, se intenta deducirlo por el formato
        // del numero de guia.
        if (carrier == ShippingCarrier.Unknown)
        {
            // The inferred carrier is used only when the carrier text gives Unknown, and the note
            // lets a reader tell this case from a carrier that was read on the label. Example:
            // carrier text "" and tracking "1Z" followed by 16 characters gives UPS and the note.
            var porGuia = InferCarrierFromTracking(tracking);
            if (porGuia != ShippingCarrier.Unknown)
            {
                carrier = porGuia;
                trackingNote = $"Transportista inferido del numero de guia ({porGuia}).";
            }
        }

        var checkedIn = ParseDate(raw.CheckedInDate);
        var shelf = Clean(raw.ShelfCode);
        var bin = Clean(raw.WarehouseBin);
        var packageType = Clean(raw.PackageType);
        var serviceLevel = Clean(raw.ServiceLevel);
        var shipTo = Clean(raw.ShipToAddress);
        var weight = Clean(raw.Weight);

        // The model's own kind wins. The kind is inferred only when that text is missing or
        // unrecognized, including the literal "unknown".
        var kind = ParseKind(raw.Kind);
        if (kind == ShippingLabelKind.Unknown)
            kind = InferKind(checkedIn != null, shelf, bin, packageType, serviceLevel, shipTo, weight);

        return new ShippingLabelResult
        {
            Kind = kind,
            Carrier = carrier,
            CarrierRaw = carrierRaw,
            TrackingNumber = tracking,
            Recipient = Clean(raw.Recipient),
            Sender = Clean(raw.Sender),
            ShipToAddress = shipTo,
            CheckedInDate = checkedIn,
            WarehouseBin = bin,
            ShelfCode = shelf,
            InternalBarcode = Clean(raw.InternalBarcode),
            Weight = weight,
            ServiceLevel = serviceLevel,
            PackageType = packageType,
            QcStamped = raw.QcStamped,
            Confidence = raw.Confidence,
            Notes = JoinNotes(Clean(raw.Notes), trackingNote)
        };
    }

    /// <summary>Mayusculas y sin separadores, que sobran: "A8R 38F 85" y "A8R38F85" son la misma guia.</summary>
    public static string? NormalizeTracking(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // All non-alphanumeric characters are removed after uppercasing, so "a8r-38f 85" becomes
        // "A8R38F85". Input made only of separators gives null.
        var clean = Regex.Replace(value.ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);
        return string.IsNullOrEmpty(clean) ? null : clean;
    }

    public static ShippingCarrier CanonicalizeCarrier(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return ShippingCarrier.Unknown;
        // Spaces and punctuation are removed before matching, so "Fed Ex" becomes "FEDEX". The
        // checks run in order and the first substring found wins, so the carrier text is matched
        // by substring anywhere, not by the whole word.
        var up = Regex.Replace(text.ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);

        if (up.Contains("UPS")) return ShippingCarrier.UPS;
        if (up.Contains("FEDEX")) return ShippingCarrier.FedEx;
        if (up.Contains("DHL")) return ShippingCarrier.DHL;
        if (up.Contains("USPS") || up.Contains("UNITEDSTATESPOSTAL")) return ShippingCarrier.USPS;
        if (up.Contains("OTHER")) return ShippingCarrier.Other;
        return ShippingCarrier.Unknown;
    }

    /// <summary>Deduce el transportista por el formato del tracking; <see cref="ShippingCarrier.Unknown"/> si no concuerda con ninguno.</summary>
    public static ShippingCarrier InferCarrierFromTracking(string? tracking)
    {
        if (string.IsNullOrWhiteSpace(tracking)) return ShippingCarrier.Unknown;
        if (UpsPattern.IsMatch(tracking)) return ShippingCarrier.UPS;
        if (UspsPattern.IsMatch(tracking)) return ShippingCarrier.USPS;
        if (FedExPattern.IsMatch(tracking)) return ShippingCarrier.FedEx;
        return ShippingCarrier.Unknown;
    }

    /// <summary>
    /// El rotulo principal varia entre recortes del mismo formato, asi que la presencia de los
    /// demas campos desempata.
    /// </summary>
    public static ShippingLabelKind InferKind(
        bool hasCheckedIn, string? shelf, string? bin, string? packageType,
        string? serviceLevel, string? shipTo, string? weight)
    {
        // Signs of a forwarder intake label take precedence. A shelf code "S1L1" together with a
        // service level gives ForwarderIntake. Only when none of the intake signs is present do a
        // service level, an address or a weight give CarrierOriginal.
        if (hasCheckedIn || !string.IsNullOrWhiteSpace(shelf) || !string.IsNullOrWhiteSpace(bin) || !string.IsNullOrWhiteSpace(packageType))
            return ShippingLabelKind.ForwarderIntake;
        if (!string.IsNullOrWhiteSpace(serviceLevel) || !string.IsNullOrWhiteSpace(shipTo) || !string.IsNullOrWhiteSpace(weight))
            return ShippingLabelKind.CarrierOriginal;
        return ShippingLabelKind.Unknown;
    }

    public static DateTime? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // The exact formats are tried first with the invariant culture, so the month comes first:
        // "10/08/25" is 8 October 2025. Anything else goes to a general invariant parse. The
        // DateTime kind is left unspecified.
        if (DateTime.TryParseExact(value.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
            return d;
        if (DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            return d;
        return null;
    }

    private static ShippingLabelKind ParseKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return ShippingLabelKind.Unknown;
        // Everything except letters is removed, so the schema values "forwarder_intake" and
        // "carrier_original" become "forwarderintake" and "carrieroriginal".
        var k = Regex.Replace(kind.ToLowerInvariant(), @"[^a-z]", string.Empty);
        if (k.Contains("forwarder") || k.Contains("intake")) return ShippingLabelKind.ForwarderIntake;
        if (k.Contains("carrier") || k.Contains("original")) return ShippingLabelKind.CarrierOriginal;
        return ShippingLabelKind.Unknown;
    }

    private static string? Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Runs of whitespace, including line breaks from multi-line labels, collapse to one space.
        // A value that ends up blank becomes null.
        var s = Regex.Replace(value.Replace('\n', ' '), @"\s+", " ").Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }

    private static string? JoinNotes(params string?[] notes)
    {
        // Blank notes are dropped and the rest are joined with a space. When all notes are blank,
        // the result is null.
        var parts = Array.FindAll(notes, n => !string.IsNullOrWhiteSpace(n));
        return parts.Length == 0 ? null : string.Join(" ", parts);
    }
}
