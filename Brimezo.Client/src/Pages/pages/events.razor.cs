/*
 * Renders the upcoming-events card. BuildRenderTree emits the card frame and the period selector
 * through RenderTreeBuilder calls, then inserts one raw HTML block that BuildEventList assembles
 * from the static PendingEvents table. Nothing is read from parameters or services, so every
 * render produces the same output.
 */
using System.Linq;
using System.Text;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.pages
{
    [Route("/eventos")]
    public class Events : ComponentBase
    {
        /// <summary>
        /// Each entry becomes one option after the preselected "Seleccionar" placeholder, in array
        /// order.
        /// </summary>
        private static readonly string[] PeriodOptions = { "Hora", "Dia", "Semana", "Mes" };

        /// <summary>
        /// BuildEventList writes the tuple fields in this order. Month and Day fill the calendar
        /// badge, Detail gets its own paragraph, and Place is written right after that paragraph
        /// with no wrapping element.
        /// </summary>
        private static readonly (string Month, string Day, string Title, string Organizer, string Time, string Detail, string Place)[] PendingEvents =
        {
            ("Mar", "26", "Crain's New York Business", "AID MIT", "11:00AM", "Duration: Feb 29 - Mar 2", "The Liberty Warehouse, New Yourk"),
            ("Feb", "29", "Film Festival", "American Nuclear Society", "11:00AM", "Duration: Feb 29 - Mar 2", "Place: Workbar - Central Square, Cambridge"),
            ("Feb", "21", "Newmarket Nights", "University of Oxford", "6:00AM", "Duration: 6:00AM - 5:00PM", "Place: Cambridge Boat Club, Cambridge"),
            ("Dec", "31", "31st Night Celebration", "Chamber Music Society", "11:00PM", "280 people interested", "Place: Tavern on the Greend, New York"),
            ("Dec", "16", "Folk Festival", "Harvard University", "9:00AM", "Location: Cambridge Masonic Hall Association", "Place: Porter Square, North Cambridge"),
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Elements close in reverse order of opening. The three closes after the loop end the
            // select, the form and the header div, and the final close ends this card div after
            // the event list.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card mb-3 mb-lg-0");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "card-header bg-light d-flex justify-content-between");
            builder.AddMarkupContent(4, "<h5 class=\"mb-0\">Pendientes</h5>\n        ");

            builder.OpenElement(5, "form");
            builder.AddAttribute(6, "class", "form-inline");
            builder.OpenElement(7, "select");
            builder.AddAttribute(8, "class", "custom-select custom-select-sm");

            builder.OpenElement(9, "option");
            builder.AddAttribute(10, "selected", "selected");
            builder.AddContent(11, "Seleccionar");
            builder.CloseElement();

            // Sequence numbers 12 to 14 repeat on every pass, which the render tree allows inside
            // a loop. PeriodOptions never changes, so the diff matches the repeated frames one to
            // one.
            foreach (var option in PeriodOptions)
            {
                builder.AddMarkupContent(12, "\n                ");
                builder.OpenElement(13, "option");
                builder.AddContent(14, option);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(15, "\n    ");
            // AddMarkupContent takes the string as raw HTML, so tuple text goes in verbatim. A '<'
            // or '&' in the sample data would be read as markup rather than text.
            builder.AddMarkupContent(16, BuildEventList());
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the card body as one string: a row holding one half-width column per event, in
        /// array order.
        /// </summary>
        private static string BuildEventList()
        {
            var markup = new StringBuilder("<div class=\"card-body fs--1\"><div class=\"row\">");
            for (var i = 0; i < PendingEvents.Length; i++)
            {
                var item = PendingEvents[i];
                // Every entry except the last ends with a dashed hr divider. With five events,
                // indices 0 to 3 get one and index 4 gets only whitespace.
                var isLast = i == PendingEvents.Length - 1;
                // The newline goes before each entry rather than after, so the first entry follows
                // the row tag directly.
                if (i > 0)
                {
                    markup.Append("\n            ");
                }

                // Every title links to the relative path detalle-evento, which is the Event_detail
                // route, so all entries open the same detail page.
                markup.Append("<div class=\"col-md-6 h-100\"><div class=\"media btn-reveal-trigger\"><div class=\"calendar\"><span class=\"calendar-month\">")
                    .Append(item.Month)
                    .Append("</span><span class=\"calendar-day\">")
                    .Append(item.Day)
                    .Append("</span></div>\n                    <div class=\"media-body position-relative pl-3\"><h6 class=\"fs-0 mb-0\"><a href=\"detalle-evento\">")
                    .Append(item.Title)
                    .Append("</a></h6>\n                        <p class=\"mb-1\">Organized by <a href=\"#!\" class=\"text-700\">")
                    .Append(item.Organizer)
                    .Append("</a></p>\n                        <p class=\"text-1000 mb-0\">Time: ")
                    .Append(item.Time)
                    .Append("</p>\n                        <p class=\"text-1000 mb-0\">")
                    .Append(item.Detail)
                    .Append("</p>")
                    .Append(item.Place)
                    .Append(isLast ? "\n                    " : "\n                        <hr class=\"border-dashed border-bottom-0\">")
                    .Append("</div></div></div>");
            }
            // Closes the row and card-body divs opened in the StringBuilder's initial text.
            markup.Append("</div></div>");
            return markup.ToString();
        }
    }
}
