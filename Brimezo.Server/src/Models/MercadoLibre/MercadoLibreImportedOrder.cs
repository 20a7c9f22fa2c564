/*
 * Stores one imported MercadoLibre order per tenant and external order ID, keeping the full API
 * response as raw JSON together with its creation, import and update times.
 */
using System;

namespace Brimezo.Server.Models.MercadoLibre
{
    /// <summary>
    /// Orden cruda de MercadoLibre, ya con el JSON consolidado devuelto por la API.
    /// Llave compuesta: (InquilinoId, ExternalOrderId).
    /// </summary>
    public class MercadoLibreImportedOrder
    {
        public Guid InquilinoId { get; set; }
        public long SellerId { get; set; }
        public long ExternalOrderId { get; set; }
        public DateTime DateCreatedUtc { get; set; }
        public DateTime ImportedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }
        public string OrderJson { get; set; }
    }
}
