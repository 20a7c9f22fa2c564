/*
 * Contact person of a customer/supplier or a branch, for one tenant. Contacto_Principal marks the
 * one shown first; TipoDePuesto is the contact's position. ContactoId stays null until it is saved.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.Models
{
    public class Contacto
    {
        public Guid? ContactoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? Nombre { get; set; }
        public string? Ap_Paterno { get; set; }
        public string? Ap_Materno { get; set; }
        public string? Email { get; set; }
        public string? Num_Telefono { get; set; }
        public string? Num_Celular { get; set; }
        public TipoDePuesto TipoDePuesto { get; set; }
        public bool Contacto_Principal { get; set; }
        public bool Activo { get; set; } = true;
        public DateTime? Fecha_Registro { get; set; }

        public virtual Cliente? Cliente { get; set; }
        public virtual Sucursal? Sucursal { get; set; }
    }
}
