/*
 * Links between CFDI that replace one another (SAT relation type 04, "sustitución de los CFDI
 * previos"): the relation sent to the PAC when a document is re-issued, the two-way link kept in
 * CFDImetadata, and its removal when the replacing document is cancelled.
 */
namespace Brimezo.Shared.Models.CFDI
{
    public static class CFDILifecycle
    {
        public const string TipoRelacionSustitucion = "04";

        /// <summary>
        /// The CfdisRelacionados node of the stamping payload for a document that replaces
        /// <paramref name="uuidSustituido"/>.
        /// </summary>
        public static Dictionary<string, object> CrearRelacionSustitucionPac(Guid uuidSustituido)
        {
            return new Dictionary<string, object>
            {
                ["TipoRelacion"] = TipoRelacionSustitucion,
                ["UUID"] = new[] { uuidSustituido.ToString().ToUpperInvariant() }
            };
        }

        /// <summary>
        /// Records that <paramref name="nuevo"/> replaces <paramref name="sustituido"/> on both rows.
        /// </summary>
        public static void VincularSustitucion(CFDImetadata sustituido, CFDImetadata nuevo)
        {
            if (sustituido == null) throw new ArgumentNullException(nameof(sustituido));
            if (nuevo == null) throw new ArgumentNullException(nameof(nuevo));

            nuevo.SustituyeComprobanteId = sustituido.ComprobanteId;
            sustituido.SustituidoPorComprobanteId = nuevo.ComprobanteId;
        }

        /// <summary>
        /// When the replacing document <paramref name="cancelado"/> is cancelled, the replaced one
        /// no longer points at it as its substitute; the cancelled row keeps its history.
        /// </summary>
        public static void DesvincularSustitucionCancelada(CFDImetadata anterior, CFDImetadata cancelado)
        {
            if (anterior == null) throw new ArgumentNullException(nameof(anterior));
            if (cancelado == null) throw new ArgumentNullException(nameof(cancelado));

            if (anterior.SustituidoPorComprobanteId == cancelado.ComprobanteId)
                anterior.SustituidoPorComprobanteId = null;
        }
    }
}
