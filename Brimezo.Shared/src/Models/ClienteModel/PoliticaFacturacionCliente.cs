/*
 * Decides which CFDI usage code an invoice gets for a client based on the client's billing mode,
 * and refuses to invoice clients set up for sale notes.
 */
namespace Brimezo.Shared.Models.ClienteModel;

public static class PoliticaFacturacionCliente
{
    public const string AdquisicionMercancias = "G01";
    public const string GastosGeneral = "G03";

    /// <summary>
    /// A client in prompting mode must pick G01 or G03, with case and surrounding spaces ignored.
    /// Every other mode except sale notes uses the client's default code and fails when it is
    /// blank. Example: PreguntarUsoCfdi with " g03 " returns "G03".
    /// </summary>
    public static string ResolverUsoCfdi(
        ModalidadFacturacionCliente modalidad,
        string? usoPredeterminado,
        string? usoSeleccionado)
    {
        if (modalidad == ModalidadFacturacionCliente.NotaDeVenta)
            throw new InvalidOperationException("Este cliente está configurado para nota de venta y no permite timbrar una factura.");

        if (modalidad == ModalidadFacturacionCliente.PreguntarUsoCfdi)
        {
            var seleccionado = Normalizar(usoSeleccionado);
            if (seleccionado != AdquisicionMercancias && seleccionado != GastosGeneral)
                throw new InvalidOperationException("Seleccione G01 - Adquisición de mercancías o G03 - Gastos en general.");
            return seleccionado;
        }

        var predeterminado = Normalizar(usoPredeterminado);
        return string.IsNullOrWhiteSpace(predeterminado)
            ? throw new InvalidOperationException("El cliente requiere factura, pero no tiene configurado un uso CFDI predeterminado.")
            : predeterminado;
    }

    /// <summary>
    /// Returns true only for G01 or G03 after normalising; null or blank input gives false.
    /// </summary>
    public static bool EsUsoPreguntable(string? usoCfdi)
    {
        var normalizado = Normalizar(usoCfdi);
        return normalizado == AdquisicionMercancias || normalizado == GastosGeneral;
    }

    private static string? Normalizar(string? valor)
    {
        return string.IsNullOrWhiteSpace(valor) ? null : valor.Trim().ToUpperInvariant();
    }
}
