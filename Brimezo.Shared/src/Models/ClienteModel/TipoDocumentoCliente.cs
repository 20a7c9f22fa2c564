/*
 * Kind of document stored for a customer; CSF is the SAT tax status certificate (Constancia de
 * Situación Fiscal).
 */
namespace Brimezo.Shared.Models.ClienteModel
{
    public enum TipoDocumentoCliente
    {
        CSF
    }
}
