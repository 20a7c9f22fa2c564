/*
 * How a customer's orders are billed: always stamp with the customer's default CFDI use, ask for
 * G01/G03 at stamping time, or handle them as sale notes with stamping blocked.
 */
namespace Brimezo.Shared.Models.ClienteModel
{
    public enum ModalidadFacturacionCliente
    {
        SiempreFacturar,
        PreguntarUsoCfdi,
        NotaDeVenta
    }
}
