/*
 * Credit type: interest-free months or financed.
 */
namespace Brimezo.Shared.Models.Ordenes;

public enum TipodeCredito
{
    MesesSinIntereses,
    Financiado
}
