/*
 * Shows a search box until an item is chosen, then shows that item with a close mark instead.
 * Searches go to the delegate in SearchMethod through AutoCompletarTemplate. The pick comes back
 * through Seleccionado, which stores it in ElementoSeleccionado, so the next render takes the
 * second branch. Clicking the close mark resets ElementoSeleccionado to default, and the search
 * box returns.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;

public class AutoCompletar<T> : ComponentBase
{
    /// <summary>
    /// Always passed as the template's Value and reset to default after each pick, so the search
    /// box starts empty whenever it reappears.
    /// </summary>
    private T? sampleItem;

    [Parameter]
    public T? ElementoSeleccionado { get; set; }
    [Parameter]
    public EventCallback<T?> ElementoSeleccionadoChanged { get; set; }
    [Parameter]
    public Func<string, Task<IEnumerable<T>>>? SearchMethod { get; set; }
    [Parameter]
    public RenderFragment<T>? MyResultTemplate { get; set; }
    [Parameter]
    public RenderFragment<T>? MyTemplate { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (ElementoSeleccionado == null)
        {
            builder.OpenComponent<AutoCompletarTemplate<T>>(0);
            // The wrapper reads SearchMethod when a search runs, not when the tree is built, so it
            // calls whatever delegate is current at that moment.
            builder.AddComponentParameter(1, "SearchMethod", new Func<string, Task<IEnumerable<T>>>(value => SearchMethod!(value)));
            builder.AddComponentParameter(2, "Value", sampleItem);
            builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<T>(this, async item =>
            {
                Seleccionado(item);
                await ElementoSeleccionadoChanged.InvokeAsync(item);
            }));
            builder.AddComponentParameter(4, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(5, "ResultTemplate", (RenderFragment<T>)(context => resultBuilder =>
            {
                resultBuilder.AddContent(6, MyResultTemplate!(context));
            }));
            builder.AddComponentParameter(7, "NotFoundTemplate", (RenderFragment)(notFoundBuilder =>
            {
                notFoundBuilder.AddMarkupContent(8, "\n            Lo sentimos, no hay datos que coincidan.\n        ");
            }));
            builder.AddComponentParameter(9, "FooterTemplate", (RenderFragment)(footerBuilder =>
            {
                footerBuilder.AddMarkupContent(10, "\n            hay mas....(0)\n        ");
            }));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(11, "label");
        builder.AddAttribute(12, "class", "form-control form-control-sm");
        builder.AddContent(13, MyTemplate!(ElementoSeleccionado));
        builder.AddMarkupContent(14, "\n        ");
        builder.OpenElement(15, "span");
        // Clears the value and reports it to the parent; the re-render that follows the click shows
        // the search box again.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            ElementoSeleccionado = default;
            await ElementoSeleccionadoChanged.InvokeAsync(default);
        }));
        builder.AddAttribute(17, "class", "close");
        builder.AddAttribute(18, "style", "cursor: pointer");
        builder.AddContent(19, "×");
        builder.CloseElement();
        builder.CloseElement();
    }

    void Seleccionado(T item)
    {
        ElementoSeleccionado = item;
        sampleItem = default;
    }
}
