/*
 * Models a tenant's bank account linked to its bank, ledger account and currency, with its opening
 * balance, last reconciliation, closing data and a concurrency token. CuentaBancariaBitacora rows
 * log each action with the previous and new state, a comment, the date and the user.
 */
using Brimezo.Shared.Models.Sat;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.CuentasparaBancos
{
    public class CuentasBancarias
    {
        public Guid CuentasBancariasId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public string Num_Cuenta { get; set; }
        public string Clabe { get; set; }
        public bool Cheque_Automatico { get; set; }
        public bool Siguiente_Cheque_Automatico { get; set; }
        public int Num_Cheque { get; set; }
        public bool Conciliar_con_Banco { get; set; }
        public TipodeCuentaBancaria TipodeCuentaBancaria { get; set; }
        public Guid BancosId { get; set; }
        public Guid CuentasContablesId { get; set; }
        public Guid MonedaId { get; set; }
        public EstadoCuentaBancaria Estado { get; set; }
        public PropositoCuentaBancaria Proposito { get; set; }
        public bool EsPredeterminada { get; set; }

        /// <summary>
        /// decimal(18,4) keeps four decimal places and up to 14 digits before the point.
        /// </summary>
        [Column(TypeName = "decimal(18,4)")]
        public decimal SaldoInicial { get; set; }
        public DateTime? FechaSaldoInicial { get; set; }
        public DateTime? FechaUltimaConciliacion { get; set; }

        [Column(TypeName = "decimal(18,4)")]
        public decimal? SaldoUltimaConciliacion { get; set; }
        public DateTime? FechaCierre { get; set; }
        [MaxLength(500)] public string? MotivoCierre { get; set; }
        /// <summary>
        /// Because this is a concurrency token, an update sent with a RowVersion that no longer
        /// matches the stored one fails instead of overwriting another change.
        /// </summary>
        [Timestamp] public byte[]? RowVersion { get; set; }

        public virtual Bancos? Bancos { get; set; }
        public virtual CuentasContables? CuentasContables { get; set; }
        public virtual Moneda? Moneda { get; set; }
        /// <summary>
        /// Starts as an empty list, so entries can be added without a null check.
        /// </summary>
        public virtual ICollection<CuentaBancariaBitacora> Bitacora { get; set; } = new List<CuentaBancariaBitacora>();
    }

    public class CuentaBancariaBitacora
    {
        [Key]
        public Guid CuentaBancariaBitacoraId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid CuentasBancariasId { get; set; }
        public AccionCuentaBancaria Accion { get; set; }
        /// <summary>
        /// EstadoAnterior and EstadoNuevo are free text of up to 100 characters, not the
        /// EstadoCuentaBancaria enum.
        /// </summary>
        [MaxLength(100)] public string? EstadoAnterior { get; set; }
        [MaxLength(100)] public string? EstadoNuevo { get; set; }
        [MaxLength(500)] public string? Comentario { get; set; }
        public DateTime Fecha { get; set; }
        [MaxLength(450)] public string? UsuarioId { get; set; }
        public virtual CuentasBancarias? CuentaBancaria { get; set; }
    }
}
