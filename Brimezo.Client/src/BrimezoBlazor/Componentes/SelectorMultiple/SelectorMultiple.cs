/*
 * Picks entries by moving them between two lists: clicking an entry of the available list
 * (NoSeleccionados) moves it to the chosen list (Seleccionados), and the other way round. The
 * component changes the very list instances it receives, so the parent reads the choice from its
 * own lists.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple
{
    /// <summary>
    /// Selector de varios elementos entre dos listas.
    /// </summary>
    public class SelectorMultiple : ComponentBase
    {
        [Parameter] public List<SelectorMultipleModel> Seleccionados { get; set; } = new List<SelectorMultipleModel>();
        [Parameter] public List<SelectorMultipleModel> NoSeleccionados { get; set; } = new List<SelectorMultipleModel>();

        private void Mover(SelectorMultipleModel item, List<SelectorMultipleModel> desde, List<SelectorMultipleModel> hacia)
        {
            desde.Remove(item);
            hacia.Add(item);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row selector-multiple");
            AgregarLista(builder, 2, "Disponibles", NoSeleccionados, Seleccionados, "fas fa-plus");
            AgregarLista(builder, 3, "Seleccionados", Seleccionados, NoSeleccionados, "fas fa-times");
            builder.CloseElement();
        }

        private void AgregarLista(RenderTreeBuilder builder, int secuencia, string titulo,
            List<SelectorMultipleModel> lista, List<SelectorMultipleModel> destino, string icono)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-6");
            builder.OpenElement(2, "h6");
            builder.AddContent(3, titulo);
            builder.CloseElement();
            builder.OpenElement(4, "ul");
            builder.AddAttribute(5, "class", "list-group");
            foreach (var item in lista.ToList())
            {
                builder.OpenElement(6, "li");
                builder.SetKey(item);
                builder.AddAttribute(7, "class", "list-group-item list-group-item-action d-flex justify-content-between");
                builder.AddAttribute(8, "style", "cursor: pointer");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Mover(item, lista, destino)));
                builder.AddContent(10, item.Valor);
                builder.AddMarkupContent(11, $"<span class=\"{icono}\" aria-hidden=\"true\"></span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
