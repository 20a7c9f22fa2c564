/*
 * Kind of document in an employee file, from birth certificate to social security number, with
 * Otro last as the catch-all.
 */
namespace Brimezo.Shared.Models.Nomina;

public enum TipoDocumentoEmpleado
{
    ActaNacimiento,
    CertificadoEstudios,
    ComprobanteDomicilio,
    Contrato,
    ConstanciaSituacionFiscal,
    Curp,
    EstadoCuentaBancario,
    IdentificacionBeneficiario,
    IdentificacionOficial,
    NumeroSeguridadSocial,
    Otro
}
