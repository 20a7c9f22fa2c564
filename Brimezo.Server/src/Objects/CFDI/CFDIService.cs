/*
 * Looks up invoice metadata by ComprobanteId. Exists checks whether a row is there, and the other
 * two read the first matching row, where First throws InvalidOperationException if there is none.
 */
using System;
using MongoDB.Driver;
using Microsoft.AspNetCore.Http;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Nomina;
using System.Xml.Serialization;

namespace Brimezo.Server.Objects.CFDI
{
    public class CFDIService : ICFDIService
    {
        readonly ApplicationDbContext context;
        MongoDbContext db = new();

        public CFDIService(ApplicationDbContext context)
        {
            this.context = context;
        }
        public bool Exists(Guid FacturaId)
        {
            return this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).Any();
        }
        public Guid GetOrdenId(Guid FacturaId)
        {
            // Prefers the sales order. When OrdenVentaId is Guid.Empty, it queries again and
            // returns OrdenCompraId, which may itself be empty.
            var ordenventa = this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First().OrdenVentaId ?? Guid.Empty;
            if (ordenventa != Guid.Empty) return ordenventa;
            return this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First().OrdenCompraId ?? Guid.Empty;
        }
        /// <summary>
        /// Genera el registro de metadatos (índice en SQL) de un CFDI 3.3 guardado en MongoDB
        /// y devuelve la orden ligada; un CFDI nuevo aún no tiene orden, así que da Guid.Empty.
        /// Si el XML no está en MongoDB no genera nada.
        /// </summary>
        public Guid GenerateOrder(Guid FacturaId)
        {
            if (!Exists(FacturaId))
            {
                var uuid = FacturaId.ToString();
                var c = db.XMLs.Find(x => x.Complemento.TimbreFiscalDigital.UUID.ToLower().Contains(uuid)).FirstOrDefault();
                if (c == null) return Guid.Empty;
                this.context.CFDImetadata.Add(new CFDImetadata
                {
                    ComprobanteId = FacturaId,
                    TipoDeComprobante = c.TipoDeComprobante.ToString(),
                    VersionCFDI = string.IsNullOrWhiteSpace(c.Version) ? "33" : c.Version.Replace(".", string.Empty),
                    RFCEmisor = c.Emisor?.Rfc,
                    RFCReceptor = c.Receptor?.Rfc,
                    FechaEmision = c.Fecha,
                    Serie = c.Serie,
                    Folio = c.Folio,
                    Total = c.Total,
                    Moneda = c.Moneda,
                    MetodoPago = c.MetodoPago,
                    Cancelada = false
                });
                this.context.SaveChanges();
            }
            return GetOrdenId(FacturaId);
        }
        public CFDImetadata GetMetadata(Guid FacturaId)
        {
            return this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First();
        }
    }
}
