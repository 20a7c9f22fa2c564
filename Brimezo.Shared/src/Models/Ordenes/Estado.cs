/*
 * Order status shared by sales and purchases, covering sending, receipt, acceptance, transit and
 * payment; Enviada is 0.
 */
namespace Brimezo.Shared.Models.Ordenes
{
    public enum Estado
    {
        Enviada,
        Recibida,
        Cancelada,
        Aceptada,
        EsperaDePagos,

        PendienteEnviar,

        EntregadaCliente,

        PendienteRecibir,
        RecibidaProveedor,
        Transito,
        Pagada
    }
}
