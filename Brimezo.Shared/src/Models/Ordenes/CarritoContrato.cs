/*
 * Contract cart that sums its Parcialidades. Subtotal and Impuestos add up each line's SubTotal
 * and Impuestos, returning 0 when the collection is null, and Total adds ImporteparaAjustar before
 * rounding.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Ordenes
{
    public class CarritoContrato
    {
        [Key]
        public Guid CarritoContratoId { get; set; }
        public DateTime UltimoAcceso { get; set; }
        /// <summary>
        /// Only the 1800-second default is set here; nothing in this class compares it with
        /// UltimoAcceso.
        /// </summary>
        public int TiempoDeVidaEnSegundos { get; set; } = 1800; // 30 minutos (1800 segundos) VALOR POR DEFECTO
        public virtual ICollection<ParcialidadesCarrito>? Parcialidades { get; set; }
        public decimal Subtotal
        {
            get
            {
                decimal temp = 0;
                if (Parcialidades == null)
                {
                    return 0;
                }
                foreach (var item in Parcialidades)
                {
                    temp = temp + item.SubTotal;
                }
                return temp;
            }
        }
        public decimal Impuestos
        {
            get
            {
                decimal temp = 0;
                if (Parcialidades == null)
                {
                    return 0;
                }
                foreach (var item in Parcialidades)
                {
                    temp = temp + item.Impuestos;
                }
                return temp;
            }
        }
        public decimal Total
        {
            get
            {
                // Rounds to two decimals with banker's rounding, so 10.005 becomes 10.00 and
                // 10.015 becomes 10.02. The lines' VerImporteConImpuestos flag has no effect,
                // because Subtotal and Impuestos ignore it.
                return Math.Round(Subtotal + Impuestos + ImporteparaAjustar, 2, MidpointRounding.ToEven);
            }
        }

        public decimal ImporteparaAjustar { get; set; } = 0.0M;
        public bool Ajuste_CuadrarCantidades { get; set; } = false;
        public string? ComentariosdeAjuste { get; set; }

    }

}
