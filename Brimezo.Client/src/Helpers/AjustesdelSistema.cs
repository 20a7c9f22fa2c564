/*
 * Reads the company's yes/no settings from the ConfiguracionAjustes list loaded at sign-in: the
 * setting of the given concept type holds "true" or "false" in its concept's Valor. A missing
 * setting, or a value that is not a boolean, reads as false.
 */
using Brimezo.Shared.Models.Configuraciones;
using System.Collections.Generic;
using System.Linq;

namespace Brimezo.Client.Helpers
{
    public class AjustesdelSistema : IAjustesdelSistema
    {
        public bool ObtenerAjustesGlobalesBoolPrecioConImpuestos(List<ConfiguracionAjustes> Ajustes)
            => LeerAjusteBooleano(Ajustes, TipoDeConcepto.VerPrecioConImpuestos);

        public bool ObtenerAjustesGlobalesBoolRequiereFactura(List<ConfiguracionAjustes> Ajustes)
            => LeerAjusteBooleano(Ajustes, TipoDeConcepto.RequiereFactura);

        private static bool LeerAjusteBooleano(List<ConfiguracionAjustes> ajustes, TipoDeConcepto tipo)
        {
            var ajuste = ajustes?.FirstOrDefault(x => x.TipoConcepto == tipo);
            return ajuste?.Concepto != null && bool.TryParse(ajuste.Concepto.Valor, out var valor) && valor;
        }
    }
}
