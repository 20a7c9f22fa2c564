/*
 * Kind of file a tenant stores as an InquilinoAsset: the CSD certificate and private key used to
 * sign CFDI, the main logo and the logo printed on tickets.
 */
namespace Brimezo.Shared.Models.Configuraciones;

public enum TipoActivo
{
    CertificadoCsd,
    LlavePrivadaCsd,
    Logotipo,
    LogoTicket
}
