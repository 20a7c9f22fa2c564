/*
 * Describes a per-tenant rule that maps statement lines whose concept text contains a pattern to a
 * ledger account, limited by AplicaA to deposits or withdrawals. Rules are taken by ascending
 * Prioridad and the first match wins, so two rules with overlapping patterns are decided by their
 * priority order.
 */
using Brimezo.Shared.Models.CuentasparaBancos;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Conciliacion
{
    /// <summary>
    /// Una regla para decirle al motor por que cuenta contable y contra que contexto clasificar
    /// un renglon del estado de cuenta. El uso es simple:
    /// si despues de importar el archivo hay renglones que el sistema no sabe donde poner,
    /// aqui se les indica como interpretarlos y en que cuenta.
    ///
    /// Se evaluan en orden de Prioridad (menor = primero) y gana la primera que haga match
    /// con un AplicaAMovimiento del tipo correspondiente (Ingreso/Egreso) y cuyo Patron
    /// aparezca en el texto crudo del Concepto (contexto = busqueda de texto,
    /// no es openai porque no lo require ya que son movimientos identificables por el banco pero
    /// no entran en la logica operativa del ERP sino directamente en contabilidad)
    /// </summary>
    public class ReglaClasificacionBancaria
    {
        [Key] public Guid ReglaClasificacionBancariaId { get; set; }
        public Guid InquilinoId { get; set; }

        /// <summary>
        /// Texto o expresion regular a buscar dentro del Concepto del movimiento.
        /// </summary>
        [Required, MaxLength(200)] public string Patron { get; set; }

        /// <summary>
        /// En que tipo de movimiento debe aplicar esta regla.
        /// Por ejemplo: un renglon con Deposito para que se interprete como Ingreso,
        /// o un renglon con Retiro que se interprete como Egreso. esto es para diferenciar los movimientos
        /// y que no se puedan interpretar como Ingreso un movimiento de Egreso y viceversa, evitando errores de clasificación
        /// </summary>
        public AplicaAMovimiento AplicaA { get; set; }
        public AccionReglaClasificacion Accion { get; set; }
        /// <summary>
        /// La cuenta contable sobre la que se registra el movimiento.
        /// </summary>
        public Guid? CuentaContableId { get; set; }
        /// <summary>
        /// Navigation for CuentaContableId. Because that id is nullable, a rule may carry no
        /// account at all.
        /// </summary>
        public virtual CuentasContables? CuentaContable { get; set; }
        /// <summary>
        /// Motivo de la regla, para explicar el diferentes motivos que se pueden dar en un mismo tipo de movimiento,
        /// por ejemplo: "Intereses generados por la inversion", "Cargo por uso de la tarjeta de débito", "Movimiento de mantenimiento de la cuenta".
        /// Verifica siempre en el movimiento el por qué de su operación especifica en el banco.
        /// </summary>
        public string? Motivo { get; set; }
        /// <summary>
        /// Activa and Prioridad are plain fields. Nothing in this class filters out inactive rules
        /// or keeps priorities unique, so when two rules share a priority, their relative order is
        /// left to whatever code sorts them.
        /// </summary>
        public bool Activa { get; set; }
        public int Prioridad { get; set; }
        /// <summary>
        /// Has no default value in this class; whoever creates the rule sets it.
        /// </summary>
        public DateTime FechaCreacion { get; set; }
    }
}
