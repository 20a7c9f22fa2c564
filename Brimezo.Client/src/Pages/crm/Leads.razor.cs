/*
 * Renders an administrators-only board that loads prospects and users from the API and groups the
 * prospects into stage columns, with summary cards above them. The whole page is built by hand in
 * BuildRenderTree rather than from markup. Loading runs once at start-up: users first, then the
 * board. Every successful create, edit, stage change or discard calls CargarTablero again, so
 * columns and counts always come from a fresh server list. Three modals share the page; each is
 * opened by a method that fills its own fields and sets its Ver flag, and closed by clearing that
 * flag. Conversion ends by navigating to the new customer's panorama instead of reloading the
 * board.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Switch;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Crm;

namespace Brimezo.Client.Pages.crm
{
    /// <summary>
    /// Only users in the admin role reach this page, served at /leads; the class has no markup and
    /// builds its render tree itself.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/leads")]
    public class Leads : ComponentBase
    {
        /// <summary>
        /// Every call through this repository is checked by its Error flag, and on error the
        /// response body is shown as an error message.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        /// <summary>
        /// Used only to leave the page for a customer's panorama, after a conversion or from Ver
        /// cliente.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IJSRuntime JS { get; set; } = null!;

        /// <summary>
        /// Full list returned by api/Lead. Columns, summary counts and the conversion rate are all
        /// derived from it on every render, so it is replaced as a whole rather than edited in
        /// place.
        /// </summary>
        private List<LeadBoardDTO> ListaLeads = new();
        private List<UsuarioDTO> ListaUsuarios = new();
        /// <summary>
        /// Starts true so the first render shows the spinner while OnInitializedAsync awaits both
        /// loads.
        /// </summary>
        private bool Cargando = true;
        /// <summary>
        /// Only adds the Convertidos and Descartados columns; the summary cards always count over
        /// the whole list, whatever this is set to.
        /// </summary>
        private bool MostrarCerrados;

        // --- Modal Nuevo / Editar lead ---
        private bool VerModalLead;
        /// <summary>
        /// Detached copy edited in the lead modal, null until NuevoLead or AbrirModalEditar runs. A
        /// LeadId of Guid.Empty marks it as new, which picks both the modal title and POST versus
        /// PUT.
        /// </summary>
        private Lead? LeadEnEdicion;
        /// <summary>
        /// Owner picked in the select. It is copied into PropietarioUserId only when GuardarLead
        /// runs, and null means no owner.
        /// </summary>
        private UsuarioDTO? UsuarioPropietario;
        /// <summary>
        /// Set while a save or a conversion request is pending. Both modals disable their primary
        /// button with it, and their handlers return early if it is already set.
        /// </summary>
        private bool Guardando;

        // --- Modal Descartar ---
        private bool VerModalDescartar;
        /// <summary>
        /// Board row chosen for discarding; ConfirmarDescartar reads its LeadId and relies on
        /// AbrirModalDescartar having set it.
        /// </summary>
        private LeadBoardDTO? LeadADescartar;
        /// <summary>
        /// Reset to empty each time the discard modal opens, so an earlier reason never carries
        /// over.
        /// </summary>
        private string MotivoDescarte = "";

        // --- Modal Convertir ---
        private bool VerModalConvertir;
        /// <summary>
        /// Board row being converted; while it is null the conversion modal body renders nothing
        /// and ConfirmarConvertir returns at once.
        /// </summary>
        private LeadBoardDTO? LeadAConvertir;
        /// <summary>
        /// Sent to the server as it stands. The name and value fields are shown only while this is
        /// true, but their values are sent either way.
        /// </summary>
        private bool CrearOportunidad;
        private string OportunidadNombre = "";
        private decimal ValorEstimado;

        /// <summary>
        /// Users load first so the owner select has data when a modal opens; Cargando turns false
        /// only at the end of CargarTablero, after both loads.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarUsuarios();
            await CargarTablero();
        }

        // ---------------------------------------------------------------------
        // Vista
        // ---------------------------------------------------------------------
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The header, with the closed-stage switch and the Nuevo Lead button, renders in every
            // state. The three modals after the branch also render every time; whether each one
            // shows depends on its own flag.
            RenderCabecera(builder);

            if (Cargando)
            {
                // The spinner uses 46 and 47, just after the header's range of 0 to 45.
                builder.OpenComponent<BarraProgresivaCircular>(46);
                builder.AddComponentParameter(47, "IsLoading", Cargando);
                builder.CloseComponent();
            }
            else if (ListaLeads.Count == 0)
            {
                RenderSinLeads(builder);
            }
            else
            {
                RenderResumen(builder);
                // Only a count check: once the list holds 500 or more entries, a notice is shown
                // above the board.
                if (ListaLeads.Count >= 500)
                {
                    RenderTexto(builder, 184, Typo.body2, "fs--1 text-500 mb-2",
                        b => b.AddMarkupContent(188, "Mostrando los 500 leads más recientes."));
                }
                RenderTablero(builder);
            }

            RenderModalLead(builder);
            RenderModalDescartar(builder);
            RenderModalConvertir(builder);
        }

        /// <summary>
        /// Shared helper that uses secuencia through secuencia + 3, so callers space their numbers
        /// at least four apart. The numbers inside contenido come from the caller's own fragment.
        /// </summary>
        private static void RenderTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
        {
            builder.OpenComponent<Texto>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Typo", typo);
            builder.AddComponentParameter(secuencia + 2, "Class", clase);
            builder.AddAttribute(secuencia + 3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses secuencia and secuencia + 1.
        /// </summary>
        private static void RenderIcono(RenderTreeBuilder builder, int secuencia, string icono)
        {
            builder.OpenComponent<Icono>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Icon", icono);
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses secuencia + 2 inside the child fragment, so together with the component it spans
        /// three numbers; RenderCampoTexto reserves secuencia + 2 to + 5 for it.
        /// </summary>
        private static void RenderEtiqueta(RenderTreeBuilder builder, int secuencia, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddAttribute(secuencia + 1, "ChildContent", (RenderFragment)(b => b.AddContent(secuencia + 2, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// Label plus text input inside a form-group, taking secuencia through secuencia + 9, which
        /// is why callers step by eleven (308, 319, 330, 341). Each change goes through asignar,
        /// which writes straight into the caller's field.
        /// </summary>
        private void RenderCampoTexto(RenderTreeBuilder builder, int secuencia, string etiqueta, string placeholder, string? valor, Action<string> asignar)
        {
            builder.OpenElement(secuencia, "div");
            builder.AddAttribute(secuencia + 1, "class", "form-group");
            RenderEtiqueta(builder, secuencia + 2, etiqueta);
            builder.OpenComponent<CampoTexto<string>>(secuencia + 6);
            builder.AddComponentParameter(secuencia + 7, "Placeholder", placeholder);
            builder.AddComponentParameter(secuencia + 8, "Value", valor);
            builder.AddComponentParameter(secuencia + 9, "ValueChanged", EventCallback.Factory.Create<string>(this, asignar));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// When deshabilitado is null, no Disabled parameter is emitted at all and the button keeps
        /// its own default. Skipping secuencia + 3 is allowed because sequence numbers only need to
        /// increase. Cerrar buttons pass null; the save buttons pass Guardando.
        /// </summary>
        private void RenderBoton(RenderTreeBuilder builder, int secuencia, string clase, bool? deshabilitado, EventCallback<MouseEventArgs> onclick, RenderFragment contenido)
        {
            builder.OpenComponent<Boton>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(secuencia + 2, "Class", clase);
            if (deshabilitado.HasValue)
            {
                builder.AddComponentParameter(secuencia + 3, "Disabled", deshabilitado.Value);
            }
            builder.AddComponentParameter(secuencia + 4, "onclick", onclick);
            builder.AddAttribute(secuencia + 5, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// Sequence numbers 0 to 45 belong to the header, and the body starts at 46, so numbers
        /// stay unique and increasing across BuildRenderTree.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<CardCabecera>(3);
                b2.AddComponentParameter(4, "Class", "card-header");
                b2.AddAttribute(5, "ChildContent", (RenderFragment)(b3 =>
                {
                    b3.OpenElement(6, "div");
                    b3.AddAttribute(7, "class", "row");

                    b3.OpenElement(8, "div");
                    b3.AddAttribute(9, "class", "col");
                    RenderTexto(b3, 10, Typo.h5, "mb-0", b4 => b4.AddMarkupContent(14, "Leads — Prospectos"));
                    RenderTexto(b3, 16, Typo.body2, "fs--1 text-500 mb-0",
                        b4 => b4.AddMarkupContent(20, "Captura prospectos, dales seguimiento y conviértelos en clientes"));
                    b3.CloseElement();

                    b3.OpenElement(22, "div");
                    b3.AddAttribute(23, "class", "col-auto d-flex align-items-center");
                    b3.OpenComponent<Switch<bool>>(24);
                    b3.AddComponentParameter(25, "Label", "Mostrar cerrados");
                    b3.AddComponentParameter(26, "Id", "switchCerradosLeads");
                    b3.AddComponentParameter(27, "Name", "switchCerradosLeads");
                    b3.AddComponentParameter(28, "Value", MostrarCerrados);
                    // The callback only stores the value. The render that follows the event
                    // rebuilds ColumnasVisibles, adding or removing the two closed columns without
                    // a reload.
                    b3.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool valor) => { MostrarCerrados = valor; }));
                    b3.CloseComponent();
                    b3.CloseElement();

                    b3.OpenElement(31, "div");
                    b3.AddAttribute(32, "class", "col-auto d-flex align-items-center");
                    b3.OpenComponent<Boton>(33);
                    b3.AddComponentParameter(34, "Class", "btn btn-primary btn-sm");
                    b3.AddComponentParameter(35, "ButtonType", ButtonType.Button);
                    b3.AddComponentParameter(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevoLead));
                    b3.AddAttribute(37, "ChildContent", (RenderFragment)(b4 =>
                    {
                        b4.OpenComponent<Icono>(38);
                        b4.AddComponentParameter(39, "Icon", "fas fa-plus");
                        b4.AddComponentParameter(40, "data-fa-transform", "shrink-3 down-2");
                        b4.CloseComponent();
                        RenderTexto(b4, 41, Typo.normal, "d-none d-sm-inline-block ml-1", b5 => b5.AddContent(45, "Nuevo Lead"));
                    }));
                    b3.CloseComponent();
                    b3.CloseElement();

                    b3.CloseElement();
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Shown whenever loading ends with an empty list, including after a failed load, because
        /// CargarTablero empties the list on error.
        /// </summary>
        private void RenderSinLeads(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(48);
            builder.AddComponentParameter(49, "Class", "card mb-3");
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<CardContenido>(51);
                b2.AddComponentParameter(52, "Class", "card-body text-center py-5");
                b2.AddAttribute(53, "ChildContent", (RenderFragment)(b3 =>
                {
                    RenderIcono(b3, 54, "fas fa-user-plus fs-4 text-300 mb-3");
                    RenderTexto(b3, 57, Typo.h5, "mb-2", b4 => b4.AddMarkupContent(61, "Aún no hay leads"));
                    RenderTexto(b3, 63, Typo.body2, "text-500 mb-3",
                        b4 => b4.AddContent(67, "Captura tu primer prospecto para empezar a darle seguimiento en el tablero."));
                    b3.OpenComponent<Boton>(69);
                    b3.AddComponentParameter(70, "Class", "btn btn-primary btn-sm");
                    b3.AddComponentParameter(71, "ButtonType", ButtonType.Button);
                    b3.AddComponentParameter(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevoLead));
                    b3.AddAttribute(73, "ChildContent", (RenderFragment)(b4 =>
                    {
                        RenderIcono(b4, 74, "fas fa-plus mr-1");
                        b4.AddContent(76, "Nuevo Lead");
                    }));
                    b3.CloseComponent();
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Four stage counts plus the rate, each computed from ListaLeads at render time;
        /// Descartado has no card here, only a column.
        /// </summary>
        private void RenderResumen(RenderTreeBuilder builder)
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "row mb-3");
            RenderTarjetaResumen(builder, "Nuevos", ContarEstado(EstadoLead.Nuevo), null);
            RenderTarjetaResumen(builder, "Contactados", ContarEstado(EstadoLead.Contactado), null);
            RenderTarjetaResumen(builder, "Calificados", ContarEstado(EstadoLead.Calificado), null);
            RenderTarjetaResumen(builder, "Convertidos", ContarEstado(EstadoLead.Convertido), null);
            RenderTarjetaResumen(builder, "Tasa de conversión", TasaDeConversion, "Convertidos vs trabajados");
            builder.CloseElement();
        }

        /// <summary>
        /// Called five times with the same sequence numbers, which the diff treats like repeated
        /// loop items. valor is an object so both the int counts and the rate string can be passed.
        /// The subtitle block uses 179 to 183 and is emitted only when a subtitle is given.
        /// </summary>
        private static void RenderTarjetaResumen(RenderTreeBuilder builder, string titulo, object valor, string? subtitulo)
        {
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "col-6 col-md mb-2 mb-md-0");
            builder.OpenComponent<Card>(81);
            builder.AddComponentParameter(82, "Class", "card h-100");
            builder.AddAttribute(83, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenComponent<CardContenido>(84);
                b2.AddComponentParameter(85, "Class", "card-body py-3");
                b2.AddAttribute(86, "ChildContent", (RenderFragment)(b3 =>
                {
                    RenderTexto(b3, 87, Typo.body2, "fs--1 text-600 mb-1", b4 => b4.AddContent(91, titulo));
                    RenderTexto(b3, 93, Typo.h5, "mb-0", b4 => b4.AddContent(97, valor));
                    if (subtitulo != null)
                    {
                        RenderTexto(b3, 179, Typo.body2, "fs--1 text-500 mb-0", b4 => b4.AddContent(183, subtitulo));
                    }
                }));
                b2.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Each column filters ListaLeads once into tarjetas before its fragments are built, so the
        /// header badge count and the card list come from the same snapshot.
        /// </summary>
        private void RenderTablero(RenderTreeBuilder builder)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "pipeline-strip");
            foreach (var columna in ColumnasVisibles)
            {
                var tarjetas = PorEstado(columna.Estado);
                builder.OpenElement(191, "div");
                builder.AddAttribute(192, "class", "pipeline-col");
                builder.OpenComponent<Card>(193);
                builder.AddComponentParameter(194, "Class", "card");
                builder.AddAttribute(195, "ChildContent", (RenderFragment)(b2 =>
                {
                    b2.OpenComponent<CardCabecera>(196);
                    b2.AddComponentParameter(197, "Class", "card-header py-2 " + columna.ClaseCabecera);
                    b2.AddAttribute(198, "ChildContent", (RenderFragment)(b3 =>
                        RenderTexto(b3, 199, Typo.h6, "mb-0", b4 =>
                        {
                            b4.AddContent(203, columna.Nombre);
                            b4.AddContent(204, " ");
                            b4.OpenElement(205, "span");
                            b4.AddAttribute(206, "class", "badge badge-pill badge-light ml-1");
                            b4.AddContent(207, tarjetas.Count);
                            b4.CloseElement();
                        })));
                    b2.CloseComponent();

                    b2.OpenComponent<CardContenido>(209);
                    b2.AddComponentParameter(210, "Class", "card-body p-2");
                    b2.AddAttribute(211, "ChildContent", (RenderFragment)(b3 =>
                    {
                        // Empty columns still render, with a placeholder line, so the three open
                        // stages are always visible even when they have no leads.
                        if (tarjetas.Count == 0)
                        {
                            RenderTexto(b3, 212, Typo.body2, "fs--1 text-500 text-center mb-0 py-2", b4 => b4.AddContent(216, "Sin leads"));
                            return;
                        }
                        foreach (var lead in tarjetas)
                        {
                            RenderTarjetaLead(b3, lead);
                        }
                    }));
                    b2.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Company, phone, owner and discard reason appear only when non-blank, and the reason only
        /// for discarded leads. The source chip always shows, falling back to the Otro label and a
        /// tag icon for unmapped values.
        /// </summary>
        private void RenderTarjetaLead(RenderTreeBuilder builder, LeadBoardDTO lead)
        {
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "border rounded p-2 mb-2");

            builder.OpenElement(219, "div");
            builder.AddAttribute(220, "class", "d-flex justify-content-between align-items-start");
            RenderTexto(builder, 221, Typo.strong, "fs--1", b => b.AddContent(225, lead.Nombre));
            builder.OpenComponent<Desplegable<string>>(227);
            builder.AddComponentParameter(228, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
            builder.AddComponentParameter(229, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(230, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            // The ellipsis icon opens the menu, whose items depend on the lead's stage and come
            // from RenderAccionesLead.
            builder.AddAttribute(231, "InitialTip", (RenderFragment)(b => RenderIcono(b, 232, "fas fa-ellipsis-h fs--1")));
            builder.AddAttribute(234, "ChildContent", (RenderFragment)(b => RenderAccionesLead(b, lead)));
            builder.CloseComponent();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(lead.Empresa))
            {
                RenderTexto(builder, 260, Typo.body2, "fs--1 mb-1", b =>
                {
                    RenderIcono(b, 264, "fas fa-building fs--2 mr-1");
                    b.AddContent(266, lead.Empresa);
                });
            }
            if (!string.IsNullOrWhiteSpace(lead.Telefono))
            {
                RenderTexto(builder, 267, Typo.body2, "fs--2 text-500 mb-1", b =>
                {
                    RenderIcono(b, 271, "fas fa-phone-alt mr-1");
                    b.AddContent(273, lead.Telefono);
                });
            }

            builder.OpenElement(274, "div");
            builder.AddAttribute(275, "class", "mb-1");
            builder.OpenComponent<Chips>(276);
            builder.AddComponentParameter(277, "Class", "badge badge-pill badge-soft-info fs--2");
            builder.AddComponentParameter(278, "Icon", IconoFuente(lead.Fuente) + " ml-1");
            builder.AddComponentParameter(279, "Text", FuenteTexto(lead.Fuente));
            builder.CloseComponent();
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(lead.PropietarioNombre))
            {
                RenderTexto(builder, 280, Typo.body2, "fs--2 text-500 mb-1", b =>
                {
                    RenderIcono(b, 284, "fas fa-user fs--2 mr-1");
                    b.AddContent(286, lead.PropietarioNombre);
                });
            }
            if (lead.Estado == EstadoLead.Descartado && !string.IsNullOrWhiteSpace(lead.MotivoDescarte))
            {
                RenderTexto(builder, 287, Typo.body2, "fs--2 text-danger mb-1", b =>
                {
                    RenderIcono(b, 291, "fas fa-ban fs--2 mr-1");
                    b.AddContent(293, lead.MotivoDescarte);
                });
            }
            // Age is counted only for open leads: from the last contact date, or from the creation
            // date when there was no contact. Both sides are reduced to dates, so the difference
            // is in whole days, and a future date is clamped to 0. Example: a lead created 10 days
            // ago and never contacted gives 10, which is over 7, so the red warning chip shows;
            // one contacted today gives 0 and shows hoy.
            if (!EsCerrado(lead.Estado))
            {
                var referencia = lead.FechaUltimoContacto ?? lead.FechaCreacion;
                var dias = (int)Math.Max(0d, (DateTime.Today - referencia.Date).TotalDays);
                if (dias > 7)
                {
                    builder.OpenComponent<Chips>(294);
                    builder.AddComponentParameter(295, "Class", "badge badge-pill badge-soft-danger fs--2");
                    builder.AddComponentParameter(296, "Icon", "fas fa-exclamation-circle ml-1");
                    builder.AddComponentParameter(297, "Text", $"hace {dias} días");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<Chips>(298);
                    builder.AddComponentParameter(299, "Class", "badge badge-pill badge-soft-secondary fs--2");
                    builder.AddComponentParameter(300, "Icon", "fas fa-clock ml-1");
                    builder.AddComponentParameter(301, "Text", dias == 0 ? "hoy" : $"hace {dias} días");
                    builder.CloseComponent();
                }
            }

            builder.CloseElement();
        }

        /// <summary>
        /// Menu by stage. Convertido offers only Ver cliente. Nuevo gets Editar, Marcar contactado,
        /// Calificar, Convertir and Descartar. Contactado loses Marcar contactado. Calificado keeps
        /// Editar, Convertir and Descartar. Descartado gets only Editar. The quick moves therefore
        /// only go forward, never back to an earlier stage.
        /// </summary>
        private void RenderAccionesLead(RenderTreeBuilder builder, LeadBoardDTO lead)
        {
            if (lead.Estado == EstadoLead.Convertido)
            {
                RenderAccion(builder, 235, "Ver cliente", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerCliente(lead)));
                return;
            }

            RenderAccion(builder, 239, "Editar", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalEditar(lead)));
            if (lead.Estado == EstadoLead.Nuevo)
            {
                RenderAccion(builder, 243, "Marcar contactado",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarEstado(lead, EstadoLead.Contactado)));
            }
            if (lead.Estado == EstadoLead.Nuevo || lead.Estado == EstadoLead.Contactado)
            {
                RenderAccion(builder, 247, "Calificar",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarEstado(lead, EstadoLead.Calificado)));
            }
            if (lead.Estado != EstadoLead.Descartado)
            {
                RenderAccion(builder, 251, "Convertir a cliente", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalConvertir(lead)));
                RenderAccion(builder, 256, "Descartar", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirModalDescartar(lead)));
            }
        }

        /// <summary>
        /// Each menu item spans secuencia through secuencia + 3, and callers step by four.
        /// </summary>
        private static void RenderAccion(RenderTreeBuilder builder, int secuencia, string texto, EventCallback<MouseEventArgs> onclick)
        {
            builder.OpenComponent<DesplegableLink>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "onclick", onclick);
            builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(b => b.AddContent(secuencia + 3, texto)));
            builder.CloseComponent();
        }

        /// <summary>
        /// The modal always renders and EsVisible decides whether it shows. The title reads Editar
        /// only for an existing LeadId. The footer supplies Cerrar and Guardar because SinBtn turns
        /// off the built-in buttons.
        /// </summary>
        private void RenderModalLead(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(302);
            builder.AddComponentParameter(303, "EsVisible", VerModalLead);
            builder.AddComponentParameter(304, "Titulo",
                LeadEnEdicion != null && LeadEnEdicion.LeadId != Guid.Empty ? "Editar Lead" : "Nuevo Lead");
            builder.AddComponentParameter(305, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(306, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalLead));
            builder.AddAttribute(307, "ChildContent", (RenderFragment)(b2 =>
            {
                // The form dereferences LeadEnEdicion, so it is skipped until a modal-opening
                // method has set it.
                if (LeadEnEdicion != null)
                {
                    RenderFormularioLead(b2);
                }
            }));
            builder.AddAttribute(392, "ModalPie", (RenderFragment)(b2 =>
            {
                RenderBoton(b2, 393, "btn btn-sm btn-secondary", null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalLead),
                    b3 => b3.AddContent(398, "Cerrar"));
                RenderBoton(b2, 400, "btn btn-sm btn-primary", Guardando,
                    EventCallback.Factory.Create<MouseEventArgs>(this, GuardarLead),
                    b3 =>
                    {
                        RenderIcono(b3, 406, "fas fa-save mr-1");
                        b3.AddContent(408, Guardando ? "Guardando..." : "Guardar");
                    });
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Every input writes straight into LeadEnEdicion, the copy made when the modal opened, so
        /// the board card stays unchanged until a save succeeds and the board reloads.
        /// </summary>
        private void RenderFormularioLead(RenderTreeBuilder builder)
        {
            RenderCampoTexto(builder, 308, "Nombre *", "Persona de contacto", LeadEnEdicion!.Nombre,
                valor => { LeadEnEdicion!.Nombre = valor; });
            RenderCampoTexto(builder, 319, "Empresa", "Nombre de la empresa", LeadEnEdicion!.Empresa,
                valor => { LeadEnEdicion!.Empresa = valor; });
            RenderCampoTexto(builder, 330, "Teléfono", "Teléfono / WhatsApp", LeadEnEdicion!.Telefono,
                valor => { LeadEnEdicion!.Telefono = valor; });
            RenderCampoTexto(builder, 341, "Email", "correo@ejemplo.com", LeadEnEdicion!.Email,
                valor => { LeadEnEdicion!.Email = valor; });

            builder.OpenElement(352, "div");
            builder.AddAttribute(353, "class", "form-group");
            RenderEtiqueta(builder, 354, "Fuente");
            // Native select bound to the enum. The current value is formatted to its name, each
            // option carries an enum value, and on change CreateBinder parses the chosen string
            // back to FuenteLead. SetUpdatesAttributeName tells the renderer that the browser
            // changes value itself, so the attribute stays in step.
            builder.OpenElement(358, "select");
            builder.AddAttribute(359, "class", "form-control form-control-sm");
            builder.AddAttribute(360, "value", BindConverter.FormatValue(LeadEnEdicion!.Fuente));
            builder.AddAttribute(361, "onchange", EventCallback.Factory.CreateBinder<FuenteLead>(this,
                (FuenteLead valor) => { LeadEnEdicion!.Fuente = valor; }, LeadEnEdicion!.Fuente));
            builder.SetUpdatesAttributeName("value");
            // Options come from every FuenteLead value, labelled by FuenteTexto, so a new enum
            // member appears here at once and shows as Otro until FuenteTexto maps it.
            foreach (var fuente in Enum.GetValues<FuenteLead>())
            {
                builder.OpenElement(362, "option");
                builder.AddAttribute(363, "value", fuente);
                builder.AddContent(364, FuenteTexto(fuente));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(366, "div");
            builder.AddAttribute(367, "class", "form-group");
            RenderEtiqueta(builder, 368, "Propietario");
            // If the user list failed to load or is empty, the picker is left out and only the
            // label shows. UsuarioPropietario is then null from NuevoLead or AbrirModalEditar, so
            // a save sends no owner.
            if (ListaUsuarios.Count > 0)
            {
                builder.OpenComponent<Select2<UsuarioDTO>>(371);
                builder.AddComponentParameter(372, "Placeholder", "Seleccionar propietario");
                builder.AddComponentParameter(373, "Id", "sel-propietario-lead");
                builder.AddComponentParameter(374, "Data", ListaUsuarios);
                // Items are labelled by EtiquetaUsuario. ValueExpression points the component at
                // UsuarioPropietario, the same field that Value and ValueChanged read and write.
                builder.AddComponentParameter(375, "TextExpression", new Func<UsuarioDTO, string>(item => EtiquetaUsuario(item)));
                builder.AddComponentParameter(376, "ValueExpression", (Expression<Func<UsuarioDTO?>>)(() => UsuarioPropietario));
                builder.AddComponentParameter(377, "Value", UsuarioPropietario);
                builder.AddComponentParameter(378, "ValueChanged",
                    EventCallback.Factory.Create<UsuarioDTO>(this, (UsuarioDTO u) => { UsuarioPropietario = u; }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "form-group");
            RenderEtiqueta(builder, 382, "Notas");
            builder.OpenElement(386, "textarea");
            builder.AddAttribute(387, "class", "form-control");
            builder.AddAttribute(388, "rows", "3");
            builder.AddAttribute(389, "placeholder", "Notas del prospecto...");
            // Notes bind on change rather than on every keystroke, so the text reaches
            // LeadEnEdicion when the textarea loses focus after an edit.
            builder.AddAttribute(390, "value", BindConverter.FormatValue(LeadEnEdicion!.Notas));
            builder.AddAttribute(391, "onchange", EventCallback.Factory.CreateBinder(this,
                (string valor) => { LeadEnEdicion!.Notas = valor; }, LeadEnEdicion!.Notas));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Unlike the other two modals, this one keeps the built-in Ok button and has no custom
        /// footer; confirmation arrives through OnValidSubmit, which runs ConfirmarDescartar.
        /// </summary>
        private void RenderModalDescartar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(410);
            builder.AddComponentParameter(411, "EsVisible", VerModalDescartar);
            builder.AddComponentParameter(412, "Titulo", "Descartar Lead");
            builder.AddComponentParameter(413, "BotonesModal", ModalContent.TiposdeBoton.Ok);
            builder.AddComponentParameter(414, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalDescartar));
            builder.AddComponentParameter(415, "OnValidSubmit", EventCallback.Factory.Create(this, ConfirmarDescartar));
            builder.AddAttribute(416, "ChildContent", (RenderFragment)(b2 =>
            {
                b2.OpenElement(417, "div");
                b2.AddAttribute(418, "class", "form-group");
                RenderEtiqueta(b2, 419, "Motivo del descarte");
                b2.OpenElement(423, "textarea");
                b2.AddAttribute(424, "class", "form-control");
                b2.AddAttribute(425, "rows", "3");
                b2.AddAttribute(426, "placeholder", "¿Por qué se descarta este lead?");
                // Same change-binding pattern as the notes field, writing MotivoDescarte, which
                // ConfirmarDescartar then checks for blank.
                b2.AddAttribute(427, "value", BindConverter.FormatValue(MotivoDescarte));
                b2.AddAttribute(428, "onchange", EventCallback.Factory.CreateBinder(this,
                    (string valor) => { MotivoDescarte = valor; }, MotivoDescarte));
                b2.SetUpdatesAttributeName("value");
                b2.CloseElement();
                b2.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Conversion form: a checkbox decides whether an opportunity is requested, and its name
        /// and value fields appear only while the checkbox is ticked.
        /// </summary>
        private void RenderModalConvertir(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ModalContent>(430);
            builder.AddComponentParameter(431, "EsVisible", VerModalConvertir);
            builder.AddComponentParameter(432, "Titulo", "Convertir a Cliente");
            builder.AddComponentParameter(433, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(434, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalConvertir));
            builder.AddAttribute(435, "ChildContent", (RenderFragment)(b2 =>
            {
                // Nothing renders until AbrirModalConvertir sets the lead, because the text below
                // reads its name and company.
                if (LeadAConvertir == null) return;

                RenderTexto(b2, 436, Typo.body2, "mb-3", b3 =>
                {
                    b3.AddMarkupContent(440, "Se creará un cliente a partir de ");
                    b3.OpenElement(441, "b");
                    // Names the future customer by company when one is set, otherwise by contact
                    // name, the same choice AbrirModalConvertir makes for the default opportunity
                    // name.
                    b3.AddContent(442, string.IsNullOrWhiteSpace(LeadAConvertir.Empresa) ? LeadAConvertir.Nombre : LeadAConvertir.Empresa);
                    b3.CloseElement();
                    b3.AddMarkupContent(443, ". Recuerda capturar después el RFC real del cliente.");
                });

                b2.OpenElement(445, "div");
                b2.AddAttribute(446, "class", "form-group");
                b2.OpenElement(447, "div");
                b2.AddAttribute(448, "class", "custom-control custom-checkbox");
                b2.OpenElement(449, "input");
                b2.AddAttribute(450, "type", "checkbox");
                b2.AddAttribute(451, "class", "custom-control-input");
                b2.AddAttribute(452, "id", "chkCrearOportunidad");
                // Checkbox binding: the bool is written to checked and parsed back from the change
                // event, and SetUpdatesAttributeName names checked as the attribute the browser
                // updates.
                b2.AddAttribute(453, "checked", BindConverter.FormatValue(CrearOportunidad));
                b2.AddAttribute(454, "onchange", EventCallback.Factory.CreateBinder(this,
                    (bool valor) => { CrearOportunidad = valor; }, CrearOportunidad));
                b2.SetUpdatesAttributeName("checked");
                b2.CloseElement();
                b2.AddMarkupContent(456, "<label class=\"custom-control-label\" for=\"chkCrearOportunidad\">Crear oportunidad</label>");
                b2.CloseElement();
                b2.CloseElement();

                // Ticking or clearing the checkbox re-renders the body and shows or hides these
                // fields. Their values survive the toggle because they live in component fields.
                if (CrearOportunidad)
                {
                    RenderCampoTexto(b2, 457, "Nombre de la oportunidad", "Ej. Suministro de equipo", OportunidadNombre,
                        valor => { OportunidadNombre = valor; });

                    b2.OpenElement(468, "div");
                    b2.AddAttribute(469, "class", "form-group");
                    RenderEtiqueta(b2, 470, "Valor estimado");
                    b2.OpenElement(474, "input");
                    b2.AddAttribute(475, "type", "number");
                    b2.AddAttribute(476, "step", "0.01");
                    b2.AddAttribute(477, "class", "form-control form-control-sm");
                    b2.AddAttribute(478, "placeholder", "0.00");
                    // Formatting and parsing both use the invariant culture, so the decimal
                    // separator is always a dot, as a number input expects, whatever the UI
                    // culture is.
                    b2.AddAttribute(479, "value", BindConverter.FormatValue(ValorEstimado, CultureInfo.InvariantCulture));
                    b2.AddAttribute(480, "onchange", EventCallback.Factory.CreateBinder(this,
                        (decimal valor) => { ValorEstimado = valor; }, ValorEstimado, CultureInfo.InvariantCulture));
                    b2.SetUpdatesAttributeName("value");
                    b2.CloseElement();
                    b2.CloseElement();
                }
            }));
            // The footer supplies both buttons because SinBtn turns off the built-in ones. The
            // convert button shares Guardando with the lead modal.
            builder.AddAttribute(481, "ModalPie", (RenderFragment)(b2 =>
            {
                RenderBoton(b2, 482, "btn btn-sm btn-secondary", null,
                    EventCallback.Factory.Create<MouseEventArgs>(this, CerrarModalConvertir),
                    b3 => b3.AddContent(487, "Cerrar"));
                RenderBoton(b2, 489, "btn btn-sm btn-primary", Guardando,
                    EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmarConvertir),
                    b3 =>
                    {
                        RenderIcono(b3, 495, "fas fa-user-check mr-1");
                        b3.AddContent(497, Guardando ? "Convirtiendo..." : "Convertir");
                    });
            }));
            builder.CloseComponent();
        }

        // ---------------------------------------------------------------------
        // Carga de datos
        // ---------------------------------------------------------------------
        private async Task CargarTablero()
        {
            // Setting Cargando swaps the board for the spinner during the request. On error the
            // message is shown and the list is emptied, which leads to the empty-state card. A
            // null body on success counts as an empty list. StateHasChanged asks for a render with
            // the new list, on top of any render the calling event triggers.
            Cargando = true;
            var response = await repositorio.Get<List<LeadBoardDTO>>("api/Lead");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                ListaLeads = new();
            }
            else
            {
                ListaLeads = response.Response ?? new();
            }
            Cargando = false;
            StateHasChanged();
        }

        private async Task CargarUsuarios()
        {
            // Failure is silent: ListaUsuarios stays empty, which hides the owner picker in the
            // lead form, and the board still loads.
            var response = await repositorio.Get<List<UsuarioDTO>>("api/Usuarios/Sinpaginacion");
            if (!response.Error)
            {
                ListaUsuarios = response.Response ?? new();
            }
        }

        // ---------------------------------------------------------------------
        // Helpers visuales
        // ---------------------------------------------------------------------
        private bool EsCerrado(EstadoLead estado) =>
            estado == EstadoLead.Convertido || estado == EstadoLead.Descartado;

        /// <summary>
        /// Returns a new filtered list on each call; RenderTablero calls it once per visible
        /// column.
        /// </summary>
        private List<LeadBoardDTO> PorEstado(EstadoLead estado) =>
            ListaLeads.Where(x => x.Estado == estado).ToList();

        /// <summary>
        /// Counts over the whole list on each call, so the summary cards ignore MostrarCerrados.
        /// </summary>
        private int ContarEstado(EstadoLead estado) => ListaLeads.Count(x => x.Estado == estado);

        // Tasa de conversión = convertidos sobre los leads no descartados.
        // Si todos están descartados (o no hay leads), 0%.
        private string TasaDeConversion
        {
            get
            {
                // Example: 3 converted among 8 leads that are not discarded gives 3 × 100 / 8 =
                // 37.5, shown as 37.5%. Two of three gives 66.666…, which the format rounds to
                // 66.7%. The result is formatted with at most one decimal in the current culture.
                var convertidos = ContarEstado(EstadoLead.Convertido);
                var cerrados = ListaLeads.Count(x => x.Estado != EstadoLead.Descartado);
                if (cerrados == 0) return "0%";
                return ((decimal)convertidos * 100m / cerrados).ToString("0.#") + "%";
            }
        }

        /// <summary>
        /// Column definition: the heading, the stage it filters on, and extra header classes.
        /// </summary>
        private record ColumnaLead(string Nombre, EstadoLead Estado, string ClaseCabecera);

        private List<ColumnaLead> ColumnasVisibles
        {
            get
            {
                // Built anew on every access, in a fixed order that sets the columns from left to
                // right. The closed stages are appended only while MostrarCerrados is on.
                var columnas = new List<ColumnaLead>
                {
                    new("Nuevos", EstadoLead.Nuevo, "bg-soft-primary text-primary"),
                    new("Contactados", EstadoLead.Contactado, "bg-soft-info text-info"),
                    new("Calificados", EstadoLead.Calificado, "bg-soft-success text-success"),
                };
                if (MostrarCerrados)
                {
                    columnas.Add(new("Convertidos", EstadoLead.Convertido, "bg-200 text-600"));
                    columnas.Add(new("Descartados", EstadoLead.Descartado, "bg-200 text-600"));
                }
                return columnas;
            }
        }

        /// <summary>
        /// Any value not listed, including Otro itself, maps to Otro. IconoFuente follows the same
        /// cases, with a tag icon as its fallback.
        /// </summary>
        private string FuenteTexto(FuenteLead fuente) => fuente switch
        {
            FuenteLead.Referido => "Referido",
            FuenteLead.SitioWeb => "Sitio web",
            FuenteLead.WhatsApp => "WhatsApp",
            FuenteLead.Telefono => "Teléfono",
            FuenteLead.RedesSociales => "Redes sociales",
            FuenteLead.Visita => "Visita",
            _ => "Otro"
        };

        private string IconoFuente(FuenteLead fuente) => fuente switch
        {
            FuenteLead.Referido => "fas fa-user-friends",
            FuenteLead.SitioWeb => "fas fa-globe",
            FuenteLead.WhatsApp => "fab fa-whatsapp",
            FuenteLead.Telefono => "fas fa-phone-alt",
            FuenteLead.RedesSociales => "fas fa-hashtag",
            FuenteLead.Visita => "fas fa-handshake",
            _ => "fas fa-tag"
        };

        /// <summary>
        /// Falls back from Nombre to Email to UserId. A name N with email E gives N (E). A blank
        /// name with email E gives just E, because nombre then equals the email. A blank name and
        /// blank email give the UserId.
        /// </summary>
        private string EtiquetaUsuario(UsuarioDTO usuario)
        {
            var nombre = string.IsNullOrWhiteSpace(usuario.Nombre) ? usuario.Email : usuario.Nombre;
            if (string.IsNullOrWhiteSpace(nombre)) return usuario.UserId;
            if (!string.IsNullOrWhiteSpace(usuario.Email) && nombre != usuario.Email)
                return $"{nombre} ({usuario.Email})";
            return nombre;
        }

        // ---------------------------------------------------------------------
        // Alta / edición de lead
        // ---------------------------------------------------------------------
        private void NuevoLead()
        {
            // Starts a blank lead with source Otro and an empty LeadId, which marks it as new for
            // the title and for GuardarLead. The owner is cleared so an earlier pick does not
            // carry over.
            LeadEnEdicion = new Lead { Fuente = FuenteLead.Otro };
            UsuarioPropietario = null;
            VerModalLead = true;
        }

        private void AbrirModalEditar(LeadBoardDTO lead)
        {
            // Copies the board row into a new Lead instead of editing the row, so closing without
            // saving leaves the board as it was. Stage, discard reason and ClienteId are copied
            // too, so the PUT sends them back unchanged.
            LeadEnEdicion = new Lead
            {
                LeadId = lead.LeadId,
                Nombre = lead.Nombre,
                Empresa = lead.Empresa,
                Telefono = lead.Telefono,
                Email = lead.Email,
                Fuente = lead.Fuente,
                Estado = lead.Estado,
                Notas = lead.Notas,
                MotivoDescarte = lead.MotivoDescarte,
                PropietarioUserId = lead.PropietarioUserId,
                ClienteId = lead.ClienteId,
            };
            // The owner is matched by UserId among the loaded users. With no match, or no users
            // loaded, the picker starts empty and a save sends no owner.
            UsuarioPropietario = ListaUsuarios.FirstOrDefault(u => u.UserId == lead.PropietarioUserId);
            VerModalLead = true;
        }

        /// <summary>
        /// Closing only hides the modal; LeadEnEdicion keeps its value until the next open replaces
        /// it.
        /// </summary>
        private void CerrarModalLead() => VerModalLead = false;

        private async Task GuardarLead()
        {
            // The Guardando check drops a second click while the first request is still pending,
            // and a blank name stops the save before any request is made.
            if (LeadEnEdicion is null || Guardando) return;
            if (string.IsNullOrWhiteSpace(LeadEnEdicion.Nombre))
            {
                await mostrarMensajes.MostrarMensajeError("El nombre del lead es requerido");
                return;
            }

            // The picker's choice is applied here, just before sending, rather than when it
            // changes.
            LeadEnEdicion.PropietarioUserId = UsuarioPropietario?.UserId;
            Guardando = true;
            try
            {
                // Decided before the request, so the success message still knows which case ran.
                bool esNuevo = LeadEnEdicion.LeadId == Guid.Empty;
                HttpResponseWrapper<object> response;
                if (esNuevo)
                {
                    response = await repositorio.Post("api/Lead", LeadEnEdicion);
                }
                else
                {
                    response = await repositorio.Put("api/Lead", LeadEnEdicion);
                }

                // On error the modal stays open with the user's input intact, and the finally
                // block still clears Guardando.
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                await mostrarMensajes.MostrarMensajeExitoso(esNuevo ? "Lead capturado" : "Lead actualizado");
                VerModalLead = false;
                // The modal closes before the reload, and the board then shows the saved lead as
                // the server returns it rather than the local copy.
                await CargarTablero();
            }
            finally
            {
                Guardando = false;
            }
        }

        // ---------------------------------------------------------------------
        // Cambios rápidos de estado
        // ---------------------------------------------------------------------
        private async Task CambiarEstado(LeadBoardDTO lead, EstadoLead estado)
        {
            // Quick stage moves from the card menu send only the id and the target stage, with no
            // confirmation. On success the board reloads, so the card moves to its new column.
            var dto = new CambiarEstadoLeadDTO { LeadId = lead.LeadId, Estado = estado };
            var response = await repositorio.Put("api/Lead/estado", dto);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Lead actualizado");
            await CargarTablero();
        }

        private void AbrirModalDescartar(LeadBoardDTO lead)
        {
            // The row is kept as given for ConfirmarDescartar, and any earlier reason is cleared.
            LeadADescartar = lead;
            MotivoDescarte = "";
            VerModalDescartar = true;
        }

        private void CerrarModalDescartar() => VerModalDescartar = false;

        private async Task ConfirmarDescartar()
        {
            // A blank reason is rejected before any request, and the modal stays open for input.
            if (string.IsNullOrWhiteSpace(MotivoDescarte))
            {
                await mostrarMensajes.MostrarMensajeError("El motivo de descarte es requerido");
                return;
            }

            // Discarding goes through the same estado endpoint as the quick moves, with the reason
            // added to the DTO.
            var dto = new CambiarEstadoLeadDTO
            {
                LeadId = LeadADescartar!.LeadId,
                Estado = EstadoLead.Descartado,
                MotivoDescarte = MotivoDescarte,
            };
            var response = await repositorio.Put("api/Lead/estado", dto);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Lead descartado");
            VerModalDescartar = false;
            await CargarTablero();
        }

        // ---------------------------------------------------------------------
        // Convertir a cliente
        // ---------------------------------------------------------------------
        private void AbrirModalConvertir(LeadBoardDTO lead)
        {
            // Resets the form on each open: checkbox off, value 0, and a default name built from
            // the company or the contact name. A lead with only a contact name therefore gets
            // Oportunidad followed by that name.
            LeadAConvertir = lead;
            CrearOportunidad = false;
            OportunidadNombre = "Oportunidad " + (string.IsNullOrWhiteSpace(lead.Empresa) ? lead.Nombre : lead.Empresa);
            ValorEstimado = 0;
            VerModalConvertir = true;
        }

        private void CerrarModalConvertir() => VerModalConvertir = false;

        private async Task ConfirmarConvertir()
        {
            // Returns at once when no lead is set or a request is already pending, so repeated
            // clicks send one conversion.
            if (LeadAConvertir is null || Guardando) return;

            // The DTO is built before Guardando is set; the name and value go out even when
            // CrearOportunidad is false.
            var dto = new ConvertirLeadDTO
            {
                LeadId = LeadAConvertir.LeadId,
                CrearOportunidad = CrearOportunidad,
                OportunidadNombre = OportunidadNombre,
                ValorEstimado = ValorEstimado,
            };

            Guardando = true;
            try
            {
                var resp = await repositorio.Post<ConvertirLeadDTO, ResultadoConvertirLeadDTO>(
                    "api/Lead/convertir", dto);
                if (resp.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                    return;
                }
                await mostrarMensajes.MostrarMensajeExitoso("Lead convertido en cliente");
                VerModalConvertir = false;
                // Success leaves the page for the new customer's panorama, using the ClienteId
                // from the response, so the board is not reloaded here. The null-forgiving
                // operator relies on a successful response always carrying a body.
                navigationManager.NavigateTo($"cliente-panorama/{resp.Response!.ClienteId}");
            }
            finally
            {
                Guardando = false;
            }
        }

        /// <summary>
        /// Navigates only when the lead has a ClienteId; otherwise the menu item does nothing.
        /// </summary>
        private void VerCliente(LeadBoardDTO lead)
        {
            if (lead.ClienteId.HasValue)
            {
                navigationManager.NavigateTo($"cliente-panorama/{lead.ClienteId}");
            }
        }
    }
}
