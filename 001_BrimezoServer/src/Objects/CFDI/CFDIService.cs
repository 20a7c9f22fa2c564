/*
 * Looks up invoice metadata by ComprobanteId. Exists checks whether a row is there, and the other
 * two read the first matching row, where First throws InvalidOperationException if there is none.
 */
using System;
using Microsoft.AspNetCore.Http;
using Brimezo.Server.Cache;
using Brimezo.Server.Contexts;
using Brimezo.Server.Etl;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.General;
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
            var ordenventa = this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First().OrdenVentaId;
            if (ordenventa != Guid.Empty) return ordenventa;
            return this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First().OrdenCompraId;
        }
        public CFDImetadata GetMetadata(Guid FacturaId)
        {
            return this.context.CFDImetadata.Where(x => x.ComprobanteId == FacturaId).First();
        }
    }
}
