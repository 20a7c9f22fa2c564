/*
 * Contract with a customer paid in instalments or monthly payments: amounts with and without
 * tax, term and cut-off dates, and the ContratoenParcialidades generated from it.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Shared.Models.Ordenes
{
    /// <summary>
    /// Keyed by ContratoId and scoped to a tenant by InquilinoId; ContratoOrden pairs a contract
    /// with the orders that settle it, and each instalment points back through its own ContratoId.
    /// </summary>
    public class Contrato
    {
        public Guid ContratoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? Nombre { get; set; }
        public string? Descripcion { get; set; }
        public bool Activo { get; set; } = true;
        public TipodeContrato TipodeContrato { get; set; }
        public TipodeCredito TipodeCredito { get; set; }
        public DuraciondeContrato DuraciondeContrato { get; set; }
        /// <summary>
        /// No member of this class ties this count to the rows in ContratoenParcialidades or checks
        /// it against zero.
        /// </summary>
        public int Cantidad_Parcialidades { get; set; }
        public int Cantidad_de_Dias { get; set; }
        /// <summary>
        /// The three amounts are stored separately and none is computed from another, so every
        /// writer must set them consistently.
        /// </summary>
        public decimal Importe { get; set; }
        public decimal Importe_SinImpuesto { get; set; }
        public decimal Importe_con_Impuesto { get; set; }
        public DateTime? Inicio_del_Contrato { get; set; }
        public DateTime? Fin_del_Contrato { get; set; }
        public DateTime? PrimerDia_de_Corte { get; set; }
        public DateTime? UltimoDia_de_Corte { get; set; }
        public bool Liquidado { get; set; }
        public DateTime? Fecha_Liquidacion { get; set; }
        public string? QuienloRealizo { get; set; }
        public Guid PdfId { get; set; }
        public bool Ajuste_CuadrarCantidades { get; set; }
        public string? ComentariosdeAjuste { get; set; }
        public Guid? ClienteId { get; set; }
        public Guid? MetododePagoId { get; set; }

        public virtual Cliente? Cliente { get; set; }
        public virtual MetododePago? MetododePago { get; set; }
        /// <summary>
        /// Initialized to an empty list so a new contract can take instalments without a null
        /// check.
        /// </summary>
        public virtual List<ContratoenParcialidades> ContratoenParcialidades { get; set; } = new();
    }
}
