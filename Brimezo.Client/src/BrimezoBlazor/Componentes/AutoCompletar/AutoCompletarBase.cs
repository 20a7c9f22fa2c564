/*
 * State and behaviour of the type-ahead that AutoCompletarTemplate draws. Typing sets SearchText;
 * once the text has MinimumLength characters and the user stops typing for Debounce
 * milliseconds, SearchMethod runs and its first MaximumSuggestions results become Suggestions.
 * Picking one (click, or Enter on a focused option) raises ValueChanged and closes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar
{
    public abstract class AutoCompletarBase<TItem> : ComponentBase, IDisposable
    {
        /// <summary>
        /// One-shot timer that delays the search; each qualifying keystroke replaces it.
        /// </summary>
        private Timer debounceTimer;
        private string searchText = string.Empty;
        /// <summary>
        /// Numbers each search so that Buscar can tell whether a newer search started while it was
        /// awaiting.
        /// </summary>
        private int busquedaActual;

        protected ElementReference searchInput;
        protected ElementReference typeahead;
        protected TItem[] Suggestions { get; set; } = new TItem[0];
        protected bool IsSearching { get; private set; }
        protected bool IsResultsOpen { get; private set; }
        /// <summary>
        /// A fresh GUID in "N" form (32 hex digits, no hyphens) gives each instance on a page its
        /// own results id.
        /// </summary>
        protected string ResultsId { get; } = "autocompletar-" + Guid.NewGuid().ToString("N");

        [Parameter] public TItem Value { get; set; }
        [Parameter] public EventCallback<TItem> ValueChanged { get; set; }
        [Parameter] public Func<string, Task<IEnumerable<TItem>>> SearchMethod { get; set; }
        [Parameter] public RenderFragment<TItem> ResultTemplate { get; set; }
        [Parameter] public RenderFragment<TItem> SelectedTemplate { get; set; }
        [Parameter] public RenderFragment NotFoundTemplate { get; set; }
        [Parameter] public RenderFragment FooterTemplate { get; set; }
        [Parameter] public string Placeholder { get; set; }
        [Parameter] public int MinimumLength { get; set; } = 1;
        [Parameter] public int Debounce { get; set; } = 300;
        [Parameter] public int MaximumSuggestions { get; set; } = 10;
        [Parameter] public bool ShowDropDownOnFocus { get; set; }
        [Parameter] public bool ShowFooter { get; set; } = true;

        /// <summary>
        /// Texto que el usuario escribe; cada cambio reinicia la espera antes de buscar.
        /// </summary>
        protected string SearchText
        {
            get => searchText;
            set
            {
                // A null value is treated the same as clearing the text.
                searchText = value ?? string.Empty;
                // Clearing the text cancels any pending search and hides the list at once.
                if (searchText.Length == 0)
                {
                    debounceTimer?.Dispose();
                    debounceTimer = null;
                    Suggestions = new TItem[0];
                    IsResultsOpen = false;
                }
                else if (searchText.Length >= MinimumLength)
                {
                    // Text that is not empty but shorter than MinimumLength changes nothing else
                    // here.
                    debounceTimer?.Dispose();
                    // A due time of Debounce and an infinite period make the timer fire once.
                    // InvokeAsync moves the thread-pool callback onto the renderer. Typing "abc"
                    // quickly disposes two timers, so only one search runs, 300 ms after "c".
                    debounceTimer = new Timer(_ => InvokeAsync(Buscar), null, Debounce, Timeout.Infinite);
                }
            }
        }

        private async Task Buscar()
        {
            if (SearchMethod == null)
                return;
            // A slower earlier search must not overwrite the results of a later one.
            int busqueda = ++busquedaActual;
            // Opening the list with IsSearching set keeps ShowNotFound false while the query is
            // running.
            IsSearching = true;
            IsResultsOpen = true;
            StateHasChanged();
            var resultados = await SearchMethod(searchText);
            // If search 1 for "ab" returns after search 2 for "abc" has started, busquedaActual is
            // 2, so search 1's results are dropped.
            if (busqueda != busquedaActual)
                return;
            // A null result counts as no matches; 25 results with the default limit become 10.
            Suggestions = (resultados ?? Enumerable.Empty<TItem>()).Take(MaximumSuggestions).ToArray();
            IsSearching = false;
            StateHasChanged();
        }

        protected async Task ShowSuggestions()
        {
            // Focusing with empty text searches for the empty string at once, with no debounce and
            // no MinimumLength check.
            if (ShowDropDownOnFocus && searchText.Length == 0)
            {
                searchText = string.Empty;
                await Buscar();
            }
            else if (Suggestions.Any())
            {
                // Otherwise the earlier suggestions are reopened without a new search.
                IsResultsOpen = true;
            }
        }

        protected bool ShouldShowSuggestions() => IsResultsOpen && Suggestions.Any();

        protected bool ShowNotFound() => IsResultsOpen && !IsSearching && !Suggestions.Any();

        protected async Task SelectResult(TItem item)
        {
            // Setting Value here lets GetSelectedSuggestionClass mark the chosen item even before
            // the parent passes it back.
            Value = item;
            IsResultsOpen = false;
            searchText = string.Empty;
            Suggestions = new TItem[0];
            await ValueChanged.InvokeAsync(item);
        }

        protected async Task HandleKeyUpOnSuggestion(KeyboardEventArgs args, TItem item)
        {
            // Keys other than Enter and Escape do nothing.
            if (args.Key == "Enter")
                await SelectResult(item);
            else if (args.Key == "Escape")
                IsResultsOpen = false;
        }

        protected string GetSelectedSuggestionClass(TItem item) =>
            EqualityComparer<TItem>.Default.Equals(item, Value) ? "blazored-typeahead__result--selected" : string.Empty;

        /// <summary>
        /// Disposing the pending timer keeps it from firing after the component is removed.
        /// </summary>
        public void Dispose() => debounceTimer?.Dispose();
    }
}
