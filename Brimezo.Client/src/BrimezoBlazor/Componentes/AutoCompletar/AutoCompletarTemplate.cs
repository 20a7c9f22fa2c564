/*
 * Renders the type-ahead markup for the state held in AutoCompletarBase: a text input bound to
 * SearchText and, under it, at most one results panel. The panel is chosen in a fixed order: a
 * busy status while IsSearching, else the suggestion list when ShouldShowSuggestions() holds, else
 * a not-found message when ShowNotFound() holds, else nothing. Clicks and key-ups on suggestions
 * go back to SelectResult and HandleKeyUpOnSuggestion in the base. References to the wrapper and
 * the input are stored in its typeahead and searchInput fields.
 */
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar
{
    public class AutoCompletarTemplate<TItem> : AutoCompletarBase<TItem>
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder2)
        {
            __builder2.OpenElement(0, "div");
            __builder2.AddAttribute(1, "class", "blazored-typeahead");
            // Stores the outer div into typeahead when it is rendered, so the base holds a
            // reference to the live element.
            __builder2.AddElementReferenceCapture(2, __value => { typeahead = __value; });
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "blazored-typeahead__controls");
            __builder2.OpenElement(5, "input");
            __builder2.AddAttribute(6, "class", "blazored-typeahead__input form-control form-control-sm");
            __builder2.AddAttribute(7, "onclick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowSuggestions));
            __builder2.AddAttribute(8, "type", "text");
            __builder2.AddAttribute(9, "role", "combobox");
            __builder2.AddAttribute(10, "aria-autocomplete", "list");
            // The input points at ResultsId, the same id that every results panel below uses, so
            // assistive tools can link the box to whichever panel is shown.
            __builder2.AddAttribute(11, "aria-controls", ResultsId);
            __builder2.AddAttribute(12, "aria-expanded", IsResultsOpen);
            __builder2.AddAttribute(13, "autocomplete", "off");
            __builder2.AddAttribute(14, "placeholder", Placeholder);
            __builder2.AddAttribute(15, "value", Microsoft.AspNetCore.Components.BindConverter.FormatValue(SearchText));
            // Each keystroke writes the input text into SearchText; SetUpdatesAttributeName marks
            // the value attribute as changed by this event, so the renderer keeps the typed text
            // in the box.
            __builder2.AddAttribute(16, "oninput", Microsoft.AspNetCore.Components.EventCallback.Factory.CreateBinder(this, __value => SearchText = __value, SearchText));
            __builder2.SetUpdatesAttributeName("value");
            __builder2.AddElementReferenceCapture(17, __value => { searchInput = __value; });
            __builder2.CloseElement();
            __builder2.CloseElement();
            // Searching wins over both suggestions and the not-found state, so no list or message
            // shows while a search is running.
            if (IsSearching)
            {
                __builder2.OpenElement(18, "div");
                __builder2.AddAttribute(19, "id", ResultsId);
                __builder2.AddAttribute(20, "class", "blazored-typeahead__results");
                __builder2.AddAttribute(21, "role", "status");
                __builder2.AddAttribute(22, "aria-live", "polite");
                __builder2.AddMarkupContent(23, "<div class=\"blazored-typeahead__status\"><span class=\"fas fa-spinner fa-spin mr-2\" aria-hidden=\"true\"></span>\n                Buscando...\n            </div>");
                __builder2.CloseElement();
            }
            else if (ShouldShowSuggestions())
            {
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "id", ResultsId);
                __builder2.AddAttribute(26, "class", "blazored-typeahead__results");
                __builder2.AddAttribute(27, "role", "listbox");
                foreach (var item in Suggestions)
                {
                    __builder2.OpenElement(28, "div");
                    __builder2.AddAttribute(29, "class", "blazored-typeahead__result " + GetSelectedSuggestionClass(item));
                    __builder2.AddAttribute(30, "role", "option");
                    __builder2.AddAttribute(31, "tabindex", "0");
                    // The foreach variable is a fresh copy on each pass, so each option's handlers
                    // act on their own item.
                    __builder2.AddAttribute(32, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectResult(item)));
                    __builder2.AddAttribute(33, "onkeyup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, e => HandleKeyUpOnSuggestion(e, item)));
                    // Options are keyed by the item itself, so the diff matches entries by item
                    // when the list changes. Two equal items in one result set would give
                    // duplicate keys, which Blazor rejects at render time.
                    __builder2.SetKey(item);
                    // Without a ResultTemplate each option is an empty clickable div.
                    if (ResultTemplate != null)
                    {
                        __builder2.AddContent(34, ResultTemplate(item));
                    }
                    __builder2.CloseElement();
                }
                // The footer only appears inside the suggestion list, never with the busy or
                // not-found panels.
                if (ShowFooter && FooterTemplate != null)
                {
                    __builder2.OpenElement(35, "div");
                    __builder2.AddAttribute(36, "class", "blazored-typeahead__results-footer");
                    __builder2.AddContent(37, FooterTemplate);
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
            }
            else if (ShowNotFound())
            {
                __builder2.OpenElement(38, "div");
                __builder2.AddAttribute(39, "id", ResultsId);
                __builder2.AddAttribute(40, "class", "blazored-typeahead__results");
                __builder2.AddAttribute(41, "role", "status");
                __builder2.AddAttribute(42, "aria-live", "polite");
                // A caller's NotFoundTemplate replaces the built-in Spanish message.
                if (NotFoundTemplate != null)
                {
                    __builder2.OpenElement(43, "div");
                    __builder2.AddAttribute(44, "class", "blazored-typeahead__notfound");
                    __builder2.AddContent(45, NotFoundTemplate);
                    __builder2.CloseElement();
                }
                else
                {
                    __builder2.AddMarkupContent(46, "<div class=\"blazored-typeahead__notfound\">\n                    No se encontraron resultados.\n                </div>");
                }
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }
    }
}
