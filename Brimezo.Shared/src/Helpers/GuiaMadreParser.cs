/*
 * Turns the vision model's raw waybill reading into a GuiaMadre. Text is cleaned, codes that
 * should be numeric keep only their digits, branch codes and dates are validated, and numbers are
 * copied as given. After the fields are filled, Normalize runs three checks in order: branch
 * prefix, money totals and piece weights. Each check appends messages to Advertencias instead of
 * throwing. A null input still yields a GuiaMadre carrying a single warning, so callers always get
 * an object back.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Brimezo.Shared.DTOs;

namespace Brimezo.Shared.Helpers;

/// <summary>
/// Normaliza la respuesta cruda del VLM (<see cref="GuiaMadreRaw"/>) a un
/// <see cref="GuiaMadre"/> limpio: recorta texto, deja los numeros sin basura,
/// y valida que los importes cuadren (flete + servicios + seguro = subtotal,
/// subtotal + IVA - retenido = total).
/// </summary>
public static class GuiaMadreParser
{
    const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    /// <summary>
    /// A branch code is the whole string of three letters followed by two digits, e.g. ABC12.
    /// </summary>
    static readonly Regex Sucursal = new("^[A-Z]{3}\\d{2}$", Opts);
    static readonly Regex Tarifa = new("\\bT\\d+\\b", Opts);
    static readonly Regex CodigoPostal = new("\\b(\\d{5})\\b", Opts);
    /// <summary>
    /// Day-first and ISO forms; a single-digit day or month is accepted only through d/M/yyyy.
    /// </summary>
    static readonly string[] FormatosFecha = { "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" };

    /// <summary>
    /// Differences of up to one cent are treated as rounding and raise no warning.
    /// </summary>
    static readonly decimal Tolerancia = 0.01m;

    public static GuiaMadre Normalize(GuiaMadreRaw? raw)
    {
        var guia = new GuiaMadre();
        if (raw == null) { guia.Advertencias.Add("El modelo no devolvio datos de la guia."); return guia; }

        guia.Carrier = Limpiar(raw.Carrier);
        guia.NumeroGuia = Limpiar(raw.WaybillNumber);
        guia.CodigoRastreo = SoloDigitos(raw.TrackingBarcode);
        guia.SucursalOrigen = NormalizarSucursal(raw.OriginBranch);
        guia.SucursalDestino = NormalizarSucursal(raw.DestinationBranch);
        guia.Ruta = Limpiar(raw.Route);
        guia.Fecha = ParseFecha(raw.IssueDate);
        guia.FechaEstimadaEntrega = ParseFecha(raw.EstimatedDeliveryDate);
        guia.Referencia = Limpiar(raw.Reference);

        guia.RemitenteCuenta = Limpiar(raw.SenderAccount);
        guia.RemitenteNombre = Limpiar(raw.SenderName);
        guia.RemitenteDireccion = Limpiar(raw.SenderAddress);

        guia.DestinatarioCuenta = Limpiar(raw.RecipientAccount);
        guia.DestinatarioNombre = Limpiar(raw.RecipientName);
        guia.DestinatarioDireccion = Limpiar(raw.RecipientAddress);
        guia.DestinatarioTelefono = Limpiar(raw.RecipientPhone);

        // Weights and amounts are copied unchanged; only the checks below look at them.
        guia.PesoKg = raw.WeightKg;
        guia.VolumenM3 = raw.VolumeM3;
        guia.ValorDeclarado = raw.DeclaredValue;
        guia.PolizaSeguro = SoloDigitos(raw.InsurancePolicy);

        guia.Flete = raw.Freight;
        guia.Servicios = raw.Services;
        guia.Seguro = raw.Insurance;
        guia.Subtotal = raw.Subtotal;
        guia.Iva = raw.Vat;
        guia.IvaRetenido = raw.VatWithheld;
        guia.Total = raw.Total;

        guia.Notas = Limpiar(raw.Notes);

        // A missing list becomes empty and null entries are dropped, so ValidarPesos can count
        // pieces without null checks.
        guia.Piezas = (raw.Pieces ?? new()).Where(p => p != null).Select(p => new PiezaEmbarque
        {
            Cantidad = p.Quantity,
            Descripcion = Limpiar(p.Description),
            Contenido = Limpiar(p.Contents),
            PesoKg = p.WeightKg,
            Tarifa = ExtraerTarifa(p.Rate)
        }).ToList();

        ValidarCoherenciaSucursal(guia);
        // ImportesCuadran is true only when every amount both sums need is present and both sums
        // match.
        guia.ImportesCuadran = ValidarImportes(guia);
        ValidarPesos(guia);
        return guia;
    }

    /// <summary>
    /// Comprueba que flete + servicios + seguro = subtotal y subtotal + IVA - retenido = total.
    /// Devuelve false y llena <see cref="GuiaMadre.Advertencias"/> si no cuadra.
    /// </summary>
    public static bool ValidarImportes(GuiaMadre g)
    {
        var ok = true;
        // If freight, services, insurance or subtotal is missing, the result is false without a
        // warning, since the sum cannot be checked.
        if (g.Flete.HasValue && g.Servicios.HasValue && g.Seguro.HasValue && g.Subtotal.HasValue)
        {
            var sumaSubtotal = g.Flete.Value + g.Servicios.Value + g.Seguro.Value;
            if (Math.Abs(sumaSubtotal - g.Subtotal.Value) > Tolerancia)
            {
                g.Advertencias.Add($"El subtotal no cuadra: flete+servicios+seguro = {sumaSubtotal:0.00} pero dice {g.Subtotal:0.00}.");
                ok = false;
            }
        }
        else ok = false;

        if (g.Subtotal.HasValue && g.Iva.HasValue && g.Total.HasValue)
        {
            // A missing withheld VAT counts as zero. Example: subtotal 125.00 plus VAT 20.00 minus
            // withheld 5.00 gives 140.00, so a total of 140.004 passes and 140.02 warns.
            var sumaTotal = g.Subtotal.Value + g.Iva.Value - (g.IvaRetenido ?? 0);
            if (Math.Abs(sumaTotal - g.Total.Value) > Tolerancia)
            {
                g.Advertencias.Add($"El total no cuadra: subtotal+IVA-retenido = {sumaTotal:0.00} pero dice {g.Total:0.00}.");
                ok = false;
            }
        }
        else ok = false;

        return ok;
    }

    static void ValidarPesos(GuiaMadre g)
    {
        // Skipped when the waybill weight is missing, there are no pieces, or any piece lacks a
        // weight, because a partial sum would always look short.
        if (!g.PesoKg.HasValue || g.Piezas.Count == 0) return;
        var pesos = g.Piezas.Where(p => p.PesoKg.HasValue).ToList();
        if (pesos.Count < g.Piezas.Count) return;
        var suma = pesos.Sum(p => p.PesoKg!.Value);
        if (Math.Abs(suma - g.PesoKg.Value) > Tolerancia)
            g.Advertencias.Add($"Los pesos por pieza suman {suma:0.00} kg pero la guia declara {g.PesoKg:0.00} kg.");
    }

    /// <summary>El numero de guia DTDC empieza con la sucursal que la emitio.</summary>
    internal static void ValidarCoherenciaSucursal(GuiaMadre g)
    {
        if (string.IsNullOrEmpty(g.NumeroGuia) || string.IsNullOrEmpty(g.SucursalOrigen)) return;
        // Compared without regard to case, so a waybill number starting with abc12 matches branch
        // ABC12.
        if (!g.NumeroGuia.StartsWith(g.SucursalOrigen, StringComparison.OrdinalIgnoreCase))
            g.Advertencias.Add($"El numero de guia ({g.NumeroGuia}) no empieza con la sucursal origen ({g.SucursalOrigen}).");
    }

    /// <summary>CP de 5 digitos dentro de una direccion: "MAZATLAN SIN. 82126".</summary>
    internal static string? ExtraerCp(string? direccion)
    {
        if (string.IsNullOrWhiteSpace(direccion)) return null;
        var m = CodigoPostal.Match(direccion);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>"T30" desde "T30    MAZC OC".</summary>
    internal static string? ExtraerTarifa(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        var m = Tarifa.Match(valor);
        // Returns the first T-plus-digits token, upper-cased; when none is found, the whole
        // cleaned text is kept rather than dropped.
        return m.Success ? m.Value.ToUpperInvariant() : Limpiar(valor);
    }

    internal static string? NormalizarSucursal(string? valor)
    {
        var s = Limpiar(valor);
        if (string.IsNullOrEmpty(s)) return null;
        // Inner spaces are removed before matching, so "abc 12" becomes ABC12; anything that still
        // fails the pattern yields null.
        s = s.ToUpperInvariant().Replace(" ", string.Empty);
        return Sucursal.IsMatch(s) ? s : null;
    }

    /// <summary>dd/MM/yyyy o yyyy-MM-dd → DateTime. Formato mexicano.</summary>
    public static DateTime? ParseFecha(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        // Invariant culture and exact formats; an unrecognised shape returns null rather than a
        // guessed date.
        return DateTime.TryParseExact(valor.Trim(), FormatosFecha,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha) ? fecha : null;
    }

    static string? SoloDigitos(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        // Strips every non-digit, so "No. 12-34" becomes 1234; text with no digits yields null.
        var solo = Regex.Replace(valor, "[^0-9]", string.Empty);
        return string.IsNullOrEmpty(solo) ? null : solo;
    }

    static string? Limpiar(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return null;
        // Collapses line breaks and runs of whitespace into single spaces, so " A\n  B " becomes
        // "A B".
        var s = Regex.Replace(valor.Replace('\n', ' '), "\\s+", " ").Trim();
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
