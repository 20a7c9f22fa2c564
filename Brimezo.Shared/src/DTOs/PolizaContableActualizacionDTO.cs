/*
 * Carries an accounting entry to update along with its movement lines, which may be null.
 */
using Brimezo.Shared.Models.Ordenes;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PolizaContableActualizacionDTO
    {
       
        public PolizaContable PolizaContable { get; set; }
        public List<MovimientoPoliza>? MovimientoPoliza { get; set; }



    }
}
