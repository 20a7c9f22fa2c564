/*
 * Picks several items through the type-ahead: each pick from AutoCompletarTemplate is added to
 * the chosen list (once), shown with MyTemplate and a close mark that takes it out again. The
 * search box stays below the list for the next pick.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;

/// <summary>
/// Seleccionados is changed in place and then passed to SeleccionadosChanged, so a parent that
/// binds it two-way gets back the same list instance it gave.
/// </summary>
public class SelectorMultipleAutoCompletar<T> : ComponentBase
{
    /// <summary>
    /// Starts empty so the render loop and the Contains check have a list when the caller sets
    /// none.
    /// </summary>
    [Parameter] public List<T> Seleccionados { get; set; } = new List<T>();
    [Parameter] public EventCallback<List<T>> SeleccionadosChanged { get; set; }
    [Parameter] public Func<string, Task<IEnumerable<T>>> SearchMethod { get; set; }
    [Parameter] public RenderFragment<T> MyResultTemplate { get; set; }
    [Parameter] public RenderFragment<T> MyTemplate { get; set; }

    private async Task Agregar(T item)
    {
        // Contains compares with the item type's Equals, so an item equal to one already listed is
        // dropped, which keeps the render keys below unique.
        if (item == null || Seleccionados.Contains(item))
            return;
        Seleccionados.Add(item);
        await SeleccionadosChanged.InvokeAsync(Seleccionados);
    }

    private async Task Quitar(T item)
    {
        // Remove takes out only the first equal item, and the callback still fires when nothing
        // was removed.
        Seleccionados.Remove(item);
        await SeleccionadosChanged.InvokeAsync(Seleccionados);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "selector-multiple");
        foreach (var item in Seleccionados)
        {
            builder.OpenElement(2, "span");
            // The key lets the diff match each badge to its item, so removing a middle item drops
            // that badge instead of rewriting every badge after it.
            builder.SetKey(item);
            builder.AddAttribute(3, "class", "badge badge-soft-primary mr-1 mb-1");
            builder.AddContent(4, MyTemplate, item);
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "close ml-1");
            builder.AddAttribute(7, "style", "cursor: pointer");
            // Each loop pass captures its own item, so a close mark removes the item it sits
            // beside.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Quitar(item)));
            builder.AddContent(9, "×");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenComponent<AutoCompletarTemplate<T>>(10);
        // The lambda reads SearchMethod when a search runs, not when the tree is built.
        builder.AddComponentParameter(11, "SearchMethod", new Func<string, Task<IEnumerable<T>>>(texto => SearchMethod(texto)));
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<T>(this, Agregar));
        builder.AddComponentParameter(13, "Placeholder", "Seleccionar");
        builder.AddComponentParameter(14, "ResultTemplate", MyResultTemplate);
        builder.CloseComponent();
        builder.CloseElement();
    }
}
