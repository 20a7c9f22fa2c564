/*
 * Requests and views for table service in a restaurant: permissions and branding for the current
 * tenant, opening tables and accounts, sending order tickets, changing line states, closing
 * service and charging an account in one step. Input limits are data annotations that apply only
 * when the request is validated. Line changes, closing and charging all carry an OperacionId and a
 * Version alongside their data.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.DTOs
{
    /// <summary>Acciones permitidas del usuario actual dentro del inquilino seleccionado.</summary>
    public class RestaurantePermisosDTO
    {
        /// <summary>
        /// Every flag defaults to false, so an action is allowed only when explicitly set.
        /// </summary>
        public bool AdministrarMesas { get; set; }
        public bool TomarPedidos { get; set; }
        public bool Preparar { get; set; }
        public bool Entregar { get; set; }
        public bool Cancelar { get; set; }
        public bool CerrarServicio { get; set; }
        public bool VerHistorial { get; set; }
    }

    /// <summary>Identidad visual del restaurante.</summary>
    public class RestauranteIdentidadDTO
    {
        public string? Nombre { get; set; }
        public string? LogoDataUrl { get; set; }
    }

    /// <summary>Alta de mesa.</summary>
    public class CrearMesaRequest
    {
        public Guid Id { get; set; }

        /// <summary>Nombre visible o número de mesa, por ejemplo "4" o "Barra 2".</summary>
        [Required, StringLength(60)]
        public string Nombre { get; set; } = null!;

        /// <summary>
        /// Defaults to "Principal" when not sent, but Required and StringLength still reject an
        /// empty value or one over 60 characters.
        /// </summary>
        [Required, StringLength(60)]
        public string Salon { get; set; } = "Principal";
    }

    /// <summary>Apertura de servicio para una mesa.</summary>
    public class AbrirCuentaRequest
    {
        public Guid Id { get; set; }
        public Guid MesaId { get; set; }

        /// <summary>Número de personas sentadas en la mesa.</summary>
        [Range(1, 50)]
        public int Comensales { get; set; } = 1;
    }

    /// <summary>Renglón capturado para una comanda.</summary>
    public class NuevaLineaComanda
    {
        public Guid ProductoId { get; set; }
        public EstacionRestaurante Estacion { get; set; }

        /// <summary>
        /// The default of 1 means a line sent without Cantidad counts as one unit; Range rejects 0
        /// or anything above 99.
        /// </summary>
        [Range(1, 99)]
        public int Cantidad { get; set; } = 1;

        [StringLength(300)]
        public string? Notas { get; set; }
    }

    public class EnviarComandaRequest
    {
        public Guid Id { get; set; }
        public Guid CuentaId { get; set; }

        /// <summary>
        /// Required rejects a null list, MinLength(1) an empty one and MaxLength(100) one with more
        /// than 100 lines.
        /// </summary>
        [Required, MinLength(1), MaxLength(100)]
        public List<NuevaLineaComanda> Lineas { get; set; } = new();
    }

    /// <summary>Cambia el estado de una línea existente.</summary>
    public class CambiarLineaRequest
    {
        /// <summary>
        /// Same OperacionId and Version pair as in CerrarServicioRequest and
        /// CobrarRestauranteRequest.
        /// </summary>
        public Guid OperacionId { get; set; }
        public Guid Version { get; set; }
        public EstadoLineaComanda Estado { get; set; }

        [StringLength(300)]
        public string? Motivo { get; set; }
    }

    public class CerrarServicioRequest
    {
        public Guid OperacionId { get; set; }
        public Guid Version { get; set; }
    }

    /// <summary>
    /// Liquida una cuenta en una sola operación.
    /// </summary>
    public class CobrarRestauranteRequest
    {
        public Guid OperacionId { get; set; }
        public Guid Version { get; set; }
        public Guid ClienteId { get; set; }
        public Guid CuentaDestinoId { get; set; }
        public Guid FormaPagoId { get; set; }
        /// <summary>
        /// No attribute bounds TotalEsperado or Recibido, so zero or negative amounts pass
        /// annotation validation.
        /// </summary>
        public decimal TotalEsperado { get; set; }
        public decimal Recibido { get; set; }

        [StringLength(100)]
        public string? Referencia { get; set; }
    }

    /// <summary>
    /// One selectable option, used in OpcionesCobroRestauranteDTO for clients, accounts and payment
    /// methods; its Id is a Guid like ClienteId, CuentaDestinoId and FormaPagoId.
    /// </summary>
    public class OpcionCobroDTO
    {
        public Guid Id { get; set; }
        public string? Nombre { get; set; }
        public string? Clave { get; set; }

        // El servicio de cobro arma cada opción con su constructor.
        /// <summary>Texto corto que se guarda con el cobro (el nombre de la caja o de la forma de pago).</summary>
        public string? Descripcion { get; set; }
        /// <summary>En cuentas, la caja de efectivo local; en formas de pago, la clave 28.</summary>
        public bool Marca { get; set; }

        public OpcionCobroDTO() { }

        public OpcionCobroDTO(Guid id, string? nombre, string? descripcion, bool marca)
        {
            Id = id;
            Nombre = nombre;
            Descripcion = descripcion;
            Marca = marca;
        }
    }

    public class OpcionesCobroRestauranteDTO
    {
        public List<OpcionCobroDTO> Clientes { get; set; } = new();
        public List<OpcionCobroDTO> Cuentas { get; set; } = new();
        public List<OpcionCobroDTO> Formas { get; set; } = new();

        // Las cuentas en MXN activas y las formas de pago admitidas, como las llena el servicio de cobro.
        public List<OpcionCobroDTO> CuentasBancarias { get; set; } = new();
        public List<OpcionCobroDTO> FormasdePago { get; set; } = new();
    }

    /// <summary>Cobro ya cerrado, consultable para impresión.</summary>
    public class CobroRestauranteDTO
    {
        public Guid OrdenId { get; set; }
        public Guid PagoId { get; set; }
        public int FolioOrden { get; set; }
        public int FolioPago { get; set; }
        public decimal Total { get; set; }
        public decimal Recibido { get; set; }
        public decimal Cambio { get; set; }
        public string? FormaPago { get; set; }
        public string? Referencia { get; set; }
        /// <summary>
        /// The Utc suffix is only a name; DateTime does not enforce the kind, so whoever fills it
        /// must store UTC.
        /// </summary>
        public DateTime CreadoUtc { get; set; }
    }
}
