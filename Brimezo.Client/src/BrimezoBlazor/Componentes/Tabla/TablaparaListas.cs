/*
 * A table that shows its list a page at a time: PageSize rows per page, with the pager under it
 * when there is more than one page. The header fragment holds the header cells (th), the row
 * fragment the cells (td) of one item, and the footer fragment whole rows (tr). Pages name the
 * same parameters in English or in Spanish: Items/Listado, PageSize/Columnas,
 * TableHeader/Encabezado, RowTemplate/Filas, TableFooter/Pie.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Componentes.Paginador;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Tabla
{
    /// <summary>
    /// Tabla con paginación.
    /// </summary>
    public class TablaparaListas<TItem> : ProComponentBase
    {
        private int paginaActual = 1;

        protected string Classname => new CssBuilder("table table-sm table-striped fs--1 mb-0")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public IEnumerable<TItem> Items { get; set; }
        [Parameter] public IEnumerable<TItem> Listado { get => Items; set => Items = value; }
        /// <summary>
        /// Registros por página.
        /// </summary>
        [Parameter] public int PageSize { get; set; } = 10;
        [Parameter] public int Columnas { get => PageSize; set => PageSize = value; }
        /// <summary>
        /// Celdas de la cabecera (th).
        /// </summary>
        [Parameter] public RenderFragment TableHeader { get; set; }
        [Parameter] public RenderFragment Encabezado { get => TableHeader; set => TableHeader = value; }
        /// <summary>
        /// Celdas (td) de la fila de cada registro.
        /// </summary>
        [Parameter] public RenderFragment<TItem> RowTemplate { get; set; }
        [Parameter] public RenderFragment<TItem> Filas { get => RowTemplate; set => RowTemplate = value; }
        /// <summary>
        /// Filas (tr) del pie de la tabla.
        /// </summary>
        [Parameter] public RenderFragment TableFooter { get; set; }
        [Parameter] public RenderFragment Pie { get => TableFooter; set => TableFooter = value; }

        private int PaginasTotales => PageSize > 0 ? (int)Math.Ceiling((Items?.Count() ?? 0) / (double)PageSize) : 1;

        protected override void OnParametersSet()
        {
            if (paginaActual > PaginasTotales)
                paginaActual = Math.Max(PaginasTotales, 1);
        }

        private void SeleccionarPagina(int pagina) => paginaActual = pagina;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var registros = Items ?? Enumerable.Empty<TItem>();
            if (PageSize > 0)
                registros = registros.Skip((paginaActual - 1) * PageSize).Take(PageSize);

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive");
            builder.OpenElement(2, "table");
            builder.AddMultipleAttributes(3, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(4, "class", Classname);
            builder.AddAttribute(5, "style", Style);
            builder.OpenElement(6, "thead");
            builder.AddAttribute(7, "class", "bg-200 text-900");
            builder.OpenElement(8, "tr");
            builder.AddContent(9, TableHeader);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(10, "tbody");
            foreach (var item in registros)
            {
                builder.OpenElement(11, "tr");
                builder.AddContent(12, RowTemplate, item);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (TableFooter != null)
            {
                builder.OpenElement(13, "tfoot");
                builder.AddContent(14, TableFooter);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<Paginacion>(15);
            builder.AddComponentParameter(16, "PaginaActual", paginaActual);
            builder.AddComponentParameter(17, "PaginasTotales", PaginasTotales);
            builder.AddComponentParameter(18, "PaginaSeleccionada", EventCallback.Factory.Create<int>(this, SeleccionarPagina));
            builder.CloseComponent();
        }
    }
}
