/*
 * A pager: previous and next buttons around the page numbers near the current page (two on each
 * side, plus the first and the last). Clicking a page other than the current one raises
 * PaginaSeleccionada with its number; pages count from 1.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Paginador
{
    /// <summary>
    /// Paginación de listados.
    /// </summary>
    public class Paginacion : ComponentBase
    {
        /// <summary>
        /// Number of page buttons shown on each side of the current page.
        /// </summary>
        private const int Radio = 2;

        /// <summary>
        /// Seleccionar writes this field too, but a parent re-render sets it again from the
        /// parent's value.
        /// </summary>
        [Parameter] public int PaginaActual { get; set; } = 1;
        [Parameter] public int PaginasTotales { get; set; }
        [Parameter] public EventCallback<int> PaginaSeleccionada { get; set; }

        /// <summary>
        /// Ignores out-of-range numbers and the current page; Anterior on page 1 asks for page 0
        /// and is dropped here as well as being disabled.
        /// </summary>
        private async Task Seleccionar(int pagina)
        {
            if (pagina < 1 || pagina > PaginasTotales || pagina == PaginaActual)
                return;
            PaginaActual = pagina;
            await PaginaSeleccionada.InvokeAsync(pagina);
        }

        private IEnumerable<int> Paginas()
        {
            // The SortedSet drops duplicates and keeps pages in order; for page 5 of 10 it holds
            // 1, 3, 4, 5, 6, 7 and 10.
            var paginas = new SortedSet<int> { 1, PaginasTotales };
            for (int i = PaginaActual - Radio; i <= PaginaActual + Radio; i++)
                if (i >= 1 && i <= PaginasTotales)
                    paginas.Add(i);
            return paginas;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // With zero or one page there is nothing to move between, so no pager is drawn.
            if (PaginasTotales <= 1)
                return;
            builder.OpenElement(0, "nav");
            builder.AddAttribute(1, "aria-label", "Paginación");
            builder.OpenElement(2, "ul");
            builder.AddAttribute(3, "class", "pagination pagination-sm mb-0");
            AgregarPagina(builder, 4, PaginaActual - 1, "Anterior", PaginaActual > 1, false);
            int anterior = 0;
            foreach (var pagina in Paginas())
            {
                // A gap of more than one page gets an ellipsis; anterior starts at 0, so page 1
                // never gets one. Page 5 of 10 shows 1 … 3 4 5 6 7 … 10.
                if (pagina - anterior > 1)
                    AgregarPagina(builder, 5, 0, "…", false, false);
                AgregarPagina(builder, 6, pagina, pagina.ToString(), true, pagina == PaginaActual);
                anterior = pagina;
            }
            AgregarPagina(builder, 7, PaginaActual + 1, "Siguiente", PaginaActual < PaginasTotales, false);
            builder.CloseElement();
            builder.CloseElement();
        }

        private void AgregarPagina(RenderTreeBuilder builder, int secuencia, int pagina, string texto, bool habilitada, bool activa)
        {
            // Each button is wrapped in its own region so the inner sequence numbers 0 to 7 can
            // repeat across calls and loop passes without confusing the diff.
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "li");
            // Active wins over disabled; the current page is shown as active while the "…" and
            // edge arrows can be disabled.
            builder.AddAttribute(1, "class", activa ? "page-item active" : habilitada ? "page-item" : "page-item disabled");
            builder.OpenElement(2, "button");
            builder.AddAttribute(3, "type", "button");
            builder.AddAttribute(4, "class", "page-link");
            // A false value leaves the disabled attribute out entirely.
            builder.AddAttribute(5, "disabled", !habilitada);
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seleccionar(pagina)));
            builder.AddContent(7, texto);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
