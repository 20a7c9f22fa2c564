/*
 * Describes a tenant's branch with a name, key, optional region, concession flag and SucursalDe
 * type. Contacts and addresses start as empty lists, but Almacenes has no initializer, so it stays
 * null until it is set or loaded.
 */
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Models.Nomina
{
    public class Sucursal
    {
        public Guid SucursalId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public string Clave { get; set; } = string.Empty;
        public string? Region { get; set; }            // Zona geográfica
        public bool EsSucursalConcesionada { get; set; }    
        public SucursalDe SucursalDe { get; set; }
        public virtual List<Shared.Models.Inventario.Almacen> Almacenes { get; set; }
        public virtual List<Contacto> Contacto { get; set; } = new List<Contacto>();
        public virtual List<Direccion> Direccion { get; set; } = new List<Direccion>();

    }
}
