/*
 * Where a lead came from; Otro is 0, so an unset source reads as Otro.
 */
namespace Brimezo.Shared.Models.Crm;

public enum FuenteLead
{
    Otro,
    Referido,
    SitioWeb,
    WhatsApp,
    Telefono,
    RedesSociales,
    Visita
}
