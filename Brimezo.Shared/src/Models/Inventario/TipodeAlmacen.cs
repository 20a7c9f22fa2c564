/*
 * A tenant-defined category of warehouse with a name and a key, which Almacen references
 * optionally.
 */
using System;

namespace Brimezo.Shared.Models.Inventario
{
    public class TipodeAlmacen
    {
        public Guid TipodeAlmacenId { get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public string ClaveAlmacen { get; set; }
    }
}
