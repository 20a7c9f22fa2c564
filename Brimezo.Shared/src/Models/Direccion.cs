/*
 * Address of a customer/supplier, an employee or a branch, for one tenant. Dir_Fiscal marks the
 * fiscal address whose postal code goes on the CFDI; Latitud/Longitud are stored as decimal(9,6).
 * DireccionId stays null on an address not saved yet, which is how the forms tell new from stored.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.Models
{
    public class Direccion
    {
        public Guid? DireccionId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? NombreDireccion { get; set; }
        public string? Calle { get; set; }
        public string? Num_ext { get; set; }
        public string? Num_int { get; set; }
        public string? Colonia { get; set; }
        public string? Ciudad { get; set; }
        public string? Municipio { get; set; }
        public string? Estado { get; set; }
        public string? Codigo_postal { get; set; }
        public bool Dir_Fiscal { get; set; }
        public bool Activo { get; set; } = true;
        public decimal? Latitud { get; set; }
        public decimal? Longitud { get; set; }
        public DateTime? ModificadoUtc { get; set; }

        public virtual Cliente? Cliente { get; set; }
        public virtual Empleado? Empleado { get; set; }
        public virtual Sucursal? Sucursal { get; set; }
        public virtual Bancos? Banco { get; set; }
    }
}
