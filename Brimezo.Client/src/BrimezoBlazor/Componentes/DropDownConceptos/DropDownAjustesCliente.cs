/*
 * The concept of one type (payment method, CFDI use ...) for a client that is still being
 * created: a select over the tenant's concepts of TipoDeConcepto
 * (api/Concepto/ListaMatriz/{tipo}), starting on ConceptoSeleccionado. The chosen concept goes to
 * the form through OnSelectedConcepto; the form saves it with the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.BrimezoBlazor.Componentes.DropDownConceptos
{
    /// <summary>
    /// Selección del concepto de un tipo para un cliente nuevo.
    /// </summary>
    public class DropDownAjustesCliente : ComponentBase
    {
        [Inject] private IRepositorio repositorio { get; set; }

        [Parameter] public TipoDeConcepto TipoDeConcepto { get; set; }
        [Parameter] public Concepto ConceptoSeleccionado { get; set; }
        /// <summary>
        /// Se invoca con el concepto elegido.
        /// </summary>
        [Parameter] public EventCallback<Concepto> OnSelectedConcepto { get; set; }

        private List<Concepto> Conceptos = new List<Concepto>();
        private Guid? conceptoId;

        protected override async Task OnParametersSetAsync()
        {
            conceptoId = ConceptoSeleccionado?.ConceptoId;
            var respuesta = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto}");
            Conceptos = respuesta.Error ? new List<Concepto>() : respuesta.Response ?? new List<Concepto>();
        }

        private async Task Seleccionar(ChangeEventArgs args)
        {
            if (!Guid.TryParse(args.Value?.ToString(), out var id))
                return;
            conceptoId = id;
            var concepto = Conceptos.FirstOrDefault(x => x.ConceptoId == id);
            if (concepto != null)
                await OnSelectedConcepto.InvokeAsync(concepto);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            AgregarSelector(builder, this, Conceptos, conceptoId, Seleccionar);
        }

        /// <summary>
        /// Select de conceptos, compartido con <see cref="DropDownConceptos"/>.
        /// </summary>
        internal static void AgregarSelector(RenderTreeBuilder builder, object receptor, List<Concepto> conceptos, Guid? conceptoId, Func<ChangeEventArgs, Task> alCambiar)
        {
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "class", "form-control form-control-sm");
            builder.AddAttribute(2, "value", conceptoId?.ToString() ?? "");
            builder.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(receptor, alCambiar));
            builder.OpenElement(4, "option");
            builder.AddAttribute(5, "value", "");
            builder.AddAttribute(6, "selected", conceptoId == null);
            builder.AddContent(7, "Seleccione...");
            builder.CloseElement();
            foreach (var concepto in conceptos)
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", concepto.ConceptoId.ToString());
                builder.AddAttribute(10, "selected", concepto.ConceptoId == conceptoId);
                builder.AddContent(11, string.IsNullOrWhiteSpace(concepto.Descripcion) ? concepto.Valor : $"{concepto.Valor} - {concepto.Descripcion}");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
    }
}
