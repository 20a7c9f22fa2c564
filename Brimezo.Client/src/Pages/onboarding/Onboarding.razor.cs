/*
 * Builds the administrator setup-progress page by hand in BuildRenderTree instead of Razor markup,
 * from one OnboardingStatusDTO fetched from api/Onboarding/status. OnInitializedAsync and the
 * header's refresh button both call Recargar. Recargar sets the Cargando flag around the fetch and
 * replaces Status only when a response arrives without error. BuildRenderTree always draws the
 * summary card first, then either a loading spinner or one card per item category. Each item row
 * takes its colors and labels from the three static state switches at the end.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.onboarding
{
    /// <summary>
    /// Only users in the admin role reach this route; both are declared as attributes because the
    /// component has no Razor directives.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/onboarding")]
    public class Onboarding : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = default!;
        [Inject] private IRepositorio repositorio { get; set; } = default!;

        /// <summary>
        /// Stays null until the first successful fetch, and keeps its last good value when a later
        /// reload fails.
        /// </summary>
        private OnboardingStatusDTO? Status;
        /// <summary>
        /// Starts true so that the render before the first fetch completes shows the spinner rather
        /// than empty groups.
        /// </summary>
        private bool Cargando = true;

        /// <summary>
        /// Counts every item the same and guards against dividing by zero. For example, 3 done of 7
        /// gives 42.86, which rounds to 43. Math.Round rounds midpoints to even, so 1 of 8 gives
        /// 12.5, which becomes 12.
        /// </summary>
        private int Porcentaje =>
            (Status != null && Status.TotalItems != 0)
                ? (int)Math.Round(100.0 * Status.DoneItems / Status.TotalItems)
                : 0;

        /// <summary>
        /// Sequence numbers are fixed per call site and kept unique across the helpers: 0–2 for the
        /// summary card, 3–34 for its header, 35–47 for the bar, 48–51 for the spinner, 52–68 for
        /// groups and 69–111 for items. The diffing compares these numbers, so a new call needs its
        /// own unused constant.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                RenderCabeceraResumen(tarjeta);
                // With no status, or with zero items, the card shows only its header and no
                // progress bar.
                if (Status != null && Status.TotalItems > 0)
                {
                    RenderBarraProgreso(tarjeta);
                }
            }));
            builder.CloseComponent();

            // The summary card above is drawn even while loading. During a reload it therefore
            // keeps showing the previous counts next to the spinner.
            if (Cargando)
            {
                builder.OpenElement(48, "div");
                builder.AddAttribute(49, "class", "p-3");
                builder.OpenComponent<BarraProgresivaCircular>(50);
                builder.AddComponentParameter(51, "IsLoading", true);
                builder.CloseComponent();
                builder.CloseElement();
                // Returning here skips the group cards until the fetch finishes.
                return;
            }

            if (Status != null)
            {
                // GroupBy keeps categories in the order they first appear in Items, and keeps item
                // order within each group, so the server's order is preserved.
                foreach (var grupo in Status.Items.GroupBy(x => x.Category))
                {
                    RenderGrupo(builder, grupo);
                }
            }
        }

        /// <summary>
        /// The header is split into a title column and a col-auto column that holds the counters
        /// and the refresh button.
        /// </summary>
        private void RenderCabeceraResumen(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(3);
            builder.AddComponentParameter(4, "Class", "card-header");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(6, "div");
                cabecera.AddAttribute(7, "class", "row align-items-center");

                cabecera.OpenElement(8, "div");
                cabecera.AddAttribute(9, "class", "col");
                cabecera.OpenComponent<Texto>(10);
                cabecera.AddComponentParameter(11, "Typo", Typo.h5);
                cabecera.AddComponentParameter(12, "Class", "mb-0");
                cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(titulo =>
                    titulo.AddMarkupContent(14, "Configuración inicial")));
                cabecera.CloseComponent();
                cabecera.AddMarkupContent(15, "\n");
                cabecera.AddMarkupContent(16, "<small class=\"text-500 fs--2\">Lo necesario para que las órdenes, pagos, facturación e inventario funcionen completos.</small>");
                cabecera.CloseElement();
                cabecera.AddMarkupContent(17, "\n");

                cabecera.OpenElement(18, "div");
                cabecera.AddAttribute(19, "class", "col-auto");
                // Badges wait for data. The done badge shows even when the count is 0, but the
                // pending badge appears only when something is pending.
                if (Status != null)
                {
                    cabecera.OpenElement(20, "span");
                    cabecera.AddAttribute(21, "class", "badge badge-soft-success mr-1");
                    cabecera.AddContent(22, Status.DoneItems);
                    cabecera.AddContent(23, " listo(s)");
                    cabecera.CloseElement();
                    if (Status.PendingItems > 0)
                    {
                        cabecera.OpenElement(24, "span");
                        cabecera.AddAttribute(25, "class", "badge badge-soft-warning");
                        cabecera.AddContent(26, Status.PendingItems);
                        cabecera.AddContent(27, " pendiente(s)");
                        cabecera.CloseElement();
                    }
                }
                cabecera.OpenComponent<Boton>(28);
                cabecera.AddComponentParameter(29, "Class", "btn btn-falcon-default btn-sm ml-1");
                cabecera.AddComponentParameter(30, "ButtonType", ButtonType.Button);
                // Because the callback is bound to this component, it re-renders once Recargar
                // finishes, which shows the new Status and clears the spinner.
                cabecera.AddComponentParameter(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recargar));
                cabecera.AddAttribute(32, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(33);
                    boton.AddComponentParameter(34, "Icon", "fas fa-sync");
                    boton.CloseComponent();
                }));
                cabecera.CloseComponent();
                cabecera.CloseElement();

                cabecera.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The bar's width and aria-valuenow both come from Porcentaje, so the visual and the
        /// accessible value always agree.
        /// </summary>
        private void RenderBarraProgreso(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardContenido>(35);
            builder.AddComponentParameter(36, "Class", "card-body p-0");
            builder.AddAttribute(37, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(38, "div");
                contenido.AddAttribute(39, "class", "progress");
                contenido.AddAttribute(40, "style", "height:6px; border-radius:0");
                contenido.OpenElement(41, "div");
                contenido.AddAttribute(42, "class", "progress-bar bg-success");
                contenido.AddAttribute(43, "role", "progressbar");
                contenido.AddAttribute(44, "style", $"width:{Porcentaje}%");
                contenido.AddAttribute(45, "aria-valuenow", Porcentaje);
                contenido.AddAttribute(46, "aria-valuemin", "0");
                contenido.AddAttribute(47, "aria-valuemax", "100");
                contenido.CloseElement();
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// One card per category. The key is added with AddContent, so the category text is encoded
        /// rather than treated as markup.
        /// </summary>
        private void RenderGrupo(RenderTreeBuilder builder, IGrouping<string, OnboardingItemDTO> grupo)
        {
            builder.OpenComponent<Card>(52);
            builder.AddComponentParameter(53, "Class", "card mb-3");
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(55);
                tarjeta.AddComponentParameter(56, "Class", "card-header");
                tarjeta.AddAttribute(57, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(58);
                    cabecera.AddComponentParameter(59, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(60, "Class", "mb-0");
                    cabecera.AddAttribute(61, "ChildContent", (RenderFragment)(titulo =>
                        titulo.AddContent(62, grupo.Key)));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(63, "\n");

                tarjeta.OpenComponent<CardContenido>(64);
                tarjeta.AddComponentParameter(65, "Class", "card-body p-0");
                tarjeta.AddAttribute(66, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(67, "div");
                    contenido.AddAttribute(68, "class", "list-group list-group-flush");
                    // RenderItem emits the same sequence numbers on every pass, as a loop in Razor
                    // markup would, so rows are matched by position when the list changes.
                    foreach (var item in grupo)
                    {
                        RenderItem(contenido, item);
                    }
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits one list row with three columns: a state-colored icon circle, the title with
        /// description and detail, and the state badge with an optional call-to-action link.
        /// </summary>
        private void RenderItem(RenderTreeBuilder builder, OnboardingItemDTO item)
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "list-group-item");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "row align-items-center");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-auto");
            builder.OpenElement(75, "span");
            // The circle is green for Done, amber for Partial, and grey for any other state.
            builder.AddAttribute(76, "class", CirculoEstado(item.State));
            builder.AddAttribute(77, "style", "width:36px; height:36px; display:inline-flex; align-items:center; justify-content:center; border-radius:50%");
            builder.OpenComponent<Icono>(78);
            builder.AddComponentParameter(79, "Icon", item.Icon);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(80, "\n");

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "col");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "d-flex align-items-center");
            builder.OpenComponent<Texto>(85);
            builder.AddComponentParameter(86, "Typo", Typo.normal);
            builder.AddComponentParameter(87, "Class", "mb-0 font-weight-bold mr-2");
            builder.AddAttribute(88, "ChildContent", (RenderFragment)(titulo =>
                titulo.AddContent(89, item.Title)));
            builder.CloseComponent();
            // The "Requerido" badge flags a critical step only while it is unfinished. It
            // disappears once the state is Done, so Partial critical steps still show it.
            if (item.Critical && item.State != OnboardingState.Done)
            {
                builder.AddMarkupContent(90, "<span class=\"badge badge-soft-danger fs--2\">Requerido</span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(91, "\n");
            builder.OpenElement(92, "small");
            builder.AddAttribute(93, "class", "text-500 fs--2 d-block");
            builder.AddContent(94, item.Description);
            builder.CloseElement();
            // A detail line appears only when it has visible text. Its color follows the state,
            // and every state other than Done or Partial is shown in red.
            if (!string.IsNullOrWhiteSpace(item.Detail))
            {
                var colorDetalle = item.State == OnboardingState.Done
                    ? "text-success"
                    : item.State == OnboardingState.Partial ? "text-warning" : "text-danger";
                builder.OpenElement(95, "small");
                builder.AddAttribute(96, "class", colorDetalle + " fs--2 d-block");
                builder.AddContent(97, item.Detail);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n");

            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "col-auto");
            builder.OpenElement(101, "span");
            builder.AddAttribute(102, "class", "badge " + BadgeEstado(item.State) + " mr-2");
            builder.AddContent(103, TextoEstado(item.State));
            builder.CloseElement();
            // The link is omitted when CtaLink is blank. Finished steps get a neutral button and
            // unfinished ones get the primary style.
            if (!string.IsNullOrWhiteSpace(item.CtaLink))
            {
                builder.OpenComponent<Enlace>(104);
                builder.AddComponentParameter(105, "Class", item.State == OnboardingState.Done ? "btn btn-falcon-default btn-sm" : "btn btn-primary btn-sm");
                builder.AddComponentParameter(106, "Href", item.CtaLink);
                builder.AddAttribute(107, "ChildContent", (RenderFragment)(enlace =>
                {
                    // Only a null label falls back to "Configurar"; an empty CtaLabel renders as
                    // an empty label.
                    enlace.AddContent(108, item.CtaLabel ?? "Configurar");
                    enlace.AddContent(109, " ");
                    enlace.OpenComponent<Icono>(110);
                    enlace.AddComponentParameter(111, "Icon", "fas fa-chevron-right");
                    enlace.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Because of the await, Blazor renders once with Cargando true before the response
            // arrives.
            await Recargar();
        }

        /// <summary>
        /// Shared by the first load and the refresh button. Cargando is cleared after every
        /// completed call, whether the request failed or not.
        /// </summary>
        private async Task Recargar()
        {
            Cargando = true;
            var r = await repositorio.Get<OnboardingStatusDTO>("api/Onboarding/status");
            // An error or an empty response leaves Status untouched. On the first load, that means
            // the page shows only the header with no badges or groups.
            if (!r.Error && r.Response != null)
            {
                Status = r.Response;
            }
            Cargando = false;
        }

        /// <summary>
        /// The fallback arm makes every state other than Done or Partial look like a pending step.
        /// The same holds for BadgeEstado and TextoEstado below.
        /// </summary>
        private static string CirculoEstado(OnboardingState s) => s switch
        {
            OnboardingState.Done => "bg-soft-success text-success",
            OnboardingState.Partial => "bg-soft-warning text-warning",
            _ => "bg-soft-secondary text-secondary"
        };

        private static string BadgeEstado(OnboardingState s) => s switch
        {
            OnboardingState.Done => "badge-soft-success",
            OnboardingState.Partial => "badge-soft-warning",
            _ => "badge-soft-secondary"
        };

        private static string TextoEstado(OnboardingState s) => s switch
        {
            OnboardingState.Done => "Listo",
            OnboardingState.Partial => "Parcial",
            _ => "Pendiente"
        };
    }
}
