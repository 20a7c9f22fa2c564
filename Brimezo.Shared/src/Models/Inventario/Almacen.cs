/*
 * Describes a tenant's warehouse: its name, storage key, dry and indoor flags, storage zone, and
 * whether it counts toward stock. Branch, department, dimensions and warehouse type are optional
 * links, each held as a nullable Guid plus a navigation. Containers hang from the warehouse, and
 * StockProducto rows point to those containers rather than to the warehouse.
 */
using Brimezo.Shared.Models.Nomina;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.Models.Inventario
{
    public class Almacen
    {
        public Guid AlmacenId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public string Detalles { get; set; }
        public string ClavedeAlmacenaje { get; set; }
        public bool EsAlmacenSeco { get; set; }
        public bool EsAlmacenInterior { get; set; }
        public bool IncluirEnExistencias { get; set; }
        public ZonaAlmacenaje ZonaAlmacenaje { get; set; }
        public Guid? SucursalId { get; set; }
        public virtual Shared.Models.Nomina.Sucursal Sucursal { get; set; }
        public Guid? DepartamentoId { get; set; }
        public virtual Shared.Models.Nomina.Departamento Departamento { get; set; }
        public Guid? DimensionesId { get; set; }
        public virtual Dimensiones Dimensiones { get; set; }
        public Guid? TipodeAlmacenId { get; set; }
        public virtual TipodeAlmacen TipodeAlmacen { get; set; }
        public virtual List<Contenedor> Contenedores { get; set; }
    }
}
