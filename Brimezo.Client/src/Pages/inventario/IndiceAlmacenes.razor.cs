/*
 * Shows the warehouse catalogue to admin users as a card built by hand in BuildRenderTree rather
 * than in Razor markup. OnInitializedAsync fills Almacenes through RecargarLista and then clears
 * Cargando. PintarContenido reads both fields to choose between a spinner, an empty-list message
 * or the table. Each table row comes from PintarFila. Its edit button navigates to the form with
 * the warehouse id, and its delete button calls EliminarAlmacen, which reports the outcome and
 * reloads the list so the next render matches the server.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// Catálogo de almacenes. UI mínima: lista + crear/editar + borrar.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/indice-almacenes")]
    public class IndiceAlmacenes : ComponentBase
    {
        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts as an empty list rather than null, so PintarContenido can read Count on every
        /// render, including after a failed load.
        /// </summary>
        private List<Almacen> Almacenes { get; set; } = new();
        /// <summary>
        /// Stays true until the first load finishes, because Blazor renders once while
        /// OnInitializedAsync is still awaiting, and that render shows the spinner. It is never set
        /// back to true, so reloads after a deletion keep the old table visible until the new list
        /// arrives.
        /// </summary>
        private bool Cargando = true;

        protected override async Task OnInitializedAsync()
        {
            // The flag is cleared only after this await, so the loading state covers the whole
            // request; the framework renders again when the method completes.
            await RecargarLista();
            Cargando = false;
        }

        /// <summary>
        /// Replaces Almacenes only when the call succeeds and returns a body. On an error or a null
        /// response the previous list is kept, which on the first load is the empty list, so the
        /// page then shows the no-warehouses message.
        /// </summary>
        private async Task RecargarLista()
        {
            var resultado = await repositorio.Get<List<Almacen>>("api/Inventario/almacenes");
            if (!resultado.Error && resultado.Response is not null)
            {
                Almacenes = resultado.Response;
            }
        }

        /// <summary>
        /// Deletes by AlmacenId. On failure the response body becomes the error text and the list
        /// is left untouched. On success a confirmation is shown and the list is fetched again, so
        /// the deleted row disappears.
        /// </summary>
        private async Task EliminarAlmacen(Almacen almacen)
        {
            var respuesta = await repositorio.Delete($"api/Inventario/almacenes/{almacen.AlmacenId}");
            if (respuesta.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Almacén eliminado");
            await RecargarLista();
        }

        /// <summary>
        /// PintarCabecera and PintarContenido are passed as RenderFragment delegates, so they run
        /// each time the card renders and read the current values of Cargando and Almacenes.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)PintarCabecera);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(6, "\n");
                tarjeta.OpenComponent<CardContenido>(7);
                tarjeta.AddComponentParameter(8, "Class", "card-body p-0");
                tarjeta.AddAttribute(9, "ChildContent", (RenderFragment)PintarContenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void PintarCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            builder.OpenComponent<Texto>(4);
            builder.AddComponentParameter(5, "Typo", Typo.h5);
            builder.AddComponentParameter(6, "Class", "mb-0");
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(8, "Almacenes")));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(9, "\n");

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-auto");
            builder.OpenComponent<Enlace>(12);
            builder.AddComponentParameter(13, "Class", "btn btn-primary btn-sm");
            // Relative link with no id, which opens the creation form; editing goes to the same
            // route with the warehouse id appended.
            builder.AddComponentParameter(14, "Href", "formulario-almacen");
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenComponent<Icono>(16);
                enlace.AddComponentParameter(17, "Icon", "fa fa-plus mr-1");
                enlace.CloseComponent();
                enlace.AddMarkupContent(18, "Nuevo almacén\n");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void PintarContenido(RenderTreeBuilder builder)
        {
            // Order matters: the spinner check comes first, so the empty-list message can only
            // appear after loading has finished.
            if (Cargando)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "p-3");
                builder.OpenComponent<BarraProgresivaCircular>(2);
                builder.AddComponentParameter(3, "IsLoading", true);
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            if (Almacenes.Count == 0)
            {
                builder.AddMarkupContent(4, "<div class=\"p-3 text-500 fs--1\">Aún no hay almacenes registrados.</div>");
                return;
            }

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "table-responsive");
            builder.OpenElement(7, "table");
            builder.AddAttribute(8, "class", "table table-sm table-striped table-hover mb-0");
            // The header row is fixed, so it is emitted as one static markup frame; its six
            // columns must stay in step with the six cells that PintarFila writes.
            builder.AddMarkupContent(9,
                "<thead class=\"thead-dark\"><tr><th>Nombre</th>\n" +
                "<th>Clave</th>\n" +
                "<th>Zona</th>\n" +
                "<th class=\"text-right\">Contenedores</th>\n" +
                "<th>Flags</th>\n" +
                "<th class=\"text-right\"></th></tr></thead>\n");
            builder.OpenElement(10, "tbody");
            // PintarFila writes into this same builder with sequence numbers from 20 upward, which
            // stay clear of the 0–10 used here; the same numbers repeat for every row, as Blazor
            // expects inside a loop.
            foreach (var almacen in Almacenes)
            {
                PintarFila(builder, almacen);
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void PintarFila(RenderTreeBuilder builder, Almacen almacen)
        {
            builder.OpenElement(20, "tr");

            builder.OpenElement(21, "td");
            builder.AddContent(22, almacen.Nombre);
            builder.CloseElement();

            builder.OpenElement(23, "td");
            // A null key shows an em dash instead of an empty cell.
            builder.AddContent(24, almacen.ClavedeAlmacenaje ?? "—");
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddContent(26, almacen.ZonaAlmacenaje);
            builder.CloseElement();

            builder.OpenElement(27, "td");
            builder.AddAttribute(28, "class", "text-right");
            // A null Contenedores collection counts as 0, so the cell always shows a number.
            builder.AddContent(29, almacen.Contenedores?.Count ?? 0);
            builder.CloseElement();

            builder.OpenElement(30, "td");
            builder.AddAttribute(31, "class", "fs--2");
            // Each flag adds its own badge independently, so a warehouse with all three flags
            // false leaves this cell empty, and one with all three true shows three badges.
            if (almacen.IncluirEnExistencias)
            {
                builder.AddMarkupContent(32, "<span class=\"badge badge-soft-success mr-1\">Existencias</span>");
            }
            if (almacen.EsAlmacenSeco)
            {
                builder.AddMarkupContent(33, "<span class=\"badge badge-soft-info mr-1\">Seco</span>");
            }
            if (almacen.EsAlmacenInterior)
            {
                builder.AddMarkupContent(34, "<span class=\"badge badge-soft-info mr-1\">Interior</span>");
            }
            builder.CloseElement();

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "text-right");

            builder.OpenComponent<Boton>(37);
            builder.AddComponentParameter(38, "Class", "btn btn-falcon-default btn-sm mr-1");
            builder.AddComponentParameter(39, "ButtonType", ButtonType.Button);
            // almacen is the foreach variable, which C# creates fresh for each iteration, so each
            // row's button captures its own warehouse. Passing this as the receiver makes the page
            // render again after the handler runs.
            builder.AddComponentParameter(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => navigationManager.NavigateTo($"/formulario-almacen/{almacen.AlmacenId}")));
            builder.AddAttribute(41, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(42);
                boton.AddComponentParameter(43, "Icon", "fas fa-edit");
                boton.CloseComponent();
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(44, "\n");

            builder.OpenComponent<Boton>(45);
            builder.AddComponentParameter(46, "Class", "btn btn-falcon-default btn-sm text-danger");
            builder.AddComponentParameter(47, "ButtonType", ButtonType.Button);
            // The lambda returns EliminarAlmacen's Task, so the EventCallback awaits the delete
            // and the reload before it triggers the re-render that shows the updated list.
            builder.AddComponentParameter(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => EliminarAlmacen(almacen)));
            builder.AddAttribute(49, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(50);
                boton.AddComponentParameter(51, "Icon", "fas fa-trash");
                boton.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            builder.CloseElement();
        }
    }
}
