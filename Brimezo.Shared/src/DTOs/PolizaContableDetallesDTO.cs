/*
 * Pairs an accounting entry with its movement lines for showing its details.
 */
using Brimezo.Shared.Models.Ordenes;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PolizaContableDetallesDTO
    {
      public PolizaContable PolizaContable {  get; set; }
        public List<MovimientoPoliza> MovimientoPoliza { get; set; }
    }
}
