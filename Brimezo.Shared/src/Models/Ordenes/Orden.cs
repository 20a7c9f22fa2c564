/*
 * Holds a quote or order, for sale or purchase, with its cart, customer, payments, fulfilment
 * state and purchasing state. Most money and status values are computed on read: Total comes from
 * the Carrito, AdeudoPendiente subtracts this order's DetallePago amounts from Total, and
 * OrdenPagada tests that balance. Estado and Modalidad classify the record from Cancelada,
 * Aceptada, EsBorrador and whether the Cliente is a customer or a supplier. These values depend on
 * the navigation properties being loaded, so a record read without Carrito or ListaDePagos reports
 * a zero total or an unreduced balance.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sat;
namespace Brimezo.Shared.Models.Ordenes
{
    public class Orden
    {
        public Guid OrdenId { get; set; }
        public Guid InquilinoId { get; set; }
        public DateTime? FechaCreacion { get; set; }
        public DateTime? FechaModificacion { get; set; }
        public string Comentario { get; set; }
        public bool EsBorrador { get; set; }
        public string CreadoPorId { get; set; }
        public bool Cancelada { get; set; } = false;
        public string? MotivoCancelacion { get; set; }

        public decimal CostodeEnvio { get; set; }


        /// <summary>
        /// Converts the cart total to double. With no Carrito loaded the order reports 0, so an
        /// accepted order with no payments loaded also owes 0.
        /// </summary>
        public double Total
        {
            get
            {
                double totalGeneral = 0;
                if (Carrito is null)
                    return totalGeneral;
                return Convert.ToDouble(Carrito.Total);
            }
        }

        #region Anterior 

        /// <summary>
        /// Checks in a fixed order. Cancelada wins first. An accepted order is then EsperaDePagos,
        /// or Aceptada while it is still a draft. A record that is not accepted is Enviada when the
        /// Cliente is a customer and Recibida otherwise; that last branch reads
        /// Cliente.ClienteProveedor, so the Cliente must be loaded.
        /// </summary>
        public Estado Estado
        {
            get
            {
                if (Cancelada)
                    return Estado.Cancelada;

                if (Aceptada)
                    if (!EsBorrador)
                        return Estado.EsperaDePagos;
                    else
                        return Estado.Aceptada;
                else
                {
                    if (Cliente.ClienteProveedor == ClienteProveedor.Cliente)
                        return Estado.Enviada;
                    else
                        return Estado.Recibida;
                }

            }
        }



        #endregion Anterior

        public EstadoCumplimientoOrden EstadoCumplimiento { get; set; }
        public EstadoCompraOrden EstadoCompra { get; set; }
        public EstadoFinancieroCompra EstadoFinancieroCompra { get; set; }
        public DateTime? FechaEnvio { get; set; }
        public DateTime? FechaEntregaReal { get; set; }
        public DateTime? FechaConfirmacionProveedor { get; set; }
        public DateTime? FechaRecepcionCompleta { get; set; }
        /// <summary>
        /// [Timestamp] marks RowVersion as the row-version concurrency token, so saving over a
        /// stale copy of the order fails instead of overwriting newer data.
        /// </summary>
        [Timestamp] public byte[]? RowVersion { get; set; }
        public int FolioCotizacion { get; set; }
        public DateTime? FechaCotizacion { get; set; }
        public DateTime? FechaVencimiento { get; set; }
        public int DiasHabilesdeEntrega { get; set; }
        /// <summary>
        /// Saldo is stored, while AdeudoPendiente below is computed on every read and does not look
        /// at Saldo.
        /// </summary>
        public double Saldo { get; set; }

        public bool Aceptada { get; set; }
        public int FolioOrden { get; set; }
        public DateTime? FechaOrden { get; set; }
        public DateTime? FechaEntrega { get; set; }
        public DateTime? FechaAutorizacion { get; set; }
        public Guid? CompradorId { get; set; }
        public bool Conciliada { get; set; } = false;

        /// <summary>
        /// True when the balance is zero or below. Overpaid orders count as paid, and so do
        /// cancelled and non-accepted orders, because AdeudoPendiente returns 0 for both.
        /// </summary>
        public bool OrdenPagada
        {
            get
            {
                if (AdeudoPendiente <= 0)
                    return true;
                else
                    return false;
            }
        }

        public List<DetallePago>? ListaDePagos { get; set; }

        /// <summary>
        /// Formula para calcular el monto pendiente de pago en una orden
        /// </summary>

        public decimal AdeudoPendiente
        {
            // Cancelled and non-accepted orders owe nothing. For an accepted order, only
            // DetallePago rows whose OrdenId matches this order are summed, so other orders' lines
            // in the list do not change the result; a null list means no payments. Example: Total
            // 1000, with lines of 400 and 250 for this order and 100 for another, gives 350.
            // Payments above Total give a negative balance.
            get
            {
                if (Cancelada)
                    return 0;

                decimal pagosAcumulados = 0;
                if (Aceptada)
                {
                    if (ListaDePagos == null)
                        return Convert.ToDecimal(this.Total);
                    foreach (var pago in ListaDePagos)
                    {
                        if (pago.OrdenId == OrdenId)
                        {
                            pagosAcumulados += pago.ImportePagado;
                        }
                    }
                    return Convert.ToDecimal(this.Total) - pagosAcumulados;
                }
                else
                {
                    return 0;
                }
            }
        }
        public Guid CarritoId { get; set; }
        public Guid ClienteId { get; set; }
        public Guid? DireccionId { get; set; }
        public Guid? ContactoId { get; set; }
        public Guid MetododePagoId { get; set; }
        public Guid? FacturaId { get; set; }
        public string? FacturaFolio { get; set; }

        /// <summary>
        /// Todos los folios timbrados de la orden (principal + complementos).
        /// </summary>

        [NotMapped]
        public List<string>? FoliosFacturas { get; set; }
        [NotMapped]
        public List<string>? FoliosFacturasCanceladas { get; set; }
        [NotMapped]
        public List<string>? FoliosFacturasPrueba { get; set; }
        public DateTime? FechaAceptada { get; set; }
        public string? ComentariosComprador { get; set; }
        public bool ServicioAutomatico { get; set; }
        public Guid? EmpleadoId { get; set; }

        public Guid? OportunidadId { get; set; }

        /// <summary>
        /// Propiedades de navegación de la base de datos
        /// </summary>
        public virtual Carrito Carrito { get; set; }
        public virtual Cliente Cliente { get; set; }
        public virtual Direccion Direccion { get; set; }
        public virtual Contacto Contacto { get; set; }
        public virtual Contacto Comprador { get; set; }
        public virtual MetododePago MetododePago { get; set; }
        public virtual Empleado EmpleadoCobro { get; set; }


        /// <summary>
        /// With no Cliente loaded it falls back to CotizacionVenta. Otherwise the customer/supplier
        /// flag chooses sale or purchase, and Aceptada chooses order or quote; for example, an
        /// accepted supplier record is OrdenDeCompra.
        /// </summary>
        public virtual ModalidaddeEstado Modalidad
        {
            get
            {
                if (Cliente == null)
                    return ModalidaddeEstado.CotizacionVenta;

                if (Cliente.ClienteProveedor == ClienteProveedor.Cliente)
                {
                    if (Aceptada)
                        return ModalidaddeEstado.OrdenDeVenta;
                    else
                        return ModalidaddeEstado.CotizacionVenta;
                }
                else
                {
                    if (Aceptada)
                        return ModalidaddeEstado.OrdenDeCompra;
                    else
                        return ModalidaddeEstado.CotizacionCompra;
                }
            }
        }

        public List<DetalleDeTransaccionArticulos>? ListaTransaccionesArticulos { get; set; }

        /// <summary>
        /// Colección de navegación: Relación uno a muchos
        /// </summary>
        public virtual List<EventoOrden> Eventos { get; set; } = new();
        public virtual List<EventoCompraOrden> EventosCompra { get; set; } = new();
        public virtual List<FacturaProveedorOrden> FacturasProveedor { get; set; } = new();

        /// <summary>
        /// Propiedades de navegación de la base de datos
        /// </summary>
        public virtual ConciliacionCompra ConciliacionCompra { get; set; }
        public virtual List<ContratoOrden> Contratos { get; set; } = new();
        public virtual List<ReservaInventarioOrden> ReservasInventario { get; set; } = new();
        public virtual List<EnvioOrden> Envios { get; set; } = new();
    }
}
