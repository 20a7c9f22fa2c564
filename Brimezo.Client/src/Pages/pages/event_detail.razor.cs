/*
 * Shows a single event's detail page by writing two fixed HTML strings into the render tree,
 * header first and body second. The route takes no parameter and the component reads no state, so
 * every link to it shows this same event.
 */
using System.Linq;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.Pages.pages
{
    [Route("/detalle-evento")]
    public class Event_detail : ComponentBase
    {
        /// <summary>
        /// Header card with a top image, a calendar badge, the event title and its creator link.
        /// The image path is relative to the current URL. The trailing newline separates this block
        /// from the body block in the output.
        /// </summary>
        private const string HeaderMarkup =
            "<div class=\"card mb-3\"><img class=\"card-img-top\" src=\"../assets/img/generic/13.jpg\" alt>\n" +
            "    <div class=\"card-body\"><div class=\"row justify-content-between align-items-center\"><div class=\"col\"><div class=\"media\"><div class=\"calendar mr-2\"><span class=\"calendar-month\">Dec</span><span class=\"calendar-day\">31 </span></div>\n" +
            "                    <div class=\"media-body fs--1\"><h5 class=\"fs-0\">Inventario</h5>\n" +
            "                        <p class=\"mb-0\">Creado por<a href=\"#!\"> Gerente de Compras</a></p></div></div></div></div></div></div>\n";

        /// <summary>
        /// Body row split into two Bootstrap columns: an eight-wide description card and a
        /// four-wide sticky sidebar with date, time and location. Nothing else opens or closes
        /// elements around it, so every tag it opens must also be closed inside this one string.
        /// </summary>
        private const string BodyMarkup =
            "<div class=\"row no-gutters\"><div class=\"col-lg-8 pr-lg-2\"><div class=\"card mb-3 mb-lg-0\"><div class=\"card-body\"><h5 class=\"fs-0 mb-3\">Actividad a Realizar</h5>\n" +
            "                <p>Boston Harbor Now in partnership with the Friends of Christopher Columbus Park, the Wharf District Council and the City of Boston is proud to announce the New Year's Eve Midnight Harbor Fireworks! This beloved nearly 40-year old tradition is made possible by the generous support of local waterfront organizations and businesses and the support of the City of Boston and the Office of Mayor Marty Walsh.</p>\n" +
            "                <p>Join us as we ring in the New Year with a dazzling display over Boston Harbor. Public viewing is free and available from the Harborwalk of these suggested viewing locations:</p>\n" +
            "                <ul><li>Christopher Columbus Park, North End</li>\n" +
            "                    <li>Fan Pier, Seaport District</li>\n" +
            "                    <li>East Boston Harborwalk</li></ul>\n" +
            "                <p>The show will begin promptly at midnight.</p>\n" +
            "                <p>Register here for a reminder and updates about the harbor fireworks and other waterfront public programs as they become available. Be the first to be notified for popular waterfront New Year's Eve public activities.</p></div></div></div>\n" +
            "    <div class=\"col-lg-4 pl-lg-2\"><div class=\"sticky-top sticky-sidebar\"><div class=\"card mb-3 fs--1\"><div class=\"card-body\"><h6>Dia y Hora</h6>\n" +
            "                    <p class=\"mb-1\">Mon, Dec 31, 2018, 11:59 PM – <br>Tue, Jan 1, 2019, 12:19 AM EST</p>\n" +
            "                    <h6 class=\"mt-4\">Locación:</h6>\n" +
            "                    <div class=\"mb-1\">Boston Harborwalk<br>Christopher Columbus Park<br>Boston, MA 02109<br>United States</div></div></div></div></div></div>";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers 0 and 1 are constant and the content never changes, so later
            // renders diff to no DOM updates. The order of these two calls is the order on the
            // page.
            builder.AddMarkupContent(0, HeaderMarkup);
            builder.AddMarkupContent(1, BodyMarkup);
        }
    }
}
