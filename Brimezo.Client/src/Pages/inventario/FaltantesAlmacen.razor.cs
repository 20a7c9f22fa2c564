/*
 * Renders an admin page listing accepted orders not yet applied to stock and products whose stock
 * falls short, with its markup built by hand in BuildRenderTree rather than Razor markup. Both
 * lists come from two GET calls that Cargar runs side by side, on first load and whenever the
 * refresh button is pressed. AplicarTodas sends one POST to apply every pending order, turns the
 * returned counts into a result message, then reloads both lists while keeping that message.
 * Cargando and Aplicando drive the spinners and disabled buttons, while MensajeResultado and
 * HayAdvertencias choose the alert's text and colour.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// The route and role attribute make this page reachable at /faltantes-almacen only for users
    /// in the admin role.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/faltantes-almacen")]
    public class FaltantesAlmacen : ComponentBase
    {
        /// <summary>
        /// Shared client for the API; its Get and Post results expose an Error flag and a Response
        /// payload, which every load and the apply call check before use.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Starts true, so the first render shows the spinner and disables refresh until
        /// OnInitializedAsync has finished its first load.
        /// </summary>
        private bool Cargando = true;
        private bool Aplicando;
        /// <summary>
        /// Null or empty hides the result alert entirely; Cargar clears it, and AplicarTodas sets
        /// it.
        /// </summary>
        private string MensajeResultado;
        /// <summary>
        /// Only read while a message is shown, and always set together with that message in
        /// AplicarTodas, so Cargar leaves it unchanged.
        /// </summary>
        private bool HayAdvertencias;
        /// <summary>
        /// Both lists start empty so the render methods can read Count before any response arrives;
        /// loads replace them whole instead of editing them.
        /// </summary>
        private List<FaltanteAlmacenDTO> Faltantes { get; set; } = new();
        private List<OrdenPendienteDTO> OrdenesPendientes { get; set; } = new();

        /// <summary>
        /// Root card whose header and body are separate methods passed as RenderFragment delegates;
        /// the fixed sequence numbers let Blazor's diff match frames between renders, so each
        /// method keeps its own number range.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderCabecera);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(6);
                tarjeta.AddComponentParameter(7, "Class", "card-body");
                tarjeta.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderContenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "row align-items-center");

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col");
            builder.OpenComponent<Texto>(14);
            builder.AddComponentParameter(15, "Typo", Typo.h5);
            builder.AddComponentParameter(16, "Class", "mb-0");
            builder.AddComponentParameter(17, "ChildContent", (RenderFragment)(titulo =>
            {
                titulo.AddContent(18, "Faltantes de Almacén");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(19, "<small class=\"text-500 fs--2\">Órdenes aceptadas pendientes de aplicar al inventario y productos con stock insuficiente.</small>");
            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-auto");
            builder.OpenComponent<Boton>(22);
            builder.AddComponentParameter(23, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(24, "ButtonType", ButtonType.Button);
            // After Blazor awaits this handler it re-renders, so the refreshed lists appear
            // without an explicit StateHasChanged.
            builder.AddComponentParameter(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
            // Also disabled during the reload that AplicarTodas runs at its end, which blocks a
            // second load from overlapping it.
            builder.AddComponentParameter(26, "Disabled", Cargando);
            builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(28);
                boton.AddComponentParameter(29, "Icon", "fas fa-sync");
                boton.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderContenido(RenderTreeBuilder builder)
        {
            // While loading, only the spinner replaces the lists and the result alert; the header
            // with its refresh button is still drawn.
            if (Cargando)
            {
                builder.OpenComponent<BarraProgresivaCircular>(30);
                builder.AddComponentParameter(31, "IsLoading", true);
                builder.CloseComponent();
                return;
            }

            RenderOrdenesPendientes(builder);
            builder.AddMarkupContent(32, "<hr>");
            RenderFaltantes(builder);

            // Drawn after both lists, so a message that AplicarTodas restored after its reload
            // appears beneath the refreshed tables.
            if (!string.IsNullOrEmpty(MensajeResultado))
            {
                builder.OpenElement(33, "div");
                // For example, 3 orders applied with 2 stock warnings gives a yellow alert, 3 with
                // 0 warnings gives a green one, and a failed request also gives yellow.
                builder.AddAttribute(34, "class", "alert " + (HayAdvertencias ? "alert-warning" : "alert-success") + " mt-3 py-2");
                builder.AddContent(35, MensajeResultado);
                builder.CloseElement();
            }
        }

        private void RenderOrdenesPendientes(RenderTreeBuilder builder)
        {
            builder.OpenElement(40, "div");
            builder.AddAttribute(41, "class", "mb-4");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "d-flex align-items-center justify-content-between mb-2");
            builder.OpenComponent<Texto>(44);
            builder.AddComponentParameter(45, "Typo", Typo.h6);
            builder.AddComponentParameter(46, "Class", "mb-0");
            builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(titulo =>
            {
                titulo.AddContent(48, "Órdenes sin aplicar al inventario ");
                if (OrdenesPendientes.Count > 0)
                {
                    titulo.OpenElement(49, "span");
                    titulo.AddAttribute(50, "class", "badge badge-soft-warning ml-2");
                    titulo.AddContent(51, OrdenesPendientes.Count);
                    titulo.CloseElement();
                }
            }));
            builder.CloseComponent();

            // The apply button exists only when something is pending; with an empty list the
            // section shows the all-applied notice instead.
            if (OrdenesPendientes.Count > 0)
            {
                builder.OpenComponent<Boton>(52);
                builder.AddComponentParameter(53, "Class", "btn btn-primary btn-sm");
                builder.AddComponentParameter(54, "ButtonType", ButtonType.Button);
                builder.AddComponentParameter(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AplicarTodas));
                // Disabled while the POST runs so a second click cannot send the request again.
                builder.AddComponentParameter(56, "Disabled", Aplicando);
                builder.AddComponentParameter(57, "ChildContent", (RenderFragment)(boton =>
                {
                    if (Aplicando)
                    {
                        boton.AddMarkupContent(58, "<span class=\"spinner-border spinner-border-sm mr-1\" role=\"status\"></span>");
                    }
                    else
                    {
                        boton.OpenComponent<Icono>(59);
                        boton.AddComponentParameter(60, "Icon", "fas fa-arrow-down mr-1");
                        boton.CloseComponent();
                    }
                    boton.AddContent(61, " Aplicar todas al inventario");
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            if (OrdenesPendientes.Count == 0)
            {
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "alert alert-success py-2 mb-0");
                builder.OpenComponent<Icono>(64);
                builder.AddComponentParameter(65, "Icon", "fas fa-check-circle mr-1");
                builder.CloseComponent();
                builder.AddContent(66, " Todas las órdenes están aplicadas al inventario.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "table-responsive");
                builder.OpenElement(69, "table");
                builder.AddAttribute(70, "class", "table table-sm table-hover mb-0");
                builder.AddMarkupContent(71, "<thead class=\"thead-light\"><tr><th>Folio</th><th>Fecha</th><th>Cliente</th><th class=\"text-right\">Artículos</th></tr></thead>");
                builder.OpenElement(72, "tbody");
                // Every row reuses the same sequence numbers and has no key, so on re-render
                // Blazor matches rows by their position in the list.
                foreach (var orden in OrdenesPendientes)
                {
                    builder.OpenElement(73, "tr");

                    builder.OpenElement(74, "td");
                    builder.OpenElement(75, "strong");
                    builder.AddContent(76, orden.FolioOrden);
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(77, "td");
                    builder.AddAttribute(78, "class", "fs--2");
                    // Orders without a date show a dash instead of an empty cell.
                    builder.AddContent(79, orden.FechaOrden?.ToString("dd/MM/yyyy") ?? "—");
                    builder.CloseElement();

                    builder.OpenElement(80, "td");
                    builder.AddContent(81, orden.Cliente);
                    builder.CloseElement();

                    builder.OpenElement(82, "td");
                    builder.AddAttribute(83, "class", "text-right");
                    builder.AddContent(84, orden.TotalArticulos);
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void RenderFaltantes(RenderTreeBuilder builder)
        {
            builder.OpenElement(90, "div");

            builder.OpenComponent<Texto>(91);
            builder.AddComponentParameter(92, "Typo", Typo.h6);
            builder.AddComponentParameter(93, "Class", "mb-2");
            builder.AddComponentParameter(94, "ChildContent", (RenderFragment)(titulo =>
            {
                titulo.AddContent(95, "Productos con stock insuficiente ");
                if (Faltantes.Count > 0)
                {
                    titulo.OpenElement(96, "span");
                    titulo.AddAttribute(97, "class", "badge badge-soft-danger ml-2");
                    titulo.AddContent(98, Faltantes.Count);
                    titulo.CloseElement();
                }
            }));
            builder.CloseComponent();

            if (Faltantes.Count == 0)
            {
                builder.OpenElement(99, "div");
                builder.AddAttribute(100, "class", "alert alert-success py-2 mb-0");
                builder.OpenComponent<Icono>(101);
                builder.AddComponentParameter(102, "Icon", "fas fa-check-circle mr-1");
                builder.CloseComponent();
                builder.AddContent(103, " No hay faltantes de inventario.");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "table-responsive");
                builder.OpenElement(106, "table");
                builder.AddAttribute(107, "class", "table table-sm table-hover mb-0");
                builder.AddMarkupContent(108, "<thead class=\"thead-light\"><tr><th>Producto</th><th class=\"text-right\">Stock actual</th><th class=\"text-right\">Total pedido</th><th class=\"text-right\">Faltante</th></tr></thead>");
                builder.OpenElement(109, "tbody");
                foreach (var faltante in Faltantes)
                {
                    builder.OpenElement(110, "tr");

                    builder.OpenElement(111, "td");
                    builder.AddContent(112, faltante.Nombre);
                    builder.CloseElement();

                    builder.OpenElement(113, "td");
                    builder.AddAttribute(114, "class", "text-right");
                    // N2 gives two decimals with the current culture's group separator, so 1234.5
                    // shows as 1,234.50 under an English culture.
                    builder.AddContent(115, faltante.StockActual.ToString("N2"));
                    builder.CloseElement();

                    builder.OpenElement(116, "td");
                    builder.AddAttribute(117, "class", "text-right");
                    builder.AddContent(118, faltante.TotalPedido.ToString("N2"));
                    builder.CloseElement();

                    builder.OpenElement(119, "td");
                    builder.AddAttribute(120, "class", "text-right text-danger font-weight-bold");
                    builder.AddContent(121, faltante.Faltante.ToString("N2"));
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>
        /// The spinner shows first, because Cargando starts true; the lists appear once this await
        /// completes.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await Cargar();
        }

        private async Task Cargar()
        {
            // Clearing the message here means a plain refresh removes any earlier apply result.
            Cargando = true;
            MensajeResultado = null;
            // The two requests run at the same time and each writes only its own list, so neither
            // waits on the other or overwrites its data.
            await Task.WhenAll(CargarFaltantes(), CargarOrdenesPendientes());
            Cargando = false;
        }

        private async Task CargarFaltantes()
        {
            var response = await repositorio.Get<List<FaltanteAlmacenDTO>>("api/Inventario/faltantes");
            // On an error or a null payload the previous list is kept; on the first load it stays
            // empty, so the page shows its all-clear notice for that list.
            if (!response.Error && response.Response != null)
            {
                Faltantes = response.Response;
            }
        }

        private async Task CargarOrdenesPendientes()
        {
            var response = await repositorio.Get<List<OrdenPendienteDTO>>("api/Inventario/ordenes-pendientes");
            if (!response.Error && response.Response != null)
            {
                OrdenesPendientes = response.Response;
            }
        }

        private async Task AplicarTodas()
        {
            // Setting the flag and forcing a render before the await makes the button show its
            // spinner and turn disabled while the POST is in flight.
            Aplicando = true;
            MensajeResultado = null;
            StateHasChanged();

            // No body is sent, so the request names no orders; which orders get applied is decided
            // entirely by the endpoint.
            var response = await repositorio.Post<object, AplicarOrdenesPendientesResult>(
                "api/Inventario/aplicar-ordenes-pendientes", null);

            Aplicando = false;

            if (!response.Error && response.Response != null)
            {
                var result = response.Response;
                // Any warning count above zero switches the alert to the warning style and adds
                // the count to the text.
                HayAdvertencias = result.TotalAdvertencias > 0;
                MensajeResultado = HayAdvertencias
                    ? $"Se aplicaron {result.OrdenesAplicadas} orden(es) con {result.TotalAdvertencias} advertencia(s) de stock."
                    : $"Se aplicaron {result.OrdenesAplicadas} orden(es) correctamente.";
            }
            else
            {
                // A failed request reuses the warning colour, because there is no separate error
                // style.
                HayAdvertencias = true;
                MensajeResultado = "Ocurrió un error al aplicar las órdenes. Intenta de nuevo.";
            }

            // Cargar sets MensajeResultado to null, so the text is saved and put back after the
            // reload; while the reload runs the spinner hides it anyway, and it reappears beneath
            // the fresh lists.
            var mensaje = MensajeResultado;
            await Cargar();
            MensajeResultado = mensaje;
        }
    }
}
