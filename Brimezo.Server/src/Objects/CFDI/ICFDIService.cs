/*
 * Looks up a CFDI by invoice id: existence, linked order id, order generation and metadata.
 */
using Brimezo.Shared.Models.CFDI;

namespace Brimezo.Server.Objects.CFDI
{
    public interface ICFDIService
    {
        bool Exists(Guid FacturaId);
        Guid GetOrdenId(Guid FacturaId);
        Guid GenerateOrder(Guid FacturaId);
        CFDImetadata GetMetadata(Guid FacturaId);
    }
}
