/*
 * Holds one bank statement line as it was imported, along with the values the rules engine pulled
 * out of its concept text and the links that record how it was reconciled. Each row belongs to one
 * tenant and one statement import. The reconciliation links (payment, ledger account, journal
 * entry) are all optional, and each pairs with a navigation property at the end of the class. The
 * line hash lets an import spot rows already stored from an earlier upload.
 */
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;

namespace Brimezo.Shared.Models.Conciliacion
{
    /// <summary>
    /// Un registro por cada renglon de movimiento detectado en un estado de cuenta.
    /// Es el puente entre lo que el banco dice que paso (datos crudos extraidos del
    /// PDF/XLS por los parsers) y lo que el sistema sabe (cobros/pagos/polizas ya
    /// registrados). Se concilia contra el Pago del sistema.
    /// </summary>
    public class MovimientoBancario
    {
        [Key] public Guid MovimientoBancarioId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ImportacionEstadoCuentaId { get; set; }
        /// <summary>
        /// Nullable, so a movement can be stored without a link to a bank account.
        /// </summary>
        public Guid? CuentasBancariasId { get; set; }

        // --- Datos crudos del banco ---
        [MaxLength(32)]  public string? NumeroMovimiento { get; set; }
        /// <summary>
        /// Not nullable, so every stored line carries a date.
        /// </summary>
        public DateTime Fecha { get; set; }
        public int CodigoTransaccion { get; set; }
        public string? Concepto { get; set; }   // texto crudo completo, se guarda igual que llego
        /// <summary>
        /// Both amounts are nullable and independent of each other, so nothing here forces exactly
        /// one to be set, and code reading a row has to allow for both being null.
        /// </summary>
        public decimal? Retiro { get; set; }    // egreso
        public decimal? Deposito { get; set; }  // ingreso
        public decimal? Saldo { get; set; }
        public bool EsCheque { get; set; }

        // --- Datos extraidos desde el Concepto por el motor de reglas ---
        // Pueden estar vacíos o incompletos segun lo que contenga cada tipo de movimiento.
        [MaxLength(16)]  public string? RfcDetectado { get; set; }
        public string? NombreDetectado { get; set; }
        [MaxLength(64)]  public string? CveRastreo { get; set; }          // traspasos y dispersiones
        [MaxLength(32)]  public string? Referencia { get; set; }
        public string? FoliosDetectados { get; set; }                     // "ins. No. 337 y 339" -> "337,339"
        [MaxLength(32)]  public string? CuentaContraparte { get; set; }
        public string? BancoContraparte { get; set; }

        // --- Estado conciliacion ---
        public EstadoMovimientoBancario Estado { get; set; }
        /// <summary>
        /// Stays null until the movement is matched to a system payment; the Pago navigation below
        /// resolves it.
        /// </summary>
        public Guid? PagoId { get; set; }
        public Guid? CuentaContableId { get; set; }   // si la contabilidad se registra directo sin pasar por pago u orden de cobro
        public Guid? PolizaContableId { get; set; }   // si auto-genero la poliza de ingreso/egreso -> para deshacer
        public string? MotivoIgnorado { get; set; }   // si alguna persona lo ignora con un motivo, para no re-aparecer sin explicación

        // --- Auditor (para regla categoria 3: conciliar y auto-crear) ---
        public DateTime? FechaConciliacion { get; set; }
        /// <summary>
        /// A string id, unlike the Guid keys used for the other links in this class.
        /// </summary>
        public string? ConciliadoPorUserId { get; set; }

        // --- Idempotencia ---
        // Hash SHA-256 de los datos crudos del movimiento (fecha + codigo + concepto + montos).
        // Sirve para detectar si el mismo renglon ya se extrajo de un estado de cuenta subido antes,
        // sin depender solamente de la huella del PDF completo (que cambia de byte en byte).
        [MaxLength(64)]  public string? HashMovimiento { get; set; }

        // Navegacion
        public virtual ImportacionEstadoCuenta? Importacion { get; set; }
        public virtual Models.Ordenes.Pago? Pago { get; set; }
        public virtual CuentasContables? CuentaContable { get; set; }
        public virtual PolizaContable? PolizaContable { get; set; }
    }
}
