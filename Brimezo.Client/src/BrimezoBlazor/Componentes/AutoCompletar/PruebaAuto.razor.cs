/*
 * Demo page at /pruebaauto that puts a single-pick AutoCompletar and a
 * SelectorMultipleAutoCompletar side by side in a card, both over a three-film list. Both receive
 * the same SearchFilms delegate and the same pair of templates: MyTemplate shows only the title of
 * a chosen film, and MyResultTemplate shows the title, a dash and the year in each suggestion.
 * Films is filled in OnInitialized, which runs before the first render, so searches started from
 * the page find the list set.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Threading.Tasks;


namespace Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar
{
   
    [Route("/pruebaauto")]
    public class PruebaAuto : ComponentBase
    {
        /// <summary>
        /// Starts as null! and is only usable after OnInitialized has filled it.
        /// </summary>
        private List<Film> Films { get; set; } = null!;

         private Film SelectedFilm { get; set; } = null!;


        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card.Card>(0);
            builder.AddComponentParameter(1, "Style", "background-color:#fff;");
            builder.AddComponentParameter(2, "Class", "card");
            // The card's inner markup is passed as its ChildContent, nesting the card body and the
            // two form columns inside it.
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<Card.CardContenido>(4);
                cardBuilder.AddComponentParameter(5, "Class", "card-body");
                cardBuilder.AddAttribute(6, "ChildContent", (RenderFragment)(contentBuilder =>
                {
                    contentBuilder.OpenElement(7, "div");
                    contentBuilder.AddAttribute(8, "class", "col-sm-4");
                    contentBuilder.OpenElement(9, "div");
                    contentBuilder.AddAttribute(10, "class", "form-group");
                    contentBuilder.AddMarkupContent(11, "<label for=\"Peliculas\">Peliculas</label>\n                ");
                    contentBuilder.OpenComponent<AutoCompletar<Film>>(12);
                    // Method group conversion gives the component a delegate that searches this
                    // page's Films.
                    contentBuilder.AddComponentParameter(13, "SearchMethod", new Func<string, Task<IEnumerable<Film>>>(SearchFilms));
                    contentBuilder.AddComponentParameter(14, "MyTemplate", (RenderFragment<Film>)(context => templateBuilder =>
                    {
                        templateBuilder.AddContent(15, context.Title);
                    }));
                    contentBuilder.AddComponentParameter(16, "MyResultTemplate", (RenderFragment<Film>)(context => templateBuilder =>
                    {
                        templateBuilder.AddContent(17, context.Title);
                        templateBuilder.AddContent(18, "-");
                        templateBuilder.OpenElement(19, "span");
                        templateBuilder.AddAttribute(20, "class", "text-primary");
                        // Year is an int, turned into text by AddContent, e.g. 1999 inside the
                        // text-primary span.
                        templateBuilder.AddContent(21, context.Year);
                        templateBuilder.CloseElement();
                    }));
                    contentBuilder.CloseComponent();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.AddMarkupContent(22, "\n\n\n        ");
                    contentBuilder.OpenElement(23, "div");
                    contentBuilder.AddAttribute(24, "class", "col-sm-4");
                    contentBuilder.OpenElement(25, "div");
                    contentBuilder.AddAttribute(26, "class", "form-group");
                    contentBuilder.AddMarkupContent(27, "<label for=\"Peliculas\">Peliculas</label>\n                ");
                    contentBuilder.OpenComponent<SelectorMultipleAutoCompletar<Film>>(28);
                    contentBuilder.AddComponentParameter(29, "SearchMethod", new Func<string, Task<IEnumerable<Film>>>(SearchFilms));
                    contentBuilder.AddComponentParameter(30, "MyTemplate", (RenderFragment<Film>)(context => templateBuilder =>
                    {
                        templateBuilder.AddContent(31, context.Title);
                    }));
                    contentBuilder.AddComponentParameter(32, "MyResultTemplate", (RenderFragment<Film>)(context => templateBuilder =>
                    {
                        templateBuilder.AddContent(33, context.Title);
                        templateBuilder.AddContent(34, "-");
                        templateBuilder.OpenElement(35, "span");
                        templateBuilder.AddAttribute(36, "class", "text-primary");
                        templateBuilder.AddContent(37, context.Year);
                        templateBuilder.CloseElement();
                    }));
                    contentBuilder.CloseComponent();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                }));
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once per component instance before the first render, so the list exists before any
        /// search delegate can be called.
        /// </summary>
        protected override void OnInitialized()
        {
            Films = new List<Film>
            {
                new Film("The Matrix", 1999),
                new Film("Hackers", 1995),
                new Film("War Games", 1983)
            };
        }
        
        private async Task<IEnumerable<Film>> SearchFilms(string searchText)
        {
            // Lower-cases both sides for a case-insensitive substring match: "MA" finds only "The
            // Matrix", "a" matches all three titles, and an empty search text matches everything
            // because every string contains the empty string. ToList runs the query now, and
            // Task.FromResult wraps the finished list so the method fits the async delegate type.
            return await Task.FromResult(Films.Where(x => x.Title.ToLower().Contains(searchText.ToLower())).ToList());
        }

        /// <summary>
        /// Plain title-and-year record used only by this page, with both values set once through
        /// the constructor.
        /// </summary>
        private class Film
        {
            public string Title {get;set;}
            public int Year {get;set;}
            public Film(string title, int year){
                Title = title;
                Year = year;
            }
        }
    }
}
