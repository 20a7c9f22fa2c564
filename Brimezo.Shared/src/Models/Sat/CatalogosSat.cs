/*
 * The smaller SAT catalogues (tables Aduana, Caducidadfolios, Codigopostal, Numpedimentoaduana,
 * Pais, Patenteaduanal, Tasaocuota, Tipodecomprobante, Tipofactor, Tiporelacion): each row is a
 * SAT key with its description. Tasaocuota also holds the tax key and the maximum rate that
 * ImpuestoController checks a federal Impuesto against.
 */
namespace Brimezo.Shared.Models.Sat
{
    /// <summary>
    /// Clave and Descripcion are both nullable, so a row can be stored without either, and readers
    /// of this table must allow for null.
    /// </summary>
    public class Aduana
    {
        public Guid AduanaId { get; set; }
        /// <summary>
        /// Kept as a string rather than a number, so keys with leading zeros keep them as written.
        /// </summary>
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    public class Caducidadfolios
    {
        public Guid CaducidadfoliosId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    /// <summary>
    /// Unlike the other catalogues here it has no Descripcion: a postal code is described by
    /// Estado, Municipio and Localidad, and any of them may be null.
    /// </summary>
    public class Codigopostal
    {
        public Guid CodigopostalId { get; set; }
        public string? Clave { get; set; }
        public string? Estado { get; set; }
        public string? Municipio { get; set; }
        public string? Localidad { get; set; }
    }

    public class Numpedimentoaduana
    {
        public Guid NumpedimentoaduanaId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    public class Pais
    {
        public Guid PaisId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    public class Patenteaduanal
    {
        public Guid PatenteaduanalId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    /// <summary>
    /// RangoOfijo and Factor are held as text, while ValorMinimo and ValorMaximo are non-nullable
    /// decimals, so a row that never sets a bound reads it as 0 rather than as missing.
    /// </summary>
    public class Tasaocuota
    {
        public Guid TasaocuotaId { get; set; }
        public string? ClaveImpuesto { get; set; }
        public string? Descripcion { get; set; }
        public string? RangoOfijo { get; set; }
        public string? Factor { get; set; }
        public decimal ValorMinimo { get; set; }
        public decimal ValorMaximo { get; set; }
    }

    public class Tipodecomprobante
    {
        public Guid TipodecomprobanteId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }

    /// <summary>
    /// Holds only a Clave, with no description column.
    /// </summary>
    public class Tipofactor
    {
        public Guid TipofactorId { get; set; }
        public string? Clave { get; set; }
    }

    public class Tiporelacion
    {
        public Guid TiporelacionId { get; set; }
        public string? Clave { get; set; }
        public string? Descripcion { get; set; }
    }
}
