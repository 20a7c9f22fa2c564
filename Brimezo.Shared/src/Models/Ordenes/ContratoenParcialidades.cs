/*
 * One instalment of a Contrato: its number, charge date and the expected payment with tax, plus
 * the running subtotals ContratoController keeps so the rounded instalments add up to the
 * contract total (the last one carries the adjustment).
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Brimezo.Shared.Models.Ordenes
{
    public class ContratoenParcialidades
    {
        public Guid ContratoenParcialidadesId { get; set; }
        public Guid InquilinoId { get; set; }
        public Guid ContratoId { get; set; }
        public string? Nombre { get; set; }
        public string? Descripcion { get; set; }
        public int Numero_Parcialidad { get; set; }
        public DateTime? FechadeCargo { get; set; }
        [Column(TypeName = "decimal(18,6)")]
        public decimal PagoEsperado { get; set; }
        public decimal PagoEsperadoRedondeado { get; set; }
        [Column(TypeName = "decimal(18,7)")]
        public decimal Subtotal_virtual { get; set; }
        [Column(TypeName = "decimal(18,6)")]
        public decimal Acumulado_virtual_subtotal { get; set; }
        public decimal Acumulado_virtual_subtotal_redondeado { get; set; }
        public decimal Acumulado_subtotal_real { get; set; }
        public decimal Subtotal_ajustado { get; set; }
        public decimal IVA { get; set; }
        public bool Ajuste_CuadrarCantidades { get; set; }
        public string? ComentariosdeAjuste { get; set; }
        public decimal Descuento { get; set; }
        public Guid? ArchivoId { get; set; }

        public virtual Contrato? Contrato { get; set; }
    }
}
