/*
 * The client's setting for one concept type (payment method, CFDI use ...): a select over the
 * tenant's concepts of TipoDeConcepto (api/Concepto/ListaMatriz/{tipo}), starting on
 * ConceptoSeleccionado or, when none is given, on the one the client has saved
 * (api/Concepto/{clienteId}/{tipo}). Choosing another concept saves it for the client at once: it
 * replaces the setting of that type in the client's configuration (api/Concepto/GuardarNuevoAjuste),
 * or creates the configuration when the client has none yet (api/Consola).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.BrimezoBlazor.Componentes.DropDownConceptos
{
    /// <summary>
    /// Selección del concepto de un tipo para un cliente, se guarda al elegirlo.
    /// </summary>
    public class DropDownConceptos : ComponentBase
    {
        [Inject] private IRepositorio repositorio { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

        [Parameter] public TipoDeConcepto TipoDeConcepto { get; set; }
        [Parameter] public Cliente Cliente { get; set; }
        [Parameter] public Concepto ConceptoSeleccionado { get; set; }

        private List<Concepto> Conceptos = new List<Concepto>();
        private Guid? conceptoId;

        protected override async Task OnParametersSetAsync()
        {
            var respuesta = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto}");
            Conceptos = respuesta.Error ? new List<Concepto>() : respuesta.Response ?? new List<Concepto>();

            if (ConceptoSeleccionado != null)
            {
                conceptoId = ConceptoSeleccionado.ConceptoId;
            }
            else if (Cliente != null)
            {
                var guardado = await repositorio.Get<List<Concepto>>($"api/Concepto/{Cliente.ClienteId}/{TipoDeConcepto}");
                conceptoId = guardado.Error ? null : guardado.Response?.FirstOrDefault()?.ConceptoId;
            }
        }

        private async Task Seleccionar(ChangeEventArgs args)
        {
            if (!Guid.TryParse(args.Value?.ToString(), out var id) || Cliente == null)
                return;
            conceptoId = id;

            var ajustes = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola/{Cliente.ClienteId}");
            var configuracionId = ajustes.Error ? null : ajustes.Response?.FirstOrDefault()?.ConfiguraciondelSistemaId;

            var respuesta = configuracionId.HasValue
                ? await repositorio.Post("api/Concepto/GuardarNuevoAjuste", new ConfiguracionAjustes
                {
                    ConfiguraciondelSistemaId = configuracionId.Value,
                    ConceptoId = id,
                    TipoConcepto = TipoDeConcepto
                })
                : await repositorio.Post("api/Consola", new ConfiguraciondelSistema
                {
                    ClienteId = Cliente.ClienteId,
                    ConfiguracionAjustes = new List<ConfiguracionAjustes> { new ConfiguracionAjustes { ConceptoId = id, TipoConcepto = TipoDeConcepto } }
                });

            if (respuesta.Error)
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            else
                await mostrarMensajes.MostrarMensajeExitoso("Ajuste guardado");
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            DropDownAjustesCliente.AgregarSelector(builder, this, Conceptos, conceptoId, Seleccionar);
        }
    }
}
