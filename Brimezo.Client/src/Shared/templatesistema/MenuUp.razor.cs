/*
 * Renders the application's top navigation bar by hand with a RenderTreeBuilder, and runs its
 * company switcher and global search. On first initialization it loads the user's companies. On
 * every parameter set it reads the authentication state, rebuilds the searchable screens for that
 * user, and resets any search left over from a different user. Typing updates busquedaMenu, then a
 * delayed, cancellable request fetches matching stored records for administrators;
 * ResultadosBusqueda merges those records with locally matched screens on each render. A version
 * counter and a single CancellationTokenSource field together ensure only the newest request may
 * write results or clear the loading flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Auth;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using System.Security.Claims;
using Brimezo.Client.Shared.Navegacion;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;
using Estilos = Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Shared.templatesistema;

/// <summary>
/// Implements IDisposable so that a search still waiting on its delay or request is cancelled when
/// the component is removed.
/// </summary>
public class MenuUp : ComponentBase, IDisposable
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    [Inject] private ILoginService loginService { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }
    /// <summary>
    /// Can be null when no authentication state cascades here. OnParametersSetAsync then treats the
    /// user as null, so no record search runs and the screen options are requested for a null user.
    /// </summary>
    [CascadingParameter] private Task<AuthenticationState> AuthenticationStateTask { get; set; }

    /// <summary>
    /// Raw rows from the companies endpoint, possibly several per InquilinoId; they are read only
    /// to pick the default company.
    /// </summary>
    private List<UsuarioEmpresaRolDTO> empresasRoles = new();
    /// <summary>
    /// Holds one entry per InquilinoId, sorted by company name. It drives the selector options, and
    /// the selector stays hidden while this list is empty.
    /// </summary>
    private List<UsuarioEmpresaRolDTO> empresasUsuario = new();
    /// <summary>
    /// Holds the selected InquilinoId as Guid text so that it can be compared with the option
    /// values written into the select.
    /// </summary>
    private string empresaSeleccionada;
    /// <summary>
    /// Raw text of the search box, spaces included. Every reader trims it, so "  ab " counts as the
    /// two-character term "ab".
    /// </summary>
    private string busquedaMenu = string.Empty;
    /// <summary>
    /// Records returned by the server for the current term. They are listed before screens and are
    /// never filtered again on the client.
    /// </summary>
    private List<OpcionBusquedaMenu> resultadosRegistrosMenu = new();
    private List<OpcionBusquedaMenu> opcionesBusquedaMenu = new();
    /// <summary>
    /// Owned by the most recent CargarResultadosRegistrosMenu call. Each call cancels it before
    /// creating its own, and a finishing call nulls it only while it still points at that call's
    /// own source.
    /// </summary>
    private CancellationTokenSource busquedaMenuCancellationTokenSource;
    private bool buscandoRegistrosMenu;
    private bool falloBusquedaRegistrosMenu;
    /// <summary>
    /// Incremented by every record search and by a user change. An async call compares its captured
    /// value with this one to know whether a newer search or a different user has taken over.
    /// </summary>
    private int versionBusquedaMenu;
    /// <summary>
    /// Kept so a change of authenticated principal can be detected by reference, and used for the
    /// admin role check before records are queried.
    /// </summary>
    private ClaimsPrincipal usuarioMenu;

    /// <summary>
    /// Wraps the whole bar in BarraHerramientas and hands RenderizarBarra to it as ChildContent, so
    /// the bar's contents render inside that component. The sequence numbers passed to the builder
    /// are fixed literals that increase in source order; Blazor's diffing matches frames by them,
    /// so each one must stay constant for its position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Componentes.BarraHerramientas.BarraHerramientas>(0);
        builder.AddComponentParameter(1, "Class", "navbar navbar-light navbar-glass navbar-top sticky-kit navbar-expand");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderizarBarra);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds, in order, the toggler button with the logo, the brand link to "inicio", the search
    /// list item (shown only at large widths, per its classes) and the icon list. The toggler's
    /// data and aria attributes are passed as component parameters, so they reach the markup only
    /// through Boton.
    /// </summary>
    private void RenderizarBarra(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Componentes.Boton.Boton>(3);
        builder.AddComponentParameter(4, "Color", Estilos.Color.Inherit);
        builder.AddComponentParameter(5, "Class", "btn navbar-toggler mr-1 mr-sm-3");
        builder.AddComponentParameter(6, "data-toggle", "collapse");
        builder.AddComponentParameter(7, "data-target", "#navbarVerticalCollapse");
        builder.AddComponentParameter(8, "aria-controls", "navbarVerticalCollapse");
        builder.AddComponentParameter(9, "aria-expanded", "false");
        builder.AddComponentParameter(10, "aria-label", "Navegación");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(logo =>
        {
            logo.OpenComponent<Componentes.Imagen.Imagen>(12);
            logo.AddComponentParameter(13, "Class", "mr-2");
            logo.AddComponentParameter(14, "Src", "assets/img/illustrations/brimezo.PNG");
            logo.AddComponentParameter(15, "Alt", "");
            logo.AddComponentParameter(16, "width", "40");
            logo.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(17, "\n\n    ");

        builder.OpenComponent<Componentes.Enlace.Enlace>(18);
        builder.AddComponentParameter(19, "Class", "navbar-brand mr-1 mr-sm-3");
        builder.AddComponentParameter(20, "Href", "inicio");
        builder.AddAttribute(21, "ChildContent", (RenderFragment)(marca =>
        {
            marca.OpenElement(22, "div");
            marca.AddAttribute(23, "class", "d-flex align-items-center");
            marca.OpenComponent<Componentes.Tipografia.Texto>(24);
            marca.AddComponentParameter(25, "Typo", Estilos.Typo.normal);
            marca.AddComponentParameter(26, "Class", "text-sans-serif");
            marca.AddAttribute(27, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(28, "Tienda Demo v2")));
            marca.CloseComponent();
            marca.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(29, "\n\n    ");

        builder.OpenComponent<Componentes.Lista.Lista>(30);
        builder.AddComponentParameter(31, "Class", "navbar-nav align-items-center d-none d-lg-block");
        builder.AddAttribute(32, "ChildContent", (RenderFragment)(lista =>
        {
            lista.OpenComponent<Componentes.Lista.ListaItem>(33);
            lista.AddComponentParameter(34, "Class", "nav-item");
            lista.AddAttribute(35, "ChildContent", (RenderFragment)RenderizarBuscador);
            lista.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(72, "\n\n    ");

        builder.OpenComponent<Componentes.Lista.Lista>(73);
        builder.AddComponentParameter(74, "Class", "navbar-nav navbar-nav-icons ml-auto flex-row align-items-center");
        builder.AddAttribute(75, "ChildContent", (RenderFragment)RenderizarIconos);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders the search form and, whenever the box holds non-whitespace text, a dropdown whose
    /// state follows the flags. A spinner shows while buscandoRegistrosMenu is set. The failure
    /// notice shows only when nothing matched, the last request failed and no request is running.
    /// "Sin resultados" shows when nothing matched and no request is running. Otherwise up to eight
    /// result buttons appear, so the spinner can sit above screen matches while records are still
    /// loading.
    /// </summary>
    private void RenderizarBuscador(RenderTreeBuilder builder)
    {
        builder.OpenElement(36, "form");
        builder.AddAttribute(37, "class", "form-inline search-box position-relative");
        builder.AddAttribute(38, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, BuscarEnMenu));
        // Stops the browser's default form submission so that pressing Enter runs BuscarEnMenu
        // without reloading the page.
        builder.AddEventPreventDefaultAttribute(39, "onsubmit", true);

        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "form-control rounded-pill search-input");
        builder.AddAttribute(42, "type", "search");
        builder.AddAttribute(43, "placeholder", "Buscar...");
        builder.AddAttribute(44, "aria-label", "Buscar");
        builder.AddAttribute(45, "autocomplete", "off");
        // The value is written one way from busquedaMenu, and oninput writes it back. Clearing the
        // field in code, as Escape and navigation do, therefore empties the box on the next
        // render.
        builder.AddAttribute(46, "value", busquedaMenu);
        builder.AddAttribute(47, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarBusquedaMenu));
        builder.AddAttribute(48, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, AtajoBusquedaMenu));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.AddMarkupContent(50, "<button type=\"submit\" class=\"position-absolute btn btn-link p-0 text-400 search-box-icon\" aria-label=\"Ejecutar busqueda\"><span class=\"fas fa-search\"></span></button>");

        if (MostrarResultadosBusqueda)
        {
            // Captured once, because each read of ResultadosBusqueda filters and rebuilds the list
            // again.
            var resultados = ResultadosBusqueda;
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "dropdown-menu show shadow py-0");
            builder.AddAttribute(53, "role", "listbox");
            builder.AddAttribute(54, "aria-live", "polite");
            builder.AddAttribute(55, "style", "left: 0; top: calc(100% + .35rem); min-width: 20rem; max-height: 20rem; overflow-y: auto;");

            if (buscandoRegistrosMenu)
            {
                builder.AddMarkupContent(56, "<div class=\"dropdown-item-text text-600 fs--1 py-2\"><span class=\"fas fa-spinner fa-spin text-500 mr-2\"></span>Buscando...\n                            </div>");
            }

            if (resultados.Count == 0 && falloBusquedaRegistrosMenu && !buscandoRegistrosMenu)
            {
                builder.AddMarkupContent(57, "<div class=\"dropdown-item-text text-warning fs--1 py-2\">No se pudieron cargar los registros. Intente de nuevo.</div>");
            }
            else if (resultados.Count == 0 && !buscandoRegistrosMenu)
            {
                builder.AddMarkupContent(58, "<div class=\"dropdown-item-text text-600 fs--1 py-2\">Sin resultados</div>");
            }
            else if (resultados.Count > 0)
            {
                foreach (var resultado in resultados)
                {
                    builder.OpenElement(59, "button");
                    builder.AddAttribute(60, "type", "button");
                    builder.AddAttribute(61, "class", "dropdown-item py-2");
                    // The foreach variable is fresh on each iteration, so each button's lambda
                    // navigates to the Href of its own result.
                    builder.AddAttribute(62, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavegarBusqueda(resultado.Href)));
                    builder.OpenElement(63, "span");
                    // Icono is used as a CSS class list and placed before the muted styling; a
                    // null Icono leaves only the muted classes.
                    builder.AddAttribute(64, "class", resultado.Icono + " text-500 mr-2");
                    builder.CloseElement();
                    builder.AddMarkupContent(65, "\n                                    ");
                    builder.OpenElement(66, "span");
                    builder.AddContent(67, resultado.Titulo);
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\n                                    ");
                    builder.OpenElement(69, "span");
                    builder.AddAttribute(70, "class", "text-500 fs--2 ml-2");
                    builder.AddContent(71, resultado.Seccion);
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The company selector renders only after CargarEmpresas has produced at least one company.
    /// The cart link, the notifications dropdown and the user menu after it are always rendered.
    /// </summary>
    private void RenderizarIconos(RenderTreeBuilder builder)
    {
        if (empresasUsuario.Any())
        {
            builder.OpenComponent<Componentes.Lista.ListaItem>(76);
            builder.AddComponentParameter(77, "Class", "nav-item mr-2");
            builder.AddAttribute(78, "ChildContent", (RenderFragment)(selector =>
            {
                selector.OpenElement(79, "select");
                selector.AddAttribute(80, "class", "form-control form-control-sm");
                selector.AddAttribute(81, "style", "min-width: 210px;");
                // Setting value from empresaSeleccionada preselects the default company when that
                // text matches an option's value.
                selector.AddAttribute(82, "value", empresaSeleccionada);
                // Changing the selection runs CambiarEmpresa, which reloads the whole page when
                // the switch succeeds.
                selector.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, CambiarEmpresa));
                foreach (var empresa in empresasUsuario)
                {
                    selector.OpenElement(84, "option");
                    // The cast selects the object overload of AddAttribute for the Guid;
                    // CambiarEmpresa parses whatever text comes back with Guid.TryParse.
                    selector.AddAttribute(85, "value", (object)empresa.InquilinoId);
                    selector.AddContent(86, empresa.Empresa);
                    selector.CloseElement();
                }
                selector.CloseElement();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<Componentes.Lista.ListaItem>(87);
        builder.AddComponentParameter(88, "Class", "nav-item");
        builder.AddAttribute(89, "ChildContent", (RenderFragment)(carrito =>
        {
            carrito.OpenComponent<Componentes.Enlace.Enlace>(90);
            carrito.AddComponentParameter(91, "Class", "nav-link px-0 notification-indicator notification-indicator-warning notification-indicator-fill icon-indicator");
            carrito.AddComponentParameter(92, "Href", "indice-carrito");
            carrito.AddAttribute(93, "ChildContent", (RenderFragment)(enlace =>
            {
                enlace.OpenElement(94, "div");
                enlace.AddAttribute(95, "class", "d-flex align-items-center");
                enlace.OpenComponent<Componentes.Icono.Icono>(96);
                enlace.AddComponentParameter(97, "Class", "fas fa-shopping-cart fs-3");
                enlace.AddComponentParameter(98, "data-fa-transform", "shrink-7");
                enlace.CloseComponent();
                // The cart badge is fixed markup that always shows 1; no cart data is read here.
                enlace.AddMarkupContent(99, "<span class=\"notification-indicator-number\">1</span>");
                enlace.CloseElement();
            }));
            carrito.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(100, "\n\n        ");

        builder.OpenComponent<Componentes.Lista.ListaItem>(101);
        builder.AddComponentParameter(102, "Class", "nav-item dropdown dropdown-on-hover");
        builder.AddAttribute(103, "ChildContent", (RenderFragment)RenderizarNotificaciones);
        builder.CloseComponent();
        builder.AddMarkupContent(190, "\n\n        ");

        builder.OpenComponent<Componentes.Lista.ListaItem>(191);
        builder.AddComponentParameter(192, "Class", "nav-item dropdown dropdown-on-hover");
        builder.AddAttribute(193, "ChildContent", (RenderFragment)RenderizarMenuUsuario);
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the bell link that toggles a dropdown, and the card filled by
    /// RenderizarTarjetaNotificaciones. The card shows a single fixed sample notification and loads
    /// no data.
    /// </summary>
    private void RenderizarNotificaciones(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Componentes.Enlace.Enlace>(104);
        builder.AddComponentParameter(105, "Class", "nav-link notification-indicator notification-indicator-primary px-0 icon-indicator");
        builder.AddComponentParameter(106, "id", "navbarDropdownNotification");
        builder.AddComponentParameter(107, "Href", "#");
        builder.AddComponentParameter(108, "role", "button");
        builder.AddComponentParameter(109, "data-toggle", "dropdown");
        builder.AddComponentParameter(110, "aria-haspopup", "true");
        builder.AddComponentParameter(111, "aria-expanded", "false");
        builder.AddAttribute(112, "ChildContent", (RenderFragment)(campana =>
        {
            campana.OpenComponent<Componentes.Icono.Icono>(113);
            campana.AddComponentParameter(114, "Class", "fas fa-bell fs-3");
            campana.AddComponentParameter(115, "data-fa-transform", "shrink-6");
            campana.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(116, "\n\n            ");

        builder.OpenElement(117, "div");
        builder.AddAttribute(118, "class", "dropdown-menu dropdown-menu-right dropdown-menu-card");
        builder.AddAttribute(119, "aria-labelledby", "navbarDropdownNotification");
        builder.OpenComponent<Componentes.Card.Card>(120);
        builder.AddComponentParameter(121, "Style", "background-color:#fff; max-width: 20rem");
        builder.AddComponentParameter(122, "Class", "card card-notification shadow-none");
        builder.AddAttribute(123, "ChildContent", (RenderFragment)RenderizarTarjetaNotificaciones);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the card's header, body and footer slots. The header goes through the
    /// CardCabeceraContenido parameter rather than ChildContent. The "mark all as read" link and
    /// the item link point to "#" and "#!" and have no handler here.
    /// </summary>
    private void RenderizarTarjetaNotificaciones(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Componentes.Card.CardCabecera>(124);
        builder.AddComponentParameter(125, "Class", "card-header");
        builder.AddAttribute(126, "CardCabeceraContenido", (RenderFragment)(cabecera =>
        {
            cabecera.OpenElement(127, "div");
            cabecera.AddAttribute(128, "class", "row justify-content-between align-items-center");
            cabecera.OpenElement(129, "div");
            cabecera.AddAttribute(130, "class", "col-auto");
            cabecera.OpenComponent<Componentes.Tipografia.Texto>(131);
            cabecera.AddComponentParameter(132, "Typo", Estilos.Typo.h6);
            cabecera.AddComponentParameter(133, "Class", "card-header-title mb-0");
            cabecera.AddAttribute(134, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(135, "Notificaciones")));
            cabecera.CloseComponent();
            cabecera.CloseElement();
            cabecera.AddMarkupContent(136, "\n                                ");
            cabecera.OpenElement(137, "div");
            cabecera.AddAttribute(138, "class", "col-auto");
            cabecera.OpenComponent<Componentes.Enlace.Enlace>(139);
            cabecera.AddComponentParameter(140, "Class", "card-link font-weight-normal");
            cabecera.AddComponentParameter(141, "Href", "#");
            cabecera.AddAttribute(142, "ChildContent", (RenderFragment)(enlace =>
                enlace.AddMarkupContent(143, "\n                                        Marcar todo como leído\n                                    ")));
            cabecera.CloseComponent();
            cabecera.CloseElement();
            cabecera.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(144, "\n                    ");

        builder.OpenComponent<Componentes.Card.CardContenido>(145);
        builder.AddComponentParameter(146, "Class", "list-group list-group-flush font-weight-normal fs--1");
        builder.AddAttribute(147, "ChildContent", (RenderFragment)(contenido =>
        {
            contenido.AddMarkupContent(148, "<div class=\"list-group-title\">Nuevo</div>\n                        ");
            contenido.OpenElement(149, "div");
            contenido.AddAttribute(150, "class", "list-group-item");
            contenido.OpenComponent<Componentes.Enlace.Enlace>(151);
            contenido.AddComponentParameter(152, "Class", "notification notification-flush bg-200");
            contenido.AddComponentParameter(153, "Href", "#!");
            contenido.AddAttribute(154, "ChildContent", (RenderFragment)(notificacion =>
            {
                notificacion.OpenElement(155, "div");
                notificacion.AddAttribute(156, "class", "notification-avatar");
                notificacion.OpenComponent<Componentes.Avatar.Avatar>(157);
                notificacion.AddComponentParameter(158, "Class", "avatar avatar-2xl mr-3");
                notificacion.AddComponentParameter(159, "Image", "/Img/usuario.png");
                notificacion.CloseComponent();
                notificacion.CloseElement();
                notificacion.AddMarkupContent(160, "\n                                ");
                notificacion.OpenElement(161, "div");
                notificacion.AddAttribute(162, "class", "notification-body");
                notificacion.OpenComponent<Componentes.Tipografia.Texto>(163);
                notificacion.AddComponentParameter(164, "Typo", Estilos.Typo.body1);
                notificacion.AddComponentParameter(165, "Class", "mb-1");
                notificacion.AddAttribute(166, "ChildContent", (RenderFragment)(mensaje =>
                    mensaje.AddMarkupContent(167, "<strong>Mario</strong> respondió a tu comentario : \"Hola 😊\"")));
                notificacion.CloseComponent();
                notificacion.AddMarkupContent(168, "\n                                    ");
                notificacion.OpenComponent<Componentes.Tipografia.Texto>(169);
                notificacion.AddComponentParameter(170, "Typo", Estilos.Typo.normal);
                notificacion.AddComponentParameter(171, "Class", "notification-time");
                notificacion.AddAttribute(172, "ChildContent", (RenderFragment)(hora =>
                {
                    hora.OpenComponent<Componentes.Tipografia.Texto>(173);
                    hora.AddComponentParameter(174, "Typo", Estilos.Typo.normal);
                    hora.AddComponentParameter(175, "Class", "mr-1");
                    hora.AddComponentParameter(176, "role", "img");
                    hora.AddComponentParameter(177, "aria-label", "Emoji");
                    hora.AddAttribute(178, "ChildContent", (RenderFragment)(emoji => emoji.AddMarkupContent(179, "💬")));
                    hora.CloseComponent();
                    hora.AddContent(180, "Justo Ahora");
                }));
                notificacion.CloseComponent();
                notificacion.CloseElement();
            }));
            contenido.CloseComponent();
            contenido.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(181, "\n                    ");

        builder.OpenComponent<Componentes.Card.CardAcciones>(182);
        builder.AddComponentParameter(183, "Class", "card-footer text-center border-top-0");
        builder.AddAttribute(184, "ChildContent", (RenderFragment)(acciones =>
        {
            acciones.OpenComponent<Componentes.Enlace.Enlace>(185);
            acciones.AddComponentParameter(186, "Class", "card-link d-block");
            acciones.AddComponentParameter(187, "Href", "pages/notifications.html");
            acciones.AddAttribute(188, "ChildContent", (RenderFragment)(enlace =>
                enlace.AddMarkupContent(189, "\n                            Ver todo\n                        ")));
            acciones.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the avatar link and its dropdown. AuthorizeView renders RenderizarOpcionesUsuario
    /// only for an authorized user and passes it the authentication state as context. EnlacesLogin
    /// is rendered after it for every user and decides its own content.
    /// </summary>
    private void RenderizarMenuUsuario(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Componentes.Enlace.Enlace>(194);
        builder.AddComponentParameter(195, "Class", "nav-link pr-0");
        builder.AddComponentParameter(196, "id", "navbarDropdownUser");
        builder.AddComponentParameter(197, "Href", "#");
        builder.AddComponentParameter(198, "role", "button");
        builder.AddComponentParameter(199, "data-toggle", "dropdown");
        builder.AddComponentParameter(200, "aria-haspopup", "true");
        builder.AddComponentParameter(201, "aria-expanded", "false");
        builder.AddAttribute(202, "ChildContent", (RenderFragment)(avatar =>
        {
            avatar.OpenComponent<Componentes.Avatar.Avatar>(203);
            avatar.AddComponentParameter(204, "Class", "avatar avatar-xl");
            avatar.AddComponentParameter(205, "Image", "/Img/usuario.png");
            avatar.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(206, "\n            ");

        builder.OpenElement(207, "div");
        builder.AddAttribute(208, "class", "dropdown-menu dropdown-menu-right py-0");
        builder.AddAttribute(209, "aria-labelledby", "navbarDropdownUser");
        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "bg-white rounded-soft py-2");
        builder.OpenComponent<AuthorizeView>(212);
        // Authorized is a RenderFragment<AuthenticationState>: given the context it returns a
        // fragment, and this fragment forwards the builder and the context to the static renderer.
        builder.AddAttribute(213, "Authorized", (RenderFragment<AuthenticationState>)(contexto =>
            opciones => RenderizarOpcionesUsuario(opciones, contexto)));
        builder.CloseComponent();
        builder.AddMarkupContent(254, "\n                    ");
        builder.OpenComponent<Brimezo.Client.Shared.templateautenticacion.EnlacesLogin>(255);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Static because it reads nothing from the component, only the state that AuthorizeView
    /// supplies.
    /// </summary>
    private static void RenderizarOpcionesUsuario(RenderTreeBuilder builder, AuthenticationState contexto)
    {
        builder.OpenComponent<Componentes.Enlace.Enlace>(214);
        builder.AddComponentParameter(215, "Class", "dropdown-item font-weight-bold text-warning");
        builder.AddComponentParameter(216, "Href", "perfil");
        builder.AddAttribute(217, "ChildContent", (RenderFragment)(saludo =>
        {
            saludo.OpenComponent<Componentes.Icono.Icono>(218);
            saludo.AddComponentParameter(219, "Class", "fas fa-crown mr-1");
            saludo.CloseComponent();
            saludo.OpenElement(220, "span");
            saludo.AddContent(221, "Hola, ");
            // Reached only inside Authorized, so the user is authenticated; the greeting prints
            // whatever Name the identity carries.
            saludo.AddContent(222, contexto.User.Identity.Name);
            saludo.AddContent(223, "!");
            saludo.CloseElement();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(224, "\n                            ");
        builder.OpenComponent<Componentes.Divisor.Divisor>(225);
        builder.AddComponentParameter(226, "Class", "dropdown-divider");
        builder.CloseComponent();
        builder.AddMarkupContent(227, "\n                            ");
        builder.OpenComponent<Componentes.Enlace.Enlace>(228);
        builder.AddComponentParameter(229, "Class", "dropdown-item");
        builder.AddComponentParameter(230, "Href", "perfil");
        builder.AddAttribute(231, "ChildContent", (RenderFragment)(texto => texto.AddContent(232, "Perfil")));
        builder.CloseComponent();
        builder.AddMarkupContent(233, "\n                            ");
        builder.OpenComponent<Componentes.Enlace.Enlace>(234);
        builder.AddComponentParameter(235, "Class", "dropdown-item");
        builder.AddComponentParameter(236, "Href", "helpdesk");
        builder.AddAttribute(237, "ChildContent", (RenderFragment)(texto => texto.AddContent(238, "Mesa de Ayuda")));
        builder.CloseComponent();
        builder.AddMarkupContent(239, "\n                            ");
        builder.OpenComponent<Componentes.Enlace.Enlace>(240);
        builder.AddComponentParameter(241, "Class", "dropdown-item");
        builder.AddComponentParameter(242, "Href", "consola");
        builder.AddAttribute(243, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(244, "Configuración")));
        builder.CloseComponent();
        builder.AddMarkupContent(245, "\n                            ");
        builder.OpenComponent<Componentes.Enlace.Enlace>(246);
        builder.AddComponentParameter(247, "Class", "dropdown-item");
        builder.AddComponentParameter(248, "Href", "impresoras");
        builder.AddAttribute(249, "ChildContent", (RenderFragment)(texto => texto.AddContent(250, "Impresoras")));
        builder.CloseComponent();
        builder.AddMarkupContent(251, "\n                            ");
        builder.OpenComponent<Componentes.Divisor.Divisor>(252);
        builder.AddComponentParameter(253, "Class", "dropdown-divider");
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter set, including each new cascaded authentication state. When the
    /// principal object differs from the one last seen, bumping the version and cancelling the
    /// token makes any in-flight record search stale, and the record results and flags are cleared.
    /// This keeps one user's records from showing for another. The screen options are rebuilt every
    /// time, whether or not the user changed.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Awaiting the cascaded task waits for the authentication state. A missing task gives a
        // null user rather than an exception.
        var authenticationState = AuthenticationStateTask == null ? null : await AuthenticationStateTask;
        var usuario = authenticationState?.User;
        // This is a reference comparison, so a new ClaimsPrincipal instance for the same user also
        // counts as a change; the only effect is a cleared search.
        if (!ReferenceEquals(usuarioMenu, usuario))
        {
            versionBusquedaMenu++;
            busquedaMenuCancellationTokenSource?.Cancel();
            resultadosRegistrosMenu = new List<OpcionBusquedaMenu>();
            buscandoRegistrosMenu = false;
            falloBusquedaRegistrosMenu = false;
        }
        usuarioMenu = usuario;
        // Copies the options that MenuNavegacion returns for this user into OpcionBusquedaMenu and
        // keeps their keywords for local matching.
        opcionesBusquedaMenu = MenuNavegacion.ObtenerOpciones(usuario).Select(x =>
            new OpcionBusquedaMenu(x.Titulo, x.Href, x.Seccion, x.Icono, x.PalabrasClave)).ToList();
    }

    /// <summary>
    /// Indica si existe un término procesable en el buscador global.
    /// </summary>
    private bool MostrarResultadosBusqueda => !string.IsNullOrWhiteSpace(busquedaMenu);

    /// <summary>
    /// Pantallas y registros que coinciden con el texto visible del menú.
    /// </summary>
    private List<OpcionBusquedaMenu> ResultadosBusqueda
    {
        get
        {
            // A blank or whitespace-only term gives an empty list, so nothing matches whitespace.
            var texto = busquedaMenu?.Trim();
            if (string.IsNullOrWhiteSpace(texto)) { return new List<OpcionBusquedaMenu>(); }

            // A screen matches when the trimmed term appears in its title, section, keywords or
            // Href. CoincideBusqueda makes the test ignore case and diacritics.
            var pantallas = opcionesBusquedaMenu.Where(x =>
                CoincideBusqueda(x.Titulo, texto) || CoincideBusqueda(x.Seccion, texto) ||
                CoincideBusqueda(x.PalabrasClave, texto) || CoincideBusqueda(x.Href, texto)).ToList();

            // Records come first, then screens. GroupBy keeps the first item for each Href in that
            // order, so a record wins over a screen with the same Href, and at most eight items
            // remain. Example: 3 records and 7 matching screens, one of them sharing a record's
            // Href, give 9 distinct items; the 3 records and the first 5 screens are shown.
            return resultadosRegistrosMenu.Concat(pantallas).GroupBy(x => x.Href).Select(x => x.First()).Take(8).ToList();
        }
    }

    /// <summary>
    /// Companies load once per component instance, and only for a signed-in user (the bar also
    /// shows while a signed-out visitor's page is being authorized). A successful company switch
    /// reloads the whole page, which creates the component again and loads them afresh.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authenticationState = AuthenticationStateTask == null ? null : await AuthenticationStateTask;
        if (authenticationState?.User.Identity?.IsAuthenticated == true) { await CargarEmpresas(); }
    }

    /// <summary>
    /// On an error the method returns without touching either list, so at first the selector stays
    /// hidden. A null body counts as no companies.
    /// </summary>
    private async Task CargarEmpresas()
    {
        var respuesta = await repositorio.Get<List<UsuarioEmpresaRolDTO>>("api/Usuarios/mis-empresas");
        if (respuesta.Error) { return; }
        empresasRoles = respuesta.Response ?? new List<UsuarioEmpresaRolDTO>();
        // Collapses the rows to one per InquilinoId, keeping the first row of each, then sorts
        // them by company name for the options.
        empresasUsuario = empresasRoles
            .GroupBy(x => x.InquilinoId)
            .Select(x => x.First())
            .OrderBy(x => x.Empresa)
            .ToList();
        // The default is the first row flagged EsPredeterminada in the raw list. Without such a
        // row, the alphabetically first company is chosen. With no companies at all,
        // empresaSeleccionada becomes null.
        var predeterminada = empresasRoles.FirstOrDefault(x => x.EsPredeterminada) ?? empresasUsuario.FirstOrDefault();
        empresaSeleccionada = predeterminada?.InquilinoId.ToString();
    }

    /// <summary>
    /// A value that does not parse as a Guid is ignored. The server call returns a new token. On
    /// failure its body is shown as an error and empresaSeleccionada keeps its old value. On
    /// success the token goes to loginService and the current URI is reloaded with forceLoad, so
    /// every state and later request starts fresh under the new company.
    /// </summary>
    private async Task CambiarEmpresa(ChangeEventArgs args)
    {
        if (!Guid.TryParse(args.Value?.ToString(), out var inquilinoId)) { return; }

        var respuesta = await repositorio.Post<EmpresaActualDTO, UserToken>(
            "api/Usuarios/cambiar-empresa", new EmpresaActualDTO { InquilinoId = inquilinoId });

        if (respuesta.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
            return;
        }

        // Updated before the reload so that a render happening before the page unloads still shows
        // this company.
        empresaSeleccionada = inquilinoId.ToString();
        // Awaited before navigating so that the new token is already handed over when the app
        // starts again.
        await loginService.Login(respuesta.Response.Token);
        navigationManager.NavigateTo(navigationManager.Uri, forceLoad: true);
    }

    /// <summary>
    /// Handles Enter or the search button by navigating to the top-ranked result. When nothing
    /// matches and the trimmed term has at least two characters, it first runs the record search
    /// with no delay and reads the results again. For a non-admin that call only clears the
    /// records, so only screens can match.
    /// </summary>
    private async Task BuscarEnMenu()
    {
        var primeraCoincidencia = ResultadosBusqueda.FirstOrDefault();
        // busquedaMenu is not null here: it starts empty, and every assignment to it in the
        // component uses either string.Empty or the input value coerced to empty.
        if (primeraCoincidencia is null && busquedaMenu.Trim().Length >= 2)
        {
            await CargarResultadosRegistrosMenu();
            primeraCoincidencia = ResultadosBusqueda.FirstOrDefault();
        }
        if (primeraCoincidencia is not null)
        {
            NavegarBusqueda(primeraCoincidencia.Href);
        }
    }

    private async Task ActualizarBusquedaMenu(ChangeEventArgs args)
    {
        // The term is stored before the wait. Blazor re-renders when the handler first yields, so
        // screen matches and the spinner already appear during the 250 ms delay.
        busquedaMenu = args.Value?.ToString() ?? string.Empty;
        // Se espera un breve instante para no lanzar una consulta por cada tecla.
        await CargarResultadosRegistrosMenu(250);
    }

    /// <summary>
    /// Consulta los registros principales y conserva únicamente la respuesta reciente del usuario.
    /// </summary>
    private async Task CargarResultadosRegistrosMenu(int demoraMilisegundos = 0)
    {
        // Taking a new version first makes every earlier call stale, whether or not that call has
        // reached its request yet.
        versionBusquedaMenu++;
        var versionActual = versionBusquedaMenu;
        // Cancels the previous call's delay or request and drops the reference; the previous call
        // disposes its own source in its finally block.
        busquedaMenuCancellationTokenSource?.Cancel();
        busquedaMenuCancellationTokenSource = null;

        // A term under two characters, a user not in the "admin" role, or no user at all clears
        // the records and flags without any request. For example, "a" returns here, while "ab"
        // continues for an admin.
        if (busquedaMenu.Trim().Length < 2 || usuarioMenu?.IsInRole("admin") != true)
        {
            resultadosRegistrosMenu = new List<OpcionBusquedaMenu>();
            buscandoRegistrosMenu = false;
            falloBusquedaRegistrosMenu = false;
            return;
        }

        // A local reference is kept because a newer call may replace the field while this one is
        // awaiting.
        var cancellationTokenSource = new CancellationTokenSource();
        busquedaMenuCancellationTokenSource = cancellationTokenSource;
        buscandoRegistrosMenu = true;
        falloBusquedaRegistrosMenu = false;

        try
        {
            if (demoraMilisegundos > 0)
            {
                // This is the typing delay. A keystroke within it cancels this token, Task.Delay
                // throws OperationCanceledException, and no request is sent. For example, typing
                // "abc" quickly sends only the request for "abc".
                await Task.Delay(demoraMilisegundos, cancellationTokenSource.Token);
            }

            // The trimmed term is URL-escaped so that spaces and symbols reach the query string
            // intact. The token lets a newer search abort this request.
            var respuesta = await repositorio.Get<List<BusquedaMenuDTO>>(
                $"api/BusquedaMenu?buscar={Uri.EscapeDataString(busquedaMenu.Trim())}", cancellationTokenSource.Token);
            // Drops a response that arrives after a newer search or a user change, or after a
            // cancellation that raised no exception.
            if (versionActual != versionBusquedaMenu || cancellationTokenSource.IsCancellationRequested) { return; }

            // Both an error result and a null body count as failure and bring up the retry notice.
            falloBusquedaRegistrosMenu = respuesta.Error || respuesta.Response is null;
            resultadosRegistrosMenu = falloBusquedaRegistrosMenu ? new List<OpcionBusquedaMenu>()
                : respuesta.Response.Select(x => new OpcionBusquedaMenu(x)).ToList();
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (versionActual == versionBusquedaMenu)
            {
                resultadosRegistrosMenu = new List<OpcionBusquedaMenu>();
                falloBusquedaRegistrosMenu = true;
            }
        }
        finally
        {
            // Only the newest call clears the loading flag, because a stale call finishing late
            // would otherwise hide the spinner of the request still running. For example, call 5
            // cancelled by call 6 skips this, and call 6 clears the flag when it completes.
            if (versionActual == versionBusquedaMenu) { buscandoRegistrosMenu = false; }
            // Nulls the field only when no newer call has replaced it, then disposes this call's
            // own source, so the field never keeps a source this call has disposed.
            if (ReferenceEquals(busquedaMenuCancellationTokenSource, cancellationTokenSource))
            {
                busquedaMenuCancellationTokenSource = null;
            }
            cancellationTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Escape clears the term, the records and the flags and cancels the running search; other keys
    /// do nothing. The cancelled call then leaves through the cancellation exception or its
    /// IsCancellationRequested check.
    /// </summary>
    private void AtajoBusquedaMenu(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            busquedaMenu = string.Empty;
            resultadosRegistrosMenu = new List<OpcionBusquedaMenu>();
            buscandoRegistrosMenu = false;
            falloBusquedaRegistrosMenu = false;
            busquedaMenuCancellationTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Clears the search state and cancels any pending request before navigating, so the dropdown
    /// closes and the box is empty after the move.
    /// </summary>
    private void NavegarBusqueda(string href)
    {
        busquedaMenu = string.Empty;
        resultadosRegistrosMenu = new List<OpcionBusquedaMenu>();
        buscandoRegistrosMenu = false;
        falloBusquedaRegistrosMenu = false;
        busquedaMenuCancellationTokenSource?.Cancel();
        navigationManager.NavigateTo(href);
    }

    /// <summary>
    /// Cancels any pending delay or request that is still current when the component is removed,
    /// then disposes its source.
    /// </summary>
    public void Dispose()
    {
        busquedaMenuCancellationTokenSource?.Cancel();
        busquedaMenuCancellationTokenSource?.Dispose();
    }

    /// <summary>
    /// Culture-aware substring test. IgnoreCase together with IgnoreNonSpace makes "configuracion"
    /// match "Configuración". A null field is compared as empty text, which never contains the
    /// non-empty trimmed term.
    /// </summary>
    private static bool CoincideBusqueda(string valor, string texto)
    {
        return System.Globalization.CultureInfo.CurrentCulture.CompareInfo
            .IndexOf(valor ?? string.Empty, texto, System.Globalization.CompareOptions.IgnoreCase | System.Globalization.CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// Pantalla indexada para localizar registros desde el menú sin navegar por cada lista.
    /// </summary>
    private sealed class OpcionBusquedaMenu
    {
        public OpcionBusquedaMenu(string titulo, string href, string seccion, string icono, string palabrasClave)
        {
            Titulo = titulo;
            Href = href;
            Seccion = seccion;
            Icono = icono;
            PalabrasClave = palabrasClave;
        }

        /// <summary>
        /// Server records carry no keywords; empty text is stored, and records are not filtered
        /// locally in any case.
        /// </summary>
        public OpcionBusquedaMenu(BusquedaMenuDTO resultado) : this(resultado.Titulo, resultado.Href, resultado.Seccion, resultado.Icono, string.Empty) { }

        public string Titulo { get; }
        /// <summary>
        /// Used both as the navigation target and as the key that merges records with screens in
        /// ResultadosBusqueda.
        /// </summary>
        public string Href { get; }
        public string Seccion { get; }
        public string Icono { get; }
        public string PalabrasClave { get; }
    }
}
