/*
 * A table over Items: Cabecera holds the header cells, Filas draws the cells of one item's row,
 * Pie the footer; when there are no items the SinRegistros content fills one row. Pages name the
 * fragments in English or in Spanish: TableHeader/Cabecera, RowTemplate/Filas, TableFooter/Pie, Items/Listado.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Tabla
{
    /// <summary>
    /// Tabla de registros.
    /// </summary>
    public class Tabla<TItem> : ProComponentBase
    {
        protected string Classname => new CssBuilder("table table-sm table-striped fs--1 mb-0")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public IEnumerable<TItem> Items { get; set; }
        /// <summary>
        /// Celdas de la cabecera (th).
        /// </summary>
        [Parameter] public RenderFragment Cabecera { get; set; }
        /// <summary>
        /// Celdas (td) de la fila de cada registro.
        /// </summary>
        [Parameter] public RenderFragment<TItem> Filas { get; set; }
        [Parameter] public RenderFragment Pie { get; set; }
        [Parameter] public RenderFragment TableHeader { get => Cabecera; set => Cabecera = value; }
        [Parameter] public RenderFragment<TItem> RowTemplate { get => Filas; set => Filas = value; }
        [Parameter] public RenderFragment TableFooter { get => Pie; set => Pie = value; }
        [Parameter] public IEnumerable<TItem> Listado { get => Items; set => Items = value; }
        /// <summary>
        /// Contenido cuando no hay registros.
        /// </summary>
        [Parameter] public RenderFragment SinRegistros { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive");
            builder.OpenElement(2, "table");
            builder.AddMultipleAttributes(3, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(4, "class", Classname);
            builder.AddAttribute(5, "style", Style);
            builder.OpenElement(6, "thead");
            builder.AddAttribute(7, "class", "bg-200 text-900");
            builder.OpenElement(8, "tr");
            builder.AddContent(9, Cabecera);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(10, "tbody");
            bool hayRegistros = false;
            foreach (var item in Items ?? new List<TItem>())
            {
                hayRegistros = true;
                builder.OpenElement(11, "tr");
                builder.AddContent(12, Filas, item);
                builder.CloseElement();
            }
            if (!hayRegistros && SinRegistros != null)
            {
                builder.OpenElement(13, "tr");
                builder.OpenElement(14, "td");
                builder.AddAttribute(15, "colspan", "100");
                builder.AddContent(16, SinRegistros);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            if (Pie != null)
            {
                builder.OpenElement(17, "tfoot");
                builder.AddContent(18, Pie);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
