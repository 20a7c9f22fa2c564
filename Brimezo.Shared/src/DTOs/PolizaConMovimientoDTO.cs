/*
 * Wraps a list of PolizaconMovimiento items that can be replaced whole through the public property
 * or changed one at a time.
 */
using Brimezo.Shared.Models.Ordenes;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs
{
    public class PolizaConMovimientoDTO
    {
        public List<PolizaconMovimiento> MovimientoconPolizas { 
            get { return ListadeMovimientos; } 
            set { ListadeMovimientos = value; } 
        }
        /// <summary>
        /// Starts empty, so AddMovimiento works without setting the property first.
        /// </summary>
        private List<PolizaconMovimiento> ListadeMovimientos { get; set; } = new List<PolizaconMovimiento>();
      
        public void AddMovimiento(PolizaconMovimiento movimiento) { 
            ListadeMovimientos.Add(movimiento);  
        }
        /// <summary>
        /// List.Remove drops only the first equal entry and does nothing when none matches.
        /// </summary>
        public void QuitarMovimiento(PolizaconMovimiento movimiento) {  
            ListadeMovimientos.Remove(movimiento);
        }



    }

}
