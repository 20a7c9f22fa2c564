/*
 * Contract for reading two yes/no global settings, prices including taxes and invoice requirement,
 * from the ConfiguracionAjustes list passed in by the caller.
 */
using Brimezo.Shared.Models.Configuraciones;
using System.Collections.Generic;

namespace Brimezo.Client.Helpers
{
    public interface IAjustesdelSistema
    {
        /// <summary>
        /// Devuelve si se usa precio con impuestos
        /// </summary>
        /// <param name="Ajustes">Parámetros de configuración obtenidos al iniciar session.</param>
        public bool ObtenerAjustesGlobalesBoolPrecioConImpuestos(List<ConfiguracionAjustes> Ajustes);

        /// <summary>
        /// Devuelve si se requiere factura.
        /// </summary>
        /// <param name="Ajustes">Parámetros de configuración obtenidos al iniciar session.</param>
        public bool ObtenerAjustesGlobalesBoolRequiereFactura(List<ConfiguracionAjustes> Ajustes);
    }
}
