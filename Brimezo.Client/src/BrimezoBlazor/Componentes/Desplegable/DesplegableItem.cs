/*
 * An entry of a Desplegable that stands for Item: it shows ChildContent for the item and, when
 * clicked, hands the item to the menu's OnSelected.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Desplegable
{
    /// <summary>
    /// Opción de un <see cref="Desplegable{TItem}"/>.
    /// </summary>
    public class DesplegableItem<TItem> : ComponentBase
    {
        [CascadingParameter] private Desplegable<TItem> Desplegable { get; set; }

        [Parameter] public TItem Item { get; set; }
        [Parameter] public RenderFragment<TItem> ChildContent { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "class", "dropdown-item");
            builder.AddAttribute(2, "href", "javascript:void(0)");
            builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Desplegable?.Seleccionar(Item) ?? Task.CompletedTask));
            builder.AddContent(4, ChildContent, Item);
            builder.CloseElement();
        }
    }
}
