/*
 * Checks tracking-number check digits: the result is true or false when a carrier's format applies
 * and null when none does.
 */
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Helpers;

namespace Brimezo.Tests.Shared;

public class TrackingChecksumTests
{
    [Fact]
    public void Ups_valida_digito_despues_de_normalizar()
    {
        // Lower case, spaces and hyphens are normalized, and with an unknown carrier the 1Z format
        // is still recognized. Changing the last digit fails.
        Assert.True(TrackingChecksum.EsValido("1z 999-aa1 012 345 678 4", ShippingCarrier.Unknown));
        Assert.False(TrackingChecksum.EsValido("1Z999AA10123456785", ShippingCarrier.UPS));
    }

    [Fact]
    public void FedEx_doce_digitos_y_transportista_contrario_da_null()
    {
        Assert.True(TrackingChecksum.EsValido("123456789012", ShippingCarrier.FedEx));
        Assert.False(TrackingChecksum.EsValido("123456789013", ShippingCarrier.Unknown));
        // A number in another carrier's format than the one given yields null, and so does input
        // with nothing left after normalizing.
        Assert.Null(TrackingChecksum.EsValido("123456789012", ShippingCarrier.UPS));
        Assert.Null(TrackingChecksum.EsValido("1Z999AA10123456784", ShippingCarrier.FedEx));
        Assert.Null(TrackingChecksum.EsValido("--", ShippingCarrier.Unknown));
    }
}
