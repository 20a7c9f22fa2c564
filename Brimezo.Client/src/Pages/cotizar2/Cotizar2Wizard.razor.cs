/*
 * Drives a four-step quote wizard (customer, products, conditions, review) by building the Blazor
 * render tree in code. One Orden object holds everything the steps edit: it starts as an empty
 * draft or is loaded by OrdenId, and the step renderers read and write it while PasoActual picks
 * the step to draw. Moving forward goes through ValidarPaso, and every save action goes through
 * GuardarInterno, which posts a new quote or puts an edit and turns an HTTP 409 into the conflict
 * dialog. A 30-second timer and user actions report this session's activity through a semaphore,
 * and VerificarDuplicados reads that activity list to warn about other sessions and existing
 * quotes. FinalizarActividad must run before leaving so the activity record is deleted. Line
 * prices and taxes are computed on the client when items are added or edited.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Impuestos;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Globalization;
using System.Linq.Expressions;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.AutoCompletar;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.cotizar2
{
    /// <summary>
    /// Limits the page to the admin role and serves two routes. "nueva" leaves OrdenId as
    /// Guid.Empty. "editar/{OrdenId:guid}" matches only a well-formed Guid and fills OrdenId.
    /// OnInitializedAsync uses that value to choose between a new quote and an edit. The component
    /// implements IAsyncDisposable so that DisposeAsync can delete the activity record when the
    /// page is torn down.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/cotizar2/nueva")]
    [Route("/cotizar2/editar/{OrdenId:guid}")]
    public class Cotizar2Wizard : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Bound from the editar route. On the nueva route it stays Guid.Empty, and that value is
        /// the only test OnInitializedAsync uses to enter edit mode.
        /// </summary>
        [Parameter] public Guid OrdenId { get; set; }
        /// <summary>
        /// Every call below checks the response's Error flag and, where data is used, a null
        /// Response. GetBody supplies the server's text for error messages.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;

        /// <summary>
        /// A fixed en-US number format for every "C" and "N2" money string, so 1234.5m prints as
        /// "$1,234.50" whatever the browser culture is.
        /// </summary>
        private static readonly NumberFormatInfo FormatoMoneda = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// The current step, kept between 1 and 4 by Siguiente and Anterior. It selects the step
        /// renderer, colors the header badges and is sent in each activity report.
        /// </summary>
        private int PasoActual = 1;
        /// <summary>
        /// Indexed with the step minus one, so step 1 shows "Cliente" and step 4 shows "Revisión y
        /// envío". The header loop assumes exactly four entries.
        /// </summary>
        private readonly string[] TitulosPasos = { "Cliente", "Productos", "Condiciones", "Revisión y envío" };
        /// <summary>
        /// True until OnInitializedAsync has loaded the lists and the order. While it is set,
        /// BuildRenderTree draws only a loading text, so no step renderer reads Orden before it is
        /// ready.
        /// </summary>
        private bool Cargando = true;
        private List<Cliente> ListaClientes { get; set; } = new();
        private List<Direccion> ListaDirecciones { get; set; } = new();
        private List<Contacto> ListaContactos { get; set; } = new();
        private List<MetododePago> ListaMetododePago { get; set; } = new();
        /// <summary>
        /// Parsed from the oportunidadId query parameter. It stays null when the parameter is
        /// absent or is not a Guid.
        /// </summary>
        private Guid? OportunidadId;
        private Brimezo.Shared.Models.Ordenes.Orden Orden { get; set; } = null!;
        /// <summary>
        /// The opportunity fetched for the query-string id. It is kept even after the link is
        /// dropped, so SeleccionarCliente can restore Orden.OportunidadId if the user goes back to
        /// the opportunity's customer.
        /// </summary>
        private Brimezo.Shared.DTOs.OportunidadPipelineDTO? OportunidadLigada;
        private string FiltroCliente = "";
        /// <summary>
        /// Matches FiltroCliente as a case-insensitive substring of the name, RFC or email,
        /// treating null fields as empty. A blank filter lists every customer, and in both cases
        /// only the first 15 are shown. For example, the filter "sa" keeps a customer whose email
        /// contains "SA" even when the name does not.
        /// </summary>
        private IEnumerable<Cliente> ClientesFiltrados =>
            (string.IsNullOrWhiteSpace(FiltroCliente)
                ? ListaClientes
                : ListaClientes.Where(x =>
                    (x.Nombre ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase) ||
                    (x.Rfc ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase) ||
                    (x.Email ?? "").Contains(FiltroCliente, StringComparison.OrdinalIgnoreCase)))
            .Take(15);

        /// <summary>
        /// TRUE cuando la orden ya venía con OrdenId (ruta /editar/{id}),
        /// false en la ruta de "nueva".
        /// </summary>
        private bool EsEdicion;

        /// <summary>
        /// The quantity typed in the product step. AgregarAlCarrito raises values below 1 to 1 and
        /// resets the field to 1 after each add.
        /// </summary>
        private int CantidadProducto = 1;
        /// <summary>
        /// Factor (PrecioConImpuestos / PrecioSinImpuestos) de las líneas del modelo legado, que no
        /// traen impuestos congelados; al cambiar precio o cantidad se conserva el mismo factor.
        /// </summary>
        private readonly Dictionary<Guid, decimal> FactoresLegados = new();
        /// <summary>
        /// The product picked in the autocomplete. While it is null the search box is shown;
        /// otherwise a label with a clear button takes its place.
        /// </summary>
        private Producto? ProductoSeleccionado;
        /// <summary>
        /// The chosen entry from the product's price list. Null means the product's base price is
        /// used.
        /// </summary>
        private PrecioProducto? PrecioSeleccionado;
        /// <summary>
        /// Set during GuardarInterno. It disables the navigation and save buttons so a second click
        /// cannot start a parallel save.
        /// </summary>
        private bool Guardando;
        /// <summary>
        /// The folio of the saved quote, or 0 while none is known. DescripcionFolio adds it to
        /// messages only when it is positive.
        /// </summary>
        private int FolioGuardado;
        /// <summary>
        /// The id of the last successful save. The PDF download and the email request use it after
        /// saving.
        /// </summary>
        private Guid OrdenIdGuardada;
        private bool MostrandoPanelCorreo;
        private bool EnviandoCorreo;
        private string CorreoDestinatario = "";
        private string CorreoAsunto = "";
        private string CorreoMensaje = "";

        /// <summary>
        /// A random id for this page instance. It keys the activity record sent to and deleted on
        /// the server, and it lets VerificarDuplicados skip this session's own entry.
        /// </summary>
        private readonly Guid ActividadId = Guid.NewGuid();
        /// <summary>
        /// A binary semaphore that lets at most one activity report or delete run at a time.
        /// </summary>
        private readonly SemaphoreSlim SemaforoActividad = new(1, 1);
        private List<CotizacionActividadDTO> ActividadDeOtros = new();
        private List<CotizacionExistenteDTO> CotizacionesVigentes = new();
        /// <summary>
        /// Shows or hides the conflict dialog, which is always in the render tree.
        /// </summary>
        private bool VerModalConflicto;
        /// <summary>
        /// True while a conflict choice is running. It disables both dialog buttons and stops
        /// CerrarConflicto from closing the dialog during the request.
        /// </summary>
        private bool ResolviendoConflicto;
        /// <summary>
        /// Created at the end of OnInitializedAsync and disposed in FinalizarActividad.
        /// </summary>
        private System.Threading.Timer? TimerActividad;
        /// <summary>
        /// Once true, ReportarActividad does nothing and FinalizarActividad returns at once, so the
        /// delete is sent at most once per instance.
        /// </summary>
        private bool ActividadFinalizada;

        /// <summary>
        /// Decides whether the new-product modal is in the render tree at all.
        /// AbrirModalNuevoProducto resets the form values below before each opening.
        /// </summary>
        private bool MostrandoModalNuevoProducto;
        private bool GuardandoNuevoProducto;
        private string NuevoNombre = "";
        private decimal NuevoPrecioSin;
        private decimal NuevoCosto;
        /// <summary>
        /// Defaults to true, so a new product gets the tax looked up in GuardarNuevoProducto unless
        /// the box is cleared.
        /// </summary>
        private bool NuevoConIva = true;
        private Claveprodserv? NuevoClaveProdServ;
        private Claveunidad? NuevoClaveUnidad;

        /// <summary>
        /// Builds a card with the header, the current step and the footer actions, then the
        /// conflict dialog, and then the new-product modal only while its flag is set. Each nested
        /// RenderFragment lambda has its own sequence numbering, which is why the numbers restart
        /// at 0 inside them. Until Cargando clears, only a loading text is emitted.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Cargando)
            {
                builder.AddContent(0, "Cargando...");
                return;
            }

            builder.OpenComponent<Card>(1);
            builder.AddComponentParameter(2, "Class", "card mb-3");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCabecera);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-body border-top");
                tarjeta.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderPasoActual);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardAcciones>(6);
                tarjeta.AddComponentParameter(7, "Class", "card-footer border-top text-right");
                tarjeta.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderAcciones);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // The conflict dialog stays in the tree on every render and is toggled through
            // EsVisible, so it keeps the same component instance between showings.
            builder.OpenComponent<ModalContent>(4);
            builder.AddComponentParameter(5, "EsVisible", VerModalConflicto);
            builder.AddComponentParameter(6, "Titulo", "La cotización fue modificada");
            builder.AddComponentParameter(7, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
            builder.AddComponentParameter(8, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarConflicto));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(contenido =>
                contenido.AddMarkupContent(0, "<div class=\"alert alert-warning mb-0\" role=\"alert\">Otra sesión guardó cambios en esta cotización. Para proteger ambos trabajos, Brimezo no sobrescribió la versión más reciente.</div>")));
            builder.AddComponentParameter(10, "ModalPie", (RenderFragment)(pie =>
            {
                AgregarBoton(pie, 0, "btn btn-sm btn-falcon-default", Clic(RecargarDespuesDeConflicto),
                    c => c.AddContent(0, "Recargar versión reciente"), ResolviendoConflicto);
                AgregarBoton(pie, 1, "btn btn-sm btn-primary", Clic(GuardarComoCopiaDespuesDeConflicto),
                    c => c.AddContent(0, "Guardar mi trabajo como copia"), ResolviendoConflicto);
            }));
            builder.CloseComponent();

            // Unlike the conflict dialog, this modal is removed from the tree when closed, so its
            // autocomplete inputs start fresh on each opening.
            if (MostrandoModalNuevoProducto)
            {
                builder.OpenComponent<ModalContent>(11);
                builder.AddComponentParameter(12, "EsVisible", true);
                builder.AddComponentParameter(13, "Titulo", "Nuevo producto");
                builder.AddComponentParameter(14, "BotonesModal", ModalContent.TiposdeBoton.Cancelar);
                builder.AddComponentParameter(15, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarModalNuevoProducto));
                builder.AddComponentParameter(16, "ChildContent", (RenderFragment)RenderModalNuevoProducto);
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Draws the title, the folio or a note that it is generated automatically, and the back
        /// button. It then draws one numbered badge per step and, for a new quote still linked to
        /// an opportunity, a chip naming that opportunity.
        /// </summary>
        private void RenderCabecera(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            AgregarTexto(builder, 4, Typo.h5, "mb-0", c => c.AddContent(0, EsEdicion ? "Editar cotización" : "Nueva cotización"));
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-auto");
            if (EsEdicion)
            {
                AgregarTexto(builder, 7, Typo.h6, "text-primary mb-0", c =>
                {
                    c.AddContent(0, "Folio: ");
                    c.AddContent(1, Orden.FolioCotizacion);
                });
            }
            else
            {
                AgregarTexto(builder, 8, Typo.h6, "text-primary mb-0", c => c.AddContent(0, "El Folio se genera Automáticamente"));
            }
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-auto");
            AgregarBoton(builder, 11, "btn btn-falcon-default btn-sm", Clic(VolverAlTablero), c =>
            {
                AgregarIcono(c, 0, "fas fa-arrow-left fs--2 mr-1");
                c.AddContent(1, "Volver al tablero");
            });
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "row text-center mt-3");
            // Steps before the current one show a green check, the current one is highlighted and
            // later ones are muted. On step 3, for example, badges 1 and 2 are checks, 3 is
            // primary and 4 is grey.
            for (var paso = 1; paso <= 4; paso++)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "col");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "badge badge-pill " + (paso == PasoActual ? "badge-primary" : paso < PasoActual ? "badge-success" : "badge-soft-secondary"));
                builder.AddAttribute(18, "style", "width:2.2rem;height:2.2rem;line-height:1.8rem;font-size:0.9rem;");
                if (paso < PasoActual)
                    AgregarIcono(builder, 19, "fas fa-check");
                else
                    builder.AddContent(20, paso);
                builder.CloseElement();
                builder.OpenElement(21, "div");
                builder.AddAttribute(22, "class", "fs--1 mt-1 " + (paso == PasoActual ? "text-primary font-weight-semi-bold" : "text-500"));
                builder.AddContent(23, TitulosPasos[paso - 1]);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            // The chip needs all three conditions. Edit mode never shows it, and picking a
            // different customer clears Orden.OportunidadId, which hides the chip even though
            // OportunidadLigada is kept.
            if (!EsEdicion && Orden.OportunidadId.HasValue && OportunidadLigada is not null)
            {
                builder.OpenElement(24, "div");
                builder.AddAttribute(25, "class", "mt-2");
                builder.OpenComponent<Chips>(26);
                builder.AddComponentParameter(27, "Class", "badge badge-pill badge-soft-info fs--2");
                builder.AddComponentParameter(28, "Icon", "fas fa-link ml-1");
                builder.AddComponentParameter(29, "Text", $"Se ligará a la oportunidad: {OportunidadLigada.Nombre} ({OportunidadLigada.ClienteNombre})");
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        /// <summary>
        /// Anterior is disabled on step 1 and during a save. Siguiente exists only on steps 1 to 3,
        /// because step 4 has its own save buttons in RenderPasoRevision.
        /// </summary>
        private void RenderAcciones(RenderTreeBuilder builder)
        {
            AgregarBoton(builder, 0, "btn btn-falcon-default btn-sm mr-2", Clic(Anterior), c =>
            {
                AgregarIcono(c, 0, "fas fa-chevron-left fs--2 mr-1");
                c.AddContent(1, "Anterior");
            }, PasoActual == 1 || Guardando);

            if (PasoActual < 4)
            {
                AgregarBoton(builder, 1, "btn btn-primary btn-sm", Clic(Siguiente), c =>
                {
                    c.AddContent(0, "Siguiente");
                    AgregarIcono(c, 1, "fas fa-chevron-right fs--2 ml-1");
                }, Guardando);
            }
        }

        /// <summary>
        /// Each step sits in its own region, so the step renderers can reuse the same sequence
        /// numbers without clashing. Only the branch that matches PasoActual emits anything.
        /// </summary>
        private void RenderPasoActual(RenderTreeBuilder builder)
        {
            if (PasoActual == 1)
            {
                builder.OpenRegion(0);
                RenderPasoCliente(builder);
                builder.CloseRegion();
            }
            if (PasoActual == 2)
            {
                builder.OpenRegion(1);
                RenderPasoProductos(builder);
                builder.CloseRegion();
            }
            if (PasoActual == 3)
            {
                builder.OpenRegion(2);
                RenderPasoCondiciones(builder);
                builder.CloseRegion();
            }
            if (PasoActual == 4)
            {
                builder.OpenRegion(3);
                RenderPasoRevision(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Shows the customer filter and the selected customer with optional address and contact
        /// pickers. Below that come any duplicate warning and a clickable table of up to 15
        /// matching customers.
        /// </summary>
        private void RenderPasoCliente(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "filtro-cliente", "Buscar cliente");
            AgregarCampoTexto(builder, 7, "filtro-cliente", FiltroCliente, valor => FiltroCliente = valor,
                placeholder: "Nombre, RFC o email...", autoFocus: true);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The address and contact pickers appear only after a customer is chosen, because
            // CargarDireccionesYContactos loads their lists per customer.
            if (Orden.Cliente is not null)
            {
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "border rounded p-3 mb-3 bg-light");
                AgregarTexto(builder, 10, Typo.h6, "mb-2", c => c.AddContent(0, "Cliente seleccionado"));
                AgregarTexto(builder, 11, Typo.normal, "mb-0", c =>
                {
                    c.OpenElement(0, "b");
                    c.AddContent(1, Orden.Cliente.Nombre);
                    c.CloseElement();
                });
                AgregarTexto(builder, 12, Typo.normal, "text-500 fs--1 mb-0", c =>
                {
                    c.AddContent(0, "RFC: ");
                    c.AddContent(1, Orden.Cliente.Rfc);
                    c.AddContent(2, " · Email: ");
                    c.AddContent(3, string.IsNullOrWhiteSpace(Orden.Cliente.Email) ? "—" : Orden.Cliente.Email);
                });

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "form-row mt-2");

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "col-sm-4");
                AgregarEtiqueta(builder, 17, "direcciones", "Dirección de envío (opcional)");
                builder.OpenComponent<Select2<Direccion>>(18);
                builder.AddComponentParameter(19, "Placeholder", "Seleccionar");
                builder.AddComponentParameter(20, "Id", "cotizar2-direccion");
                builder.AddComponentParameter(21, "Data", ListaDirecciones);
                builder.AddComponentParameter(22, "TextExpression", (Func<Direccion, string>)(item => item.Calle));
                builder.AddComponentParameter(23, "Value", Orden.Direccion);
                // The Select2 callbacks write straight into Orden, so the review step and the
                // saved order read the same objects.
                builder.AddComponentParameter(24, "ValueChanged", EventCallback.Factory.Create<Direccion>(this, valor => Orden.Direccion = valor));
                builder.AddComponentParameter(25, "ValueExpression", (Expression<Func<Direccion>>)(() => Orden.Direccion));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "col-sm-4");
                AgregarEtiqueta(builder, 28, "contactos", "Contacto (opcional)");
                builder.OpenComponent<Select2<Contacto>>(29);
                builder.AddComponentParameter(30, "Placeholder", "Seleccionar");
                builder.AddComponentParameter(31, "Id", "cotizar2-contacto");
                builder.AddComponentParameter(32, "Data", ListaContactos);
                builder.AddComponentParameter(33, "TextExpression", (Func<Contacto, string>)(item => item.Nombre + " " + item.Ap_Paterno));
                builder.AddComponentParameter(34, "Value", Orden.Contacto);
                builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<Contacto>(this, valor => Orden.Contacto = valor));
                builder.AddComponentParameter(36, "ValueExpression", (Expression<Func<Contacto>>)(() => Orden.Contacto));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }

            // The warning needs a chosen customer and at least one entry in either list.
            // VerificarDuplicados refills both lists for the current customer.
            if (Orden.Cliente is not null && (ActividadDeOtros.Count > 0 || CotizacionesVigentes.Count > 0))
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "border border-warning rounded p-3 mb-3 bg-soft-warning");
                AgregarTexto(builder, 39, Typo.h6, "text-warning mb-2", c =>
                {
                    AgregarIcono(c, 0, "fas fa-exclamation-triangle mr-1");
                    c.AddContent(1, "Posible cotización duplicada");
                });

                // One line for each other session working on the same customer, with its step and
                // how long ago it was last seen, through TiempoDesde.
                foreach (var act in ActividadDeOtros)
                {
                    AgregarTexto(builder, 40, Typo.body2, "fs--1 mb-1", c =>
                    {
                        c.OpenElement(0, "b");
                        c.AddContent(1, act.UsuarioNombre);
                        c.CloseElement();
                        c.AddContent(2, " ya está cotizando para este cliente en este momento (paso ");
                        c.AddContent(3, act.PasoActual);
                        c.AddContent(4, " de 4, ");
                        c.AddContent(5, TiempoDesde(act.UltimaActividadUtc));
                        c.AddContent(6, ").");
                    });
                }

                // One line for each existing quote of the customer other than this order. It shows
                // the folio, the author when known, the total in FormatoMoneda, and the expiration
                // date or "sin vencimiento".
                foreach (var cot in CotizacionesVigentes)
                {
                    AgregarTexto(builder, 41, Typo.body2, "fs--1 mb-1", c =>
                    {
                        c.AddContent(0, "Ya existe la cotización ");
                        c.OpenElement(1, "b");
                        c.AddContent(2, "#");
                        c.AddContent(3, cot.FolioCotizacion);
                        c.CloseElement();
                        c.AddContent(4, string.IsNullOrWhiteSpace(cot.CreadoPorNombre) ? "" : " de " + cot.CreadoPorNombre);
                        c.AddContent(5, " por ");
                        c.AddContent(6, cot.Total.ToString("C", FormatoMoneda));
                        c.AddContent(7, cot.FechaVencimiento.HasValue ? $", vigente al {cot.FechaVencimiento.Value:dd-MMM-yyyy}" : ", sin vencimiento");
                        c.AddContent(8, ". ");
                        c.OpenElement(9, "a");
                        c.AddAttribute(10, "class", "text-primary");
                        c.AddAttribute(11, "style", "cursor:pointer");
                        c.AddAttribute(12, "onclick", Clic(() => navigationManager.NavigateTo($"orden-detalles/{cot.OrdenId}", forceLoad: false)));
                        c.AddContent(13, "Ver detalles");
                        c.CloseElement();
                    });
                }

                builder.CloseElement();
            }

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "table-responsive");
            builder.OpenElement(44, "table");
            builder.AddAttribute(45, "class", "table table-sm table-hover");
            builder.AddMarkupContent(46, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Nombre</th><th scope=\"col\">RFC</th><th scope=\"col\">Email</th><th></th></tr></thead>");
            builder.OpenElement(47, "tbody");
            // Each row and its "Elegir" button both call SeleccionarCliente. The row of the
            // selected customer, matched by ClienteId, shows a badge instead of the button.
            foreach (var cliente in ClientesFiltrados)
            {
                builder.OpenElement(48, "tr");
                builder.AddAttribute(49, "style", "cursor:pointer");
                builder.AddAttribute(50, "onclick", Clic(() => SeleccionarCliente(cliente)));
                builder.OpenElement(51, "td");
                builder.AddContent(52, cliente.Nombre);
                builder.CloseElement();
                builder.OpenElement(53, "td");
                builder.AddContent(54, cliente.Rfc);
                builder.CloseElement();
                builder.OpenElement(55, "td");
                builder.AddContent(56, cliente.Email);
                builder.CloseElement();
                builder.OpenElement(57, "td");
                builder.AddAttribute(58, "class", "text-right");
                if (Orden.Cliente is not null && Orden.Cliente.ClienteId == cliente.ClienteId)
                {
                    builder.AddMarkupContent(59, "<span class=\"badge badge-soft-success\">Seleccionado</span>");
                }
                else
                {
                    AgregarBoton(builder, 60, "btn btn-falcon-default btn-sm py-0 px-2", Clic(() => SeleccionarCliente(cliente)),
                        c => c.AddContent(0, "Elegir"));
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Shows the product picker, the price choice, the quantity and the add and new-product
        /// buttons. Below them come the cart table, with an editable quantity and unit price on
        /// each line, and the totals footer.
        /// </summary>
        private void RenderPasoProductos(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row align-items-end");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-4");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "producto", "Producto");
            if (ProductoSeleccionado is null)
            {
                // The autocomplete needs at least 2 characters, waits 250 ms after typing and
                // shows up to 8 suggestions, which matches the limite=8 that BuscarProductos
                // sends.
                builder.OpenComponent<AutoCompletarTemplate<Producto>>(7);
                builder.AddComponentParameter(8, "SearchMethod", (Func<string, Task<IEnumerable<Producto>>>)BuscarProductos);
                builder.AddComponentParameter(9, "MinimumLength", 2);
                builder.AddComponentParameter(10, "Debounce", 250);
                builder.AddComponentParameter(11, "MaximumSuggestions", 8);
                builder.AddComponentParameter(12, "ShowDropDownOnFocus", true);
                builder.AddComponentParameter(13, "Placeholder", "Buscar por nombre, SKU o código...");
                builder.AddComponentParameter(14, "Value", ProductoSeleccionado);
                builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<Producto>(this, valor => ProductoSeleccionado = valor));
                builder.AddComponentParameter(16, "SelectedTemplate", (RenderFragment<Producto>)(producto => c => c.AddContent(0, producto.Nombre)));
                builder.AddComponentParameter(17, "ResultTemplate", (RenderFragment<Producto>)(producto => c =>
                {
                    c.OpenComponent<ProductoResultadoBusqueda>(0);
                    c.AddComponentParameter(1, "Producto", producto);
                    c.CloseComponent();
                }));
                builder.AddComponentParameter(18, "NotFoundTemplate", (RenderFragment)(c =>
                    c.AddMarkupContent(0, "<span class=\"fas fa-search mr-2 text-400\"></span>No encontramos productos. Prueba con otro nombre, SKU o código.")));
                builder.AddComponentParameter(19, "FooterTemplate", (RenderFragment)(c =>
                    c.AddContent(0, "Resultados ordenados por coincidencia y unidades vendidas.")));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(20, "label");
                builder.AddAttribute(21, "class", "form-control form-control-sm");
                builder.AddContent(22, ProductoSeleccionado.NombreCortado);
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "onclick", Clic(LimpiarInputProducto));
                builder.AddAttribute(25, "class", "close");
                builder.AddAttribute(26, "style", "cursor: pointer");
                builder.AddContent(27, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-sm-3");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-group");
            AgregarEtiqueta(builder, 32, "precio", "Precio");
            // Three cases are drawn. With no product, a dash is shown. A product with a non-empty
            // price list gets a select whose first, empty option means the base price. Any other
            // product shows its base price without taxes as text.
            if (ProductoSeleccionado is null)
            {
                builder.AddMarkupContent(33, "<label class=\"form-control form-control-sm text-500\">-</label>");
            }
            else if (ProductoSeleccionado.ListaPrecios != null && ProductoSeleccionado.ListaPrecios.Count > 0)
            {
                // The select is not bound to PrecioSeleccionado. OnPrecioSeleccionadoChanged reads
                // the option value, which is either the PrecioProductoId Guid or the empty string.
                builder.OpenElement(34, "select");
                builder.AddAttribute(35, "class", "form-control form-control-sm");
                builder.AddAttribute(36, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnPrecioSeleccionadoChanged));
                builder.OpenElement(37, "option");
                builder.AddAttribute(38, "value", "");
                builder.AddContent(39, "-- Precio base: ");
                builder.AddContent(40, ProductoSeleccionado.Precio_de_Venta_SinImpuesto.ToString("C", FormatoMoneda));
                builder.AddContent(41, " --");
                builder.CloseElement();
                foreach (var precio in ProductoSeleccionado.ListaPrecios)
                {
                    builder.OpenElement(42, "option");
                    builder.AddAttribute(43, "value", precio.PrecioProductoId);
                    builder.AddContent(44, precio.Nombre);
                    builder.AddContent(45, " — ");
                    builder.AddContent(46, precio.PrecioSinImpuestos.ToString("C", FormatoMoneda));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(47, "label");
                builder.AddAttribute(48, "class", "form-control form-control-sm");
                builder.AddContent(49, ProductoSeleccionado.Precio_de_Venta_SinImpuesto.ToString("C", FormatoMoneda));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "col-sm-2");
            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "form-group");
            AgregarEtiqueta(builder, 54, "cantidad", "Cantidad");
            AgregarCampoNumero(builder, 55, "cantidad", 1, CantidadProducto, valor => CantidadProducto = valor);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "col-sm-3");
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "form-group");
            AgregarBoton(builder, 60, "btn btn-info btn-sm", Clic(AgregarAlCarrito), c =>
            {
                AgregarIcono(c, 0, "fas fa-plus", "shrink-3 down-2");
                AgregarTexto(c, 1, Typo.normal, "d-none d-sm-inline-block ml-1", t => t.AddContent(0, "Agregar"));
            });
            AgregarBoton(builder, 61, "btn btn-falcon-default btn-sm ml-1", Clic(AbrirModalNuevoProducto), c =>
            {
                AgregarIcono(c, 0, "fas fa-box", "shrink-3 down-2");
                AgregarTexto(c, 1, Typo.normal, "d-none d-sm-inline-block ml-1", t => t.AddContent(0, "Nuevo producto"));
            });
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Every element opened above is closed before this point, so returning early with the
            // hint leaves the tree balanced and skips the cart table.
            if (Orden.Carrito.Articulos.Count == 0)
            {
                builder.AddMarkupContent(62, "<div class=\"p-3 text-500 fs--1\">Agrega al menos un artículo a la cotización.</div>");
                return;
            }

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "table-responsive");
            builder.OpenElement(65, "table");
            builder.AddAttribute(66, "class", "table table-hover table-striped text-center");
            builder.AddMarkupContent(67, "<thead class=\"thead-dark\"><tr><th scope=\"col\">#</th><th scope=\"col\">Producto</th><th scope=\"col\">Cantidad</th><th scope=\"col\">Precio Unitario</th><th scope=\"col\">Total</th><th></th></tr></thead>");
            builder.OpenElement(68, "tbody");
            foreach (var fila in Orden.Carrito.Articulos.Select((value, i) => new { i, value }))
            {
                var item = fila.value;
                builder.OpenElement(69, "tr");
                // Rows priced below cost are tinted red. Passing null leaves out the class
                // attribute on the other rows.
                builder.AddAttribute(70, "class", EsVentaBajoCosto(item) ? "table-danger" : null);
                builder.OpenElement(71, "th");
                builder.AddAttribute(72, "scope", "row");
                builder.AddContent(73, fila.i + 1);
                builder.CloseElement();

                builder.OpenElement(74, "td");
                builder.AddContent(75, item.Producto?.Nombre);
                // The "sin IVA" badge appears when the line has no frozen tax list and its
                // Impuestos value is zero or less.
                if ((item.ListaImpuestos == null || item.ListaImpuestos.Count == 0) && item.Impuestos <= 0)
                {
                    builder.AddMarkupContent(76, "<span class=\"badge badge-soft-secondary ml-1\" title=\"Este producto no tiene impuestos configurados: se cotiza sin IVA\">sin IVA</span>");
                }
                builder.CloseElement();

                builder.OpenElement(77, "td");
                builder.AddAttribute(78, "style", "width:110px");
                // A quantity input with a minimum of 1. Each change writes the line and calls
                // AlCambiarLinea, which clamps and recalculates the line's tax fields.
                AgregarCampoNumero(builder, 79, null, 1, item.Cantidad, valor =>
                {
                    item.Cantidad = valor;
                    AlCambiarLinea(item);
                });
                builder.CloseElement();

                builder.OpenElement(80, "td");
                builder.AddAttribute(81, "style", "width:150px");
                // The unit price without taxes, with a minimum of 0. Edits take the same path
                // through AlCambiarLinea, and RecalcularLinea raises negative prices to 0.
                AgregarCampoNumero(builder, 82, null, 0m, item.PrecioSinImpuestos, valor =>
                {
                    item.PrecioSinImpuestos = valor;
                    AlCambiarLinea(item);
                });
                if (EsVentaBajoCosto(item))
                {
                    builder.OpenElement(83, "span");
                    builder.AddAttribute(84, "class", "badge badge-danger mt-1 d-inline-block");
                    builder.AddAttribute(85, "title", $"El precio (${item.PrecioSinImpuestos.ToString("N2", FormatoMoneda)}) es menor al costo (${item.Producto!.Costo.ToString("N2", FormatoMoneda)})");
                    AgregarIcono(builder, 86, "fas fa-exclamation-triangle mr-1");
                    builder.AddContent(87, "Bajo costo");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.OpenElement(88, "td");
                builder.AddAttribute(89, "class", "white-space-nowrap");
                builder.AddContent(90, item.Total.ToString("C", FormatoMoneda));
                builder.CloseElement();

                builder.OpenElement(91, "td");
                AgregarBoton(builder, 92, "btn btn-danger btn-sm mr-1 mb-1", Clic(() => QuitarArticulo(item)), c =>
                {
                    AgregarIcono(c, 0, "fas fa-trash", "shrink-3 down-2");
                    AgregarTexto(c, 1, Typo.normal, "d-none d-sm-inline-block ml-1", t => t.AddContent(0, "Quitar"));
                });
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenRegion(93);
            // The four label columns (#, Producto, Cantidad, Precio Unitario) plus the two-column
            // amount cell span the six columns of this table, including the remove-button column.
            AgregarTotales(builder, 4);
            builder.CloseRegion();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Appends a tfoot with the subtotal, taxes and total read from the cart. Each label spans
        /// columnasEtiqueta columns and each amount spans two more. The product table passes 4, for
        /// 4 + 2 = 6 columns, and the review table passes 3, for 3 + 2 = 5.
        /// </summary>
        private void AgregarTotales(RenderTreeBuilder builder, int columnasEtiqueta)
        {
            builder.OpenElement(0, "tfoot");
            AgregarFilaTotal(builder, 1, columnasEtiqueta, "Sub-Total:", Orden.Carrito.Subtotal);
            AgregarFilaTotal(builder, 2, columnasEtiqueta, "Impuestos:", Orden.Carrito.Impuestos);
            AgregarFilaTotal(builder, 3, columnasEtiqueta, "Total:", Orden.Carrito.Total);
            builder.CloseElement();
        }

        /// <summary>
        /// Static, so it depends only on its arguments. The region lets each row reuse sequence
        /// numbers 0 to 7, while the caller tells the rows apart through secuencia.
        /// </summary>
        private static void AgregarFilaTotal(RenderTreeBuilder builder, int secuencia, int columnasEtiqueta, string etiqueta, decimal importe)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "tr");
            builder.OpenElement(1, "td");
            builder.AddAttribute(2, "colspan", columnasEtiqueta.ToString());
            builder.AddAttribute(3, "align", "right");
            builder.AddContent(4, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "td");
            builder.AddAttribute(6, "colspan", "2");
            builder.AddContent(7, importe.ToString("C", FormatoMoneda));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Edits the quote date, expiration date, delivery days, payment method and comment, all
        /// written straight into Orden. ValidarPaso(3) later checks the dates and the payment
        /// method.
        /// </summary>
        private void RenderPasoCondiciones(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-3");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "fecha-cotizacion", "Fecha de Cotización");
            builder.OpenComponent<InputFecha<DateTime?>>(7);
            builder.AddComponentParameter(8, "Value", Orden.FechaCotizacion);
            builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => Orden.FechaCotizacion = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "col-sm-3");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "form-group");
            AgregarEtiqueta(builder, 14, "fecha-vencimiento", "Fecha de Vencimiento");
            builder.OpenComponent<InputFecha<DateTime?>>(15);
            builder.AddComponentParameter(16, "Value", Orden.FechaVencimiento);
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => Orden.FechaVencimiento = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-sm-3");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "form-group");
            AgregarEtiqueta(builder, 22, "dias-entrega", "Días hábiles de Entrega");
            AgregarCampoNumero(builder, 23, "dias-entrega", null, Orden.DiasHabilesdeEntrega, valor => Orden.DiasHabilesdeEntrega = valor);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-sm-3");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "form-group");
            AgregarEtiqueta(builder, 28, "metodo-pago", "Método de Pago");
            // If the payment methods failed to load, no picker is drawn. For an order without a
            // method, ValidarPaso(3) then blocks leaving this step.
            if (ListaMetododePago.Count > 0)
            {
                builder.OpenComponent<Select2<MetododePago>>(29);
                builder.AddComponentParameter(30, "Placeholder", "Seleccionar");
                builder.AddComponentParameter(31, "Id", "cotizar2-metodopago");
                builder.AddComponentParameter(32, "Data", ListaMetododePago);
                builder.AddComponentParameter(33, "TextExpression", (Func<MetododePago, string>)(item => item.ClaveMetodoPago));
                builder.AddComponentParameter(34, "Value", Orden.MetododePago);
                builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<MetododePago>(this, valor => Orden.MetododePago = valor));
                builder.AddComponentParameter(36, "ValueExpression", (Expression<Func<MetododePago>>)(() => Orden.MetododePago));
                builder.CloseComponent();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "col-sm-6");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "form-group");
            AgregarEtiqueta(builder, 41, "comentarios", "Comentarios");
            builder.OpenComponent<CampoTextoDosLineas>(42);
            builder.AddComponentParameter(43, "Id", "comentarios");
            builder.AddComponentParameter(44, "Value", Orden.Comentario);
            builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Orden.Comentario = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// A read-only summary of the customer, the conditions and the lines with totals. It ends
        /// with either the three save buttons or, after GuardarYMostrarCorreo, the email form.
        /// </summary>
        private void RenderPasoRevision(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "border rounded p-3 mb-3");
            AgregarTexto(builder, 6, Typo.h6, "mb-2", c => c.AddContent(0, "Cliente"));
            AgregarTexto(builder, 7, Typo.normal, "mb-0", c =>
            {
                c.OpenElement(0, "b");
                c.AddContent(1, Orden.Cliente?.Nombre);
                c.CloseElement();
            });
            AgregarTexto(builder, 8, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "RFC: ");
                c.AddContent(1, Orden.Cliente?.Rfc);
            });
            AgregarTexto(builder, 9, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Email: ");
                // Orden.Cliente is normally set here, because step 1 must pass first. The
                // null-conditional reads still print blanks or dashes if it is not.
                c.AddContent(1, string.IsNullOrWhiteSpace(Orden.Cliente?.Email) ? "—" : Orden.Cliente.Email);
            });
            AgregarTexto(builder, 10, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Dirección: ");
                c.AddContent(1, Orden.Direccion?.Calle ?? "—");
            });
            AgregarTexto(builder, 11, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Contacto: ");
                c.AddContent(1, Orden.Contacto is null ? "—" : Orden.Contacto.Nombre + " " + Orden.Contacto.Ap_Paterno);
            });
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "col-sm-6");
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "border rounded p-3 mb-3");
            AgregarTexto(builder, 16, Typo.h6, "mb-2", c => c.AddContent(0, "Condiciones"));
            AgregarTexto(builder, 17, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Fecha de cotización: ");
                c.AddContent(1, Orden.FechaCotizacion?.ToString("dd/MM/yyyy") ?? "—");
            });
            AgregarTexto(builder, 18, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Vigencia: ");
                c.AddContent(1, Orden.FechaVencimiento?.ToString("dd/MM/yyyy") ?? "—");
            });
            AgregarTexto(builder, 19, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Días hábiles de entrega: ");
                c.AddContent(1, Orden.DiasHabilesdeEntrega);
            });
            AgregarTexto(builder, 20, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Método de pago: ");
                c.AddContent(1, Orden.MetododePago?.ClaveMetodoPago ?? "—");
            });
            AgregarTexto(builder, 21, Typo.normal, "text-500 fs--1 mb-0", c =>
            {
                c.AddContent(0, "Comentario: ");
                c.AddContent(1, string.IsNullOrWhiteSpace(Orden.Comentario) ? "—" : Orden.Comentario);
            }, "white-space: pre-line;");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "table-responsive");
            builder.OpenElement(24, "table");
            builder.AddAttribute(25, "class", "table table-sm table-striped text-center");
            builder.AddMarkupContent(26, "<thead class=\"thead-dark\"><tr><th scope=\"col\">#</th><th scope=\"col\">Producto</th><th scope=\"col\">Cantidad</th><th scope=\"col\">Precio Unitario</th><th scope=\"col\">Total</th></tr></thead>");
            builder.OpenElement(27, "tbody");
            foreach (var fila in Orden.Carrito.Articulos.Select((value, i) => new { i, value }))
            {
                builder.OpenElement(28, "tr");
                builder.OpenElement(29, "th");
                builder.AddAttribute(30, "scope", "row");
                builder.AddContent(31, fila.i + 1);
                builder.CloseElement();
                builder.OpenElement(32, "td");
                builder.AddContent(33, fila.value.Producto?.Nombre);
                builder.CloseElement();
                builder.OpenElement(34, "td");
                builder.AddContent(35, fila.value.Cantidad);
                builder.CloseElement();
                builder.OpenElement(36, "td");
                builder.AddContent(37, fila.value.PrecioSinImpuestos.ToString("C", FormatoMoneda));
                builder.CloseElement();
                builder.OpenElement(38, "td");
                builder.AddContent(39, fila.value.Total.ToString("C", FormatoMoneda));
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.OpenRegion(40);
            AgregarTotales(builder, 3);
            builder.CloseRegion();
            builder.CloseElement();
            builder.CloseElement();

            // Before the email panel opens, all three save actions go through GuardarInterno, and
            // they are disabled while Guardando is true.
            if (!MostrandoPanelCorreo)
            {
                builder.OpenElement(41, "div");
                builder.AddAttribute(42, "class", "text-right mt-3");
                AgregarBoton(builder, 43, "btn btn-falcon-default btn-sm mr-2", Clic(GuardarYSalir), c =>
                {
                    AgregarIcono(c, 0, "fas fa-check fs--2 mr-1");
                    c.AddContent(1, Guardando ? "Guardando..." : "Guardar");
                }, Guardando);
                AgregarBoton(builder, 44, "btn btn-info btn-sm mr-2", Clic(GuardarYDescargarPDF), c =>
                {
                    AgregarIcono(c, 0, "fas fa-file-pdf fs--2 mr-1");
                    c.AddContent(1, "Guardar y descargar PDF");
                }, Guardando);
                AgregarBoton(builder, 45, "btn btn-primary btn-sm", Clic(GuardarYMostrarCorreo), c =>
                {
                    AgregarIcono(c, 0, "fas fa-envelope fs--2 mr-1");
                    c.AddContent(1, "Guardar y enviar por correo");
                }, Guardando);
                builder.CloseElement();
                return;
            }

            // The email panel replaces the save buttons after a successful save. Anterior hides it
            // again when leaving step 4.
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "class", "border rounded p-3 mt-3 bg-light");
            AgregarTexto(builder, 48, Typo.h6, "mb-2", c => c.AddContent(0, "Enviar cotización por correo"));

            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "form-row");

            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "col-sm-6");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "form-group");
            AgregarEtiqueta(builder, 55, "correo-destinatario", "Destinatario");
            AgregarCampoTexto(builder, 56, "correo-destinatario", CorreoDestinatario, valor => CorreoDestinatario = valor);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-sm-6");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "form-group");
            AgregarEtiqueta(builder, 61, "correo-asunto", "Asunto");
            AgregarCampoTexto(builder, 62, "correo-asunto", CorreoAsunto, valor => CorreoAsunto = valor);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "class", "col-sm-12");
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "form-group");
            AgregarEtiqueta(builder, 67, "correo-mensaje", "Mensaje");
            AgregarCampoTexto(builder, 68, "correo-mensaje", CorreoMensaje, valor => CorreoMensaje = valor, filas: 4);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "text-right");
            // Skipping the email still ends the activity record through VolverAlTablero before
            // going back.
            AgregarBoton(builder, 71, "btn btn-falcon-default btn-sm mr-2", Clic(VolverAlTablero),
                c => c.AddContent(0, "Omitir y volver al tablero"), EnviandoCorreo);
            AgregarBoton(builder, 72, "btn btn-primary btn-sm", Clic(EnviarCorreo), c =>
            {
                AgregarIcono(c, 0, "fas fa-paper-plane fs--2 mr-1");
                c.AddContent(1, EnviandoCorreo ? "Enviando..." : "Enviar");
            }, EnviandoCorreo);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// A form for a new product: name, price without tax, optional cost, the product/service
        /// and unit keys, and a tax checkbox. GuardarNuevoProducto validates and saves it.
        /// </summary>
        private void RenderModalNuevoProducto(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-6");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            AgregarEtiqueta(builder, 6, "np-nombre", "Nombre");
            AgregarCampoTexto(builder, 7, "np-nombre", NuevoNombre, valor => NuevoNombre = valor, placeholder: "Nombre del producto");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "col-sm-3");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "form-group");
            AgregarEtiqueta(builder, 12, "np-precio", "Precio sin IVA");
            AgregarCampoNumero(builder, 13, "np-precio", 0m, NuevoPrecioSin, valor => NuevoPrecioSin = valor, "0.00");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "col-sm-3");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-group");
            AgregarEtiqueta(builder, 18, "np-costo", "Costo (opcional)");
            AgregarCampoNumero(builder, 19, "np-costo", 0m, NuevoCosto, valor => NuevoCosto = valor, "0.00");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "form-row");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "col-sm-6");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "form-group");
            builder.AddMarkupContent(26, "<label for=\"np-claveprodserv\">Clave de Producto o Servicio</label>");
            // Once a key is picked, the autocomplete is replaced by a label whose × sets the key
            // back to null, which brings the search box back.
            if (NuevoClaveProdServ is null)
            {
                builder.OpenComponent<AutoCompletarTemplate<Claveprodserv>>(27);
                builder.AddComponentParameter(28, "SearchMethod", (Func<string, Task<IEnumerable<Claveprodserv>>>)BuscarClaveprodserv);
                builder.AddComponentParameter(29, "Placeholder", "Seleccionar");
                builder.AddComponentParameter(30, "Value", NuevoClaveProdServ);
                builder.AddComponentParameter(31, "ValueChanged", EventCallback.Factory.Create<Claveprodserv>(this, valor => NuevoClaveProdServ = valor));
                builder.AddComponentParameter(32, "SelectedTemplate", (RenderFragment<Claveprodserv>)(clave => c => c.AddContent(0, clave.Descripcion)));
                builder.AddComponentParameter(33, "ResultTemplate", (RenderFragment<Claveprodserv>)(clave => c =>
                {
                    c.AddContent(0, clave.Descripcion);
                    c.AddContent(1, "-");
                    c.OpenElement(2, "span");
                    c.AddAttribute(3, "class", "text-primary");
                    c.AddContent(4, clave.Grupo);
                    c.CloseElement();
                }));
                builder.AddComponentParameter(34, "NotFoundTemplate", (RenderFragment)(c => c.AddContent(0, "Lo sentimos, no hay claves con esos datos.")));
                builder.AddComponentParameter(35, "FooterTemplate", (RenderFragment)(c => c.AddContent(0, "hay mas....(0)")));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(36, "<br>");
                builder.OpenElement(37, "label");
                builder.AddAttribute(38, "class", "form-control form-control-sm");
                builder.AddContent(39, NuevoClaveProdServ.Descripcion);
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "onclick", Clic(() => NuevoClaveProdServ = null));
                builder.AddAttribute(42, "class", "close");
                builder.AddAttribute(43, "style", "cursor: pointer");
                builder.AddContent(44, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "col-sm-6");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "form-group");
            AgregarEtiqueta(builder, 49, "np-claveunidad", "Clave de Unidad");
            if (NuevoClaveUnidad is null)
            {
                builder.OpenComponent<AutoCompletarTemplate<Claveunidad>>(50);
                builder.AddComponentParameter(51, "SearchMethod", (Func<string, Task<IEnumerable<Claveunidad>>>)BuscarClaveunidad);
                builder.AddComponentParameter(52, "Value", NuevoClaveUnidad);
                builder.AddComponentParameter(53, "ValueChanged", EventCallback.Factory.Create<Claveunidad>(this, valor => NuevoClaveUnidad = valor));
                builder.AddComponentParameter(54, "SelectedTemplate", (RenderFragment<Claveunidad>)(unidad => c => c.AddContent(0, unidad.Nombre)));
                builder.AddComponentParameter(55, "ResultTemplate", (RenderFragment<Claveunidad>)(unidad => c =>
                {
                    c.AddContent(0, unidad.Nombre);
                    c.AddContent(1, " (");
                    c.AddContent(2, unidad.ClaveUnidad);
                    c.AddContent(3, ")");
                }));
                builder.AddComponentParameter(56, "NotFoundTemplate", (RenderFragment)(c => c.AddContent(0, "Lo sentimos, no hay claves con esos datos.")));
                builder.AddComponentParameter(57, "FooterTemplate", (RenderFragment)(c => c.AddContent(0, "hay mas....(0)")));
                builder.CloseComponent();
            }
            else
            {
                builder.AddMarkupContent(58, "<br>");
                builder.OpenElement(59, "label");
                builder.AddAttribute(60, "class", "form-control form-control-sm");
                builder.AddContent(61, NuevoClaveUnidad.Nombre);
                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "onclick", Clic(() => NuevoClaveUnidad = null));
                builder.AddAttribute(64, "class", "close");
                builder.AddAttribute(65, "style", "cursor: pointer");
                builder.AddContent(66, "×");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "form-row");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "col-sm-12");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "form-group");
            builder.OpenComponent<CasillaVerificacion<bool>>(73);
            builder.AddComponentParameter(74, "Label", "Con IVA 16%");
            builder.AddComponentParameter(75, "Value", NuevoConIva);
            builder.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<bool>(this, valor => NuevoConIva = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "text-right mt-3");
            AgregarBoton(builder, 79, "btn btn-falcon-default btn-sm mr-2", Clic(CerrarModalNuevoProducto),
                c => c.AddContent(0, "Cancelar"), GuardandoNuevoProducto);
            AgregarBoton(builder, 80, "btn btn-primary btn-sm", Clic(GuardarNuevoProducto), c =>
            {
                AgregarIcono(c, 0, "fas fa-check fs--2 mr-1");
                c.AddContent(1, GuardandoNuevoProducto ? "Guardando..." : "Guardar y agregar");
            }, GuardandoNuevoProducto);
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a synchronous handler in an EventCallback whose receiver is this component, so
        /// Blazor re-renders the page after the handler runs.
        /// </summary>
        private EventCallback<MouseEventArgs> Clic(Action accion) => EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        /// <summary>
        /// The async counterpart: the component re-renders once the returned task completes.
        /// </summary>
        private EventCallback<MouseEventArgs> Clic(Func<Task> accion) => EventCallback.Factory.Create<MouseEventArgs>(this, accion);

        /// <summary>
        /// Each helper from here on wraps its output in a region opened at secuencia. Its inner
        /// numbers then never collide with the caller's, and a caller can invoke it many times in a
        /// loop with one sequence number.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido, string? estilo = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            // Style is passed only when given, so otherwise the Texto component keeps its own
            // default.
            if (estilo is not null)
                builder.AddComponentParameter(3, "Style", estilo);
            builder.AddComponentParameter(4, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AgregarIcono(RenderTreeBuilder builder, int secuencia, string icono, string? transformacion = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            // The transform is passed only when given; most icons in the page leave it out.
            if (transformacion is not null)
                builder.AddComponentParameter(2, "data-fa-transform", transformacion);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            builder.AddComponentParameter(1, "for", para);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Disabled is passed only when a value is given, so callers that omit it keep the Boton
        /// default. The click handler goes to Boton as an "onclick" parameter.
        /// </summary>
        private static void AgregarBoton(RenderTreeBuilder builder, int secuencia, string clase, EventCallback<MouseEventArgs> alHacerClic, RenderFragment contenido, bool? deshabilitado = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            if (deshabilitado.HasValue)
                builder.AddComponentParameter(3, "Disabled", deshabilitado.Value);
            builder.AddComponentParameter(4, "onclick", alHacerClic);
            builder.AddComponentParameter(5, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The autofocus, rows and placeholder options are set only when supplied. Value changes
        /// reach alCambiar through an EventCallback bound to this component.
        /// </summary>
        private void AgregarCampoTexto(RenderTreeBuilder builder, int secuencia, string id, string valor, Action<string> alCambiar,
            string? placeholder = null, int? filas = null, bool? autoFocus = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<CampoTexto<string>>(0);
            builder.AddComponentParameter(1, "Id", id);
            if (autoFocus.HasValue)
                builder.AddComponentParameter(2, "AutoFocus", autoFocus.Value);
            if (filas.HasValue)
                builder.AddComponentParameter(3, "Rows", filas.Value);
            if (placeholder is not null)
                builder.AddComponentParameter(4, "Placeholder", placeholder);
            builder.AddComponentParameter(5, "Value", valor);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, alCambiar));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Generic over the type of the bound value, so one helper serves int quantities and
        /// decimal prices. minimo is passed through as Min only when it is not null.
        /// </summary>
        private void AgregarCampoNumero<T>(RenderTreeBuilder builder, int secuencia, string? id, object? minimo, T valor, Action<T> alCambiar, string? placeholder = null)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<CampoNumero<T>>(0);
            if (id is not null)
                builder.AddComponentParameter(1, "Id", id);
            if (minimo is not null)
                builder.AddComponentParameter(2, "Min", minimo);
            if (placeholder is not null)
                builder.AddComponentParameter(3, "Placeholder", placeholder);
            builder.AddComponentParameter(4, "Value", valor);
            builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<T>(this, alCambiar));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The order of these calls matters. The empty order is created first so every later step
        /// has an Orden to write into. The payment methods and customers load before the edited
        /// order or the opportunity, because both resolve their customer and method from those
        /// lists. An OrdenId takes priority over an oportunidadId query value.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            InicializarOrdenNueva();
            LeerOportunidadDeQueryString();

            await CargarMetodosdePago();
            await CargarClientes();

            if (OrdenId != Guid.Empty)
            {
                EsEdicion = true;
                await CargarOrdenParaEditar();
            }
            else if (OportunidadId.HasValue)
            {
                await CargarOportunidadLigada(OportunidadId.Value);
            }

            Cargando = false;
            // The first report is not awaited, so the page renders without waiting on the network.
            _ = ReportarActividad();

            // An edited order is checked for duplicates at once. A new order reaches
            // VerificarDuplicados through SeleccionarCliente instead.
            if (EsEdicion && Orden.Cliente is not null)
            {
                _ = VerificarDuplicados();
            }

            // Fires first after 30 seconds and then every 30 seconds. The callback does not run on
            // the renderer's context, so InvokeAsync dispatches the work onto it. Duplicates are
            // refreshed only while the user is on step 1 with a customer chosen.
            TimerActividad = new System.Threading.Timer(_ => _ = InvokeAsync(async () =>
            {
                await ReportarActividad();
                if (PasoActual == 1 && Orden.Cliente is not null)
                {
                    await VerificarDuplicados();
                }
            }), null, TimeSpan.FromSeconds(CotizacionActividadTiempos.LATIDO_SEGUNDOS), TimeSpan.FromSeconds(CotizacionActividadTiempos.LATIDO_SEGUNDOS));
        }

        /// <summary>
        /// Resuelve la oportunidad ligada desde el id de la query string y preselecciona su cliente.
        /// Se usa para pintar el chip y amarrar `Orden.OportunidadId` al guardar.
        /// </summary>
        private async Task CargarOportunidadLigada(Guid oportunidadId)
        {
            var response = await repositorio.Get<Brimezo.Shared.DTOs.OportunidadPipelineDTO>($"api/Oportunidad/{oportunidadId}");
            // On an error or an empty response, both the opportunity and the order's link are
            // cleared before the message is shown, so the quote is saved without a link.
            if (response.Error || response.Response is null)
            {
                OportunidadLigada = null;
                Orden.OportunidadId = null;
                await mostrarMensajes.MostrarMensajeError("No se encontró la oportunidad indicada; la cotización se creará sin liga");
                return;
            }

            OportunidadLigada = response.Response;
            Orden.OportunidadId = OportunidadLigada.OportunidadId;

            // If the opportunity's customer is not in the loaded list, no customer is preselected,
            // but the link stays set.
            var cliente = ListaClientes.FirstOrDefault(x => x.ClienteId == OportunidadLigada.ClienteId);
            if (cliente is not null)
            {
                // SeleccionarCliente sees the matching customer and keeps the link, then loads
                // addresses and contacts and checks for duplicates.
                await SeleccionarCliente(cliente);
            }
        }

        /// <summary>
        /// Starts a draft with an empty cart under a fresh CarritoId. The quote date is now, the
        /// expiration is 15 days later and delivery is 7 business days. When an order is edited,
        /// CargarOrdenParaEditar replaces this object.
        /// </summary>
        private void InicializarOrdenNueva()
        {
            Orden = new Brimezo.Shared.Models.Ordenes.Orden();
            Orden.Carrito = new Brimezo.Shared.Models.ConfigProducto.Carrito
            {
                Articulos = new List<Brimezo.Shared.Models.ConfigProducto.ArticuloCarrito>(),
                TiempoDeVidaEnSegundos = 100,
                UltimoAcceso = DateTime.Now
            };
            Orden.Carrito.CarritoId = Guid.NewGuid();
            Orden.EsBorrador = true;
            Orden.FechaCotizacion = DateTime.Now;
            Orden.FechaVencimiento = DateTime.Now.AddDays(15);
            Orden.FechaCreacion = DateTime.Now;
            Orden.DiasHabilesdeEntrega = 7;
        }

        private void LeerOportunidadDeQueryString()
        {
            // Reads the query from the current absolute URI. For example, "?oportunidadId="
            // followed by a valid Guid sets OportunidadId, while a missing or malformed value
            // leaves it null.
            var uri = new Uri(navigationManager.Uri);
            var parametros = QueryHelpers.ParseQuery(uri.Query);

            if (parametros.TryGetValue("oportunidadId", out var valor) && Guid.TryParse(valor.ToString(), out var id))
                OportunidadId = id;
        }

        private async Task CargarMetodosdePago()
        {
            // Failures are silent and leave the list empty.
            var response = await repositorio.Get<List<MetododePago>>("api/Sat");
            if (!response.Error && response.Response != null) ListaMetododePago = response.Response;
        }

        private async Task CargarClientes()
        {
            // Recorre las páginas del listado de clientes hasta encontrar una incompleta.
            ListaClientes = new List<Cliente>();
            // Reads pages of 100, up to 50 pages, so at most 5000 customers. With 230 customers
            // the loop reads 100, 100 and 30 and stops on the short third page. With exactly 200
            // it reads a third, empty page and then stops. The short-page test finds the end only
            // when the server pages by 100. An error on any page stops the loop and keeps what was
            // already read.
            const int registrosPorPagina = 100;
            const int paginasMaximas = 50;

            for (var pagina = 1; pagina <= paginasMaximas; pagina++)
            {
                var response = await repositorio.Get<List<Cliente>>($"api/Cliente?pagina={pagina}");
                if (response.Error || response.Response is null)
                    break;

                ListaClientes.AddRange(response.Response);

                if (response.Response.Count < registrosPorPagina)
                    break;
            }
        }

        /// <summary>
        /// Carga la cotización a editar y completa las propiedades de navegación que pueden venir
        /// como null: el carrito y sus artículos, y el cliente, método de pago, dirección y contacto
        /// tomados de las listas ya cargadas.
        /// </summary>
        private async Task CargarOrdenParaEditar()
        {
            var response = await repositorio.Get<Brimezo.Shared.Models.Ordenes.Orden>($"api/Orden/{OrdenId}");
            // If the order is not found, the method shows a message, navigates to the board and
            // returns without touching Orden, so the empty draft stays in place.
            if (response.Error || response.Response is null)
            {
                await mostrarMensajes.MostrarMensajeError("No se encontró la cotización");
                navigationManager.NavigateTo("cotizar2", forceLoad: false);
                return;
            }

            var ordenCargada = response.Response;
            // Accepted or cancelled quotes are refused before Orden is replaced.
            if (ordenCargada.Aceptada || ordenCargada.Cancelada)
            {
                await mostrarMensajes.MostrarMensajeError("No se puede editar una cotización aceptada o cancelada");
                navigationManager.NavigateTo("cotizar2", forceLoad: false);
                return;
            }

            Orden = ordenCargada;

            if (Orden.Carrito is null)
            {
                Orden.Carrito = new Brimezo.Shared.Models.ConfigProducto.Carrito
                {
                    Articulos = new List<Brimezo.Shared.Models.ConfigProducto.ArticuloCarrito>(),
                    TiempoDeVidaEnSegundos = 100,
                    UltimoAcceso = DateTime.Now
                };
                // A rebuilt cart reuses the order's CarritoId, so the cart and the order keep
                // pointing at the same id.
                Orden.Carrito.CarritoId = Orden.CarritoId;
            }

            if (Orden.Carrito.Articulos is null)
            {
                Orden.Carrito.Articulos = new List<Brimezo.Shared.Models.ConfigProducto.ArticuloCarrito>();
            }

            // Captures the price ratio of lines stored without frozen taxes now, before any edit
            // can change it.
            SembrarFactoresLegados(Orden.Carrito.Articulos);

            // Swaps in the instances from the loaded lists, falling back to the order's own
            // objects when the id is not found. The same is done for the address and contact once
            // they load.
            Orden.Cliente = ListaClientes.FirstOrDefault(x => x.ClienteId == Orden.ClienteId) ?? Orden.Cliente;
            Orden.MetododePago = ListaMetododePago.FirstOrDefault(x => x.MetododePagoId == Orden.MetododePagoId) ?? Orden.MetododePago;

            if (Orden.Cliente is not null)
            {
                // limpiarSeleccion false keeps the saved address and contact, which are then
                // matched by id against the freshly loaded lists.
                await CargarDireccionesYContactos(Orden.Cliente, limpiarSeleccion: false);

                if (Orden.DireccionId.HasValue)
                    Orden.Direccion = ListaDirecciones.FirstOrDefault(x => x.DireccionId == Orden.DireccionId.Value) ?? Orden.Direccion;
                if (Orden.ContactoId.HasValue)
                    Orden.Contacto = ListaContactos.FirstOrDefault(x => x.ContactoId == Orden.ContactoId.Value) ?? Orden.Contacto;
            }

            FolioGuardado = Orden.FolioCotizacion;
        }

        /// <summary>
        /// Reporta la actividad del usuario sin mostrar ningún mensaje: un fallo de red no debe interrumpir
        /// el trabajo del usuario. El SemaforoActividad evita que el timer y un cambio manual se pisen.
        /// </summary>
        private async Task ReportarActividad()
        {
            // WaitAsync(0) does not wait. If another report or the final delete holds the
            // semaphore, this report is skipped, and the next timer tick or user action sends
            // fresh state.
            if (ActividadFinalizada || !await SemaforoActividad.WaitAsync(0))
                return;

            try
            {
                // OrdenId is sent only in edit mode, and ClienteId stays null until a customer is
                // picked. The article count falls back to 0 when the cart or its list is missing.
                var dto = new ActualizarCotizacionActividadDTO
                {
                    CotizacionActividadId = ActividadId,
                    OrdenId = EsEdicion ? Orden.OrdenId : null,
                    ClienteId = Orden.Cliente?.ClienteId,
                    PasoActual = PasoActual,
                    CantidadArticulos = Orden.Carrito?.Articulos?.Count ?? 0,
                    TotalEstimado = Convert.ToDecimal(Orden.Total)
                };

                await repositorio.Put("api/cotizar2/actividad", dto);
            }
            catch
            {
                // Fallo silencioso por diseño.
            }
            finally
            {
                SemaforoActividad.Release();
            }
        }

        /// <summary>
        /// Clears both lists first, so old warnings disappear when there is no customer or a
        /// request fails.
        /// </summary>
        private async Task VerificarDuplicados()
        {
            ActividadDeOtros = new List<CotizacionActividadDTO>();
            CotizacionesVigentes = new List<CotizacionExistenteDTO>();

            if (Orden.Cliente is null) return;

            var actividad = await repositorio.Get<List<CotizacionActividadDTO>>("api/cotizar2/actividad");
            if (!actividad.Error && actividad.Response is not null)
            {
                // Drops this session's own record by ActividadId and keeps only sessions on the
                // same customer.
                ActividadDeOtros = actividad.Response.Where(x => x.CotizacionActividadId != ActividadId && x.ClienteId == Orden.Cliente!.ClienteId).ToList();
            }

            var existentes = await repositorio.Get<List<CotizacionExistenteDTO>>($"api/cotizar2/existentes/{Orden.Cliente!.ClienteId}");
            if (!existentes.Error && existentes.Response is not null)
            {
                // Excludes the order being edited, so it is not reported as a duplicate of itself.
                CotizacionesVigentes = existentes.Response.Where(x => x.OrdenId != Orden.OrdenId).ToList();
            }

            // Needed because this method also runs unawaited from OnInitializedAsync and from the
            // timer, where no event callback triggers a re-render.
            StateHasChanged();
        }

        /// <summary>
        /// Returns whole minutes since the last activity, truncated. For example, 45 seconds gives
        /// "activo ahora" and 5 minutes 40 seconds gives "activo hace 5 min".
        /// </summary>
        private static string TiempoDesde(DateTime fechaUtc)
        {
            var tiempo = DateTime.UtcNow - fechaUtc.ToUniversalTime();
            return tiempo.TotalMinutes < 1 ? "activo ahora" : $"activo hace {(int)tiempo.TotalMinutes} min";
        }

        /// <summary>
        /// The flag is set first, so concurrent ReportarActividad calls and any later call here
        /// return early. The timer is disposed so no tick starts a new report. WaitAsync without a
        /// timeout waits for any report already running, so the delete is the last activity
        /// request. Failures are swallowed.
        /// </summary>
        private async Task FinalizarActividad()
        {
            if (ActividadFinalizada) return;
            ActividadFinalizada = true;
            TimerActividad?.Dispose();

            try
            {
                await SemaforoActividad.WaitAsync();
                await repositorio.Delete($"api/cotizar2/actividad/{ActividadId}");
            }
            catch
            {
                // No hay nada que hacer más allá de dejar limpio el flag.
            }
            finally
            {
                // Releases only when the count is 0, so the semaphore is never pushed above its
                // maximum of 1, which would throw.
                if (SemaforoActividad.CurrentCount == 0) SemaforoActividad.Release();
            }
        }

        /// <summary>
        /// Ends the activity record before navigating, so other sessions stop seeing this one.
        /// </summary>
        private async Task VolverAlTablero()
        {
            await FinalizarActividad();
            navigationManager.NavigateTo("cotizar2", forceLoad: false);
        }

        /// <summary>
        /// Sends the final delete if no earlier path did, then disposes the semaphore, which
        /// nothing uses after this point.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await FinalizarActividad();
            SemaforoActividad.Dispose();
        }

        /// <summary>
        /// Keeps the opportunity link consistent with the customer. Picking a different customer
        /// drops the link once, with a message, and picking the opportunity's customer restores it.
        /// Then addresses and contacts are reloaded with the selection cleared, activity is
        /// reported without waiting, and duplicates are checked and awaited.
        /// </summary>
        private async Task SeleccionarCliente(Cliente cliente)
        {
            if (OportunidadLigada is not null && cliente.ClienteId != OportunidadLigada.ClienteId)
            {
                if (Orden.OportunidadId is not null)
                {
                    Orden.OportunidadId = null;
                    await mostrarMensajes.MostrarMensajeError($"Se quitó la liga a la oportunidad \"{OportunidadLigada.Nombre}\" porque el cliente elegido es distinto");
                }
            }
            else if (OportunidadLigada is not null && cliente.ClienteId == OportunidadLigada.ClienteId)
            {
                Orden.OportunidadId = OportunidadLigada.OportunidadId;
            }

            await CargarDireccionesYContactos(cliente);
            _ = ReportarActividad();
            await VerificarDuplicados();
        }

        /// <summary>
        /// `limpiarSeleccion` es true al elegir otro cliente; al cargar una orden existente se pasa false
        /// para conservar la dirección y el contacto ya guardados.
        /// </summary>
        private async Task CargarDireccionesYContactos(Cliente item, bool limpiarSeleccion = true)
        {
            // The customer is set before the awaits, so the page shows it while the lists are
            // still loading.
            Orden.Cliente = item;
            if (limpiarSeleccion)
            {
                Orden.Direccion = null;
                Orden.Contacto = null;
            }

            // The Error flags are not checked here; a missing response simply gives an empty list.
            var sucursales = await repositorio.Get<List<Direccion>>($"api/Direccion/DirSucursales/{item.ClienteId}");
            ListaDirecciones = sucursales.Response ?? new List<Direccion>();

            var contacts = await repositorio.Get<List<Contacto>>($"api/Contacto/ContactSucursales/{item.ClienteId}");
            ListaContactos = contacts.Response ?? new List<Contacto>();
        }

        /// <summary>
        /// Trims the typed text and escapes it into the path, so "  tubo 3/4 " is sent as
        /// "tubo%203%2F4". limite=8 matches the autocomplete's MaximumSuggestions. A failed request
        /// returns no suggestions.
        /// </summary>
        private async Task<IEnumerable<Producto>> BuscarProductos(string searchText)
        {
            var query = Uri.EscapeDataString(searchText?.Trim() ?? string.Empty);
            var response = await repositorio.Get<List<Producto>>($"api/Producto/buscar/{query}?limite=8");
            return response.Response ?? new List<Producto>();
        }

        private void LimpiarInputProducto()
        {
            // Clearing the product also drops the price choice, since that choice belongs to the
            // product's list.
            ProductoSeleccionado = null;
            PrecioSeleccionado = null;
        }

        private void OnPrecioSeleccionadoChanged(ChangeEventArgs e)
        {
            // An empty value (the base-price option) or a value that is not a Guid clears the
            // choice. Otherwise the entry is looked up by id, and an id that is not found also
            // leaves null.
            var valor = e.Value?.ToString();
            if (string.IsNullOrEmpty(valor) || !Guid.TryParse(valor, out var precioId))
            {
                PrecioSeleccionado = null;
                return;
            }

            PrecioSeleccionado = ProductoSeleccionado!.ListaPrecios.FirstOrDefault(x => x.PrecioProductoId == precioId);
        }

        /// <summary>
        /// El precio del artículo se calcula y congela del lado cliente al agregarlo al carrito.
        /// </summary>
        private async Task AgregarAlCarrito()
        {
            if (ProductoSeleccionado is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona un producto");
                return;
            }

            // Quantities below 1 are raised to 1 before pricing.
            if (CantidadProducto < 1)
            {
                CantidadProducto = 1;
            }

            // A chosen list price supplies both prices; otherwise the product's base prices are
            // used.
            decimal precioSinImpuestos = PrecioSeleccionado?.PrecioSinImpuestos ?? ProductoSeleccionado.Precio_de_Venta_SinImpuesto;
            decimal precioConImpuestos = PrecioSeleccionado?.PrecioConImpuestos ?? ProductoSeleccionado.Precio_de_Venta;

            // Los impuestos del producto se congelan en la línea, sin depender de que el
            // producto siga aplicándolos después.
            var impuestosCongelados = CalculadoraImpuestos.CongelarDesdeProducto(
                precioSinImpuestos,
                CantidadProducto,
                ProductoSeleccionado.Impuestos);

            // ImporteImpuestos stays null for lines without frozen taxes. That null, together with
            // the empty list, marks the line as untaxed or legacy for SembrarFactoresLegados and
            // RecalcularLinea.
            decimal? importeImpuestos = null;
            if (impuestosCongelados.Count > 0)
            {
                importeImpuestos = CalculadoraImpuestos.ImporteNetoLinea(precioSinImpuestos, CantidadProducto, impuestosCongelados);
                precioConImpuestos = CalculadoraImpuestos.PrecioUnitarioConImpuestos(precioSinImpuestos, impuestosCongelados);
            }
            else
            {
                // Sin impuestos congelados: si el precio con impuestos no es válido,
                // se usa el precio sin impuestos.
                impuestosCongelados = null;
                // For example, a base price of 100 with a with-tax price of 0 sets both prices to
                // 100, so the line carries no tax.
                if (precioConImpuestos <= 0 && precioSinImpuestos > 0)
                {
                    precioConImpuestos = precioSinImpuestos;
                }
            }

            // The line gets a new Guid, which keys FactoresLegados, and takes the product's
            // default container.
            var articulo = new ArticuloCarrito
            {
                ArticuloCarritoId = Guid.NewGuid(),
                Cantidad = CantidadProducto,
                Producto = ProductoSeleccionado,
                PrecioSinImpuestos = precioSinImpuestos,
                PrecioConImpuestos = precioConImpuestos,
                ImporteImpuestos = importeImpuestos,
                ListaImpuestos = impuestosCongelados,
                ContenedorId = ProductoSeleccionado.ContenedorDefaultId
            };

            Orden.Carrito.AgregarArticulo(articulo);
            // Stores a factor for the new line when it has no frozen taxes but its with-tax price
            // is above its price without taxes. A base of 100 and a with-tax price of 116 store
            // 1.16, so later edits keep that ratio.
            SembrarFactoresLegados(new[] { articulo });

            // For tracked products with a container, the first lot that the inventory request
            // suggests is attached to the line.
            if (ProductoSeleccionado.TrackingMode != TipoTracking.None && articulo.ContenedorId.HasValue)
            {
                await AutoSeleccionarLote(articulo);
            }

            // The inputs are reset after adding, so the next search starts empty.
            CantidadProducto = 1;
            ProductoSeleccionado = null;
            PrecioSeleccionado = null;
            _ = ReportarActividad();
        }

        private async Task AutoSeleccionarLote(ArticuloCarrito item)
        {
            // Asks for lots of the product in the line's container for the line's quantity (at
            // least 1) and stores the first suggestion's LoteSerialId. No suggestion or an error
            // leaves the line unchanged.
            if (item.Producto is null || item.ContenedorId is null) return;
            var cantidad = item.Cantidad > 0 ? item.Cantidad : 1;
            var url = $"api/Inventario/lotes?productoId={item.Producto.ProductoId}&cantidad={cantidad}&contenedorId={item.ContenedorId.Value}";

            var response = await repositorio.Get<List<SugerenciaLoteSerial>>(url);
            if (!response.Error && response.Response is { Count: > 0 })
            {
                item.LoteSerialId = response.Response[0].LoteSerialId;
            }
        }

        private void QuitarArticulo(ArticuloCarrito item)
        {
            // Removes the line from the cart list by reference.
            Orden.Carrito.Articulos.Remove(item);
            _ = ReportarActividad();
        }

        /// <summary>
        /// Recalcula los totales de la línea al cambiar su cantidad o su precio unitario.
        /// </summary>
        private void AlCambiarLinea(ArticuloCarrito item)
        {
            // Recalculates first, so the activity report sends the updated total.
            RecalcularLinea(item);
            _ = ReportarActividad();
        }

        private void RecalcularLinea(ArticuloCarrito? item)
        {
            // Clamps the quantity to at least 1 and the price to at least 0, then takes one of
            // three paths. Frozen taxes are recomputed for the new price and quantity. A legacy
            // line scales its with-tax price by its stored factor. Any other line is untaxed, and
            // its with-tax price equals its price.
            if (item is null) return;

            if (item.Cantidad < 1) item.Cantidad = 1;
            if (item.PrecioSinImpuestos < 0) item.PrecioSinImpuestos = 0;

            if (item.ListaImpuestos is { Count: > 0 })
            {
                // With frozen taxes, the breakdown, the net tax amount and the unit price with
                // taxes are all recomputed from the same list, so they stay consistent.
                CalculadoraImpuestos.RecalcularDesglose(item.PrecioSinImpuestos, item.Cantidad, item.ListaImpuestos);
                item.ImporteImpuestos = CalculadoraImpuestos.ImporteNetoLinea(item.PrecioSinImpuestos, item.Cantidad, item.ListaImpuestos);
                item.PrecioConImpuestos = CalculadoraImpuestos.PrecioUnitarioConImpuestos(item.PrecioSinImpuestos, item.ListaImpuestos);
                return;
            }

            // For example, a factor of 1.16 and a new price of 12.34 give 14.3144, which rounds to
            // 14.31. With AwayFromZero, a value exactly halfway at the third decimal rounds up in
            // magnitude.
            if (FactoresLegados.TryGetValue(item.ArticuloCarritoId, out var factor))
            {
                // Modelo legado: se conserva la relación capturada entre el precio con y sin impuestos.
                item.PrecioConImpuestos = Math.Round(item.PrecioSinImpuestos * factor, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Sin impuestos congelados no se aplica ningún impuesto.
                item.ImporteImpuestos = null;
                // Untaxed lines have no tax amount.
                item.PrecioConImpuestos = item.PrecioSinImpuestos;
            }
        }

        private void SembrarFactoresLegados(IEnumerable<ArticuloCarrito>? articulos)
        {
            // Only the first factor for each line is stored. Lines already in the dictionary are
            // skipped, so reloading the order keeps the ratio captured the first time.
            if (articulos is null) return;

            foreach (var articulo in articulos)
            {
                if (articulo is null || FactoresLegados.ContainsKey(articulo.ArticuloCarritoId)) continue;

                // Solo líneas del modelo legado: sin impuestos congelados y con impuestos (total > sin impuestos).
                if ((articulo.ListaImpuestos is null || articulo.ListaImpuestos.Count == 0) &&
                    articulo.ImporteImpuestos is null &&
                    articulo.PrecioSinImpuestos > 0 &&
                    articulo.PrecioConImpuestos > articulo.PrecioSinImpuestos)
                {
                    // The conditions above guarantee a divisor above 0 and a factor above 1; 116
                    // over 100 stores 1.16.
                    FactoresLegados[articulo.ArticuloCarritoId] = articulo.PrecioConImpuestos / articulo.PrecioSinImpuestos;
                }
            }
        }

        /// <summary>
        /// A cost of 0 is never flagged. With a cost of 80, a price of 75 is flagged and a price of
        /// 80 is not.
        /// </summary>
        private bool EsVentaBajoCosto(ArticuloCarrito? item) =>
            item?.Producto is not null &&
            item.Producto.Costo > 0 &&
            item.PrecioSinImpuestos < item.Producto.Costo;

        private async Task<IEnumerable<Claveprodserv>> BuscarClaveprodserv(string searchText)
        {
            // Appends the typed text to the path as it is; an error returns no suggestions.
            var response = await repositorio.Get<List<Claveprodserv>>("api/Sat/buscar/" + searchText);
            return response.Response ?? new List<Claveprodserv>();
        }

        private async Task<IEnumerable<Claveunidad>> BuscarClaveunidad(string searchText)
        {
            var response = await repositorio.Get<List<Claveunidad>>("api/Sat/unidad/" + searchText);
            return response.Response ?? new List<Claveunidad>();
        }

        private void AbrirModalNuevoProducto()
        {
            // Resets every form field, so a previous attempt does not carry over into the new
            // product.
            NuevoNombre = "";
            NuevoPrecioSin = 0;
            NuevoCosto = 0;
            NuevoConIva = true;
            NuevoClaveProdServ = null;
            NuevoClaveUnidad = null;
            MostrandoModalNuevoProducto = true;
        }

        private void CerrarModalNuevoProducto()
        {
            // Only hides the modal. The field values stay until the next opening resets them.
            MostrandoModalNuevoProducto = false;
        }

        /// <summary>
        /// Da de alta un producto nuevo (POST api/Producto), lo selecciona y lo agrega al carrito
        /// en una sola acción.
        /// </summary>
        private async Task GuardarNuevoProducto()
        {
            // The checks run in order and stop at the first failure: name, positive price,
            // product/service key, unit key. The modal stays open on every failure.
            if (string.IsNullOrWhiteSpace(NuevoNombre))
            {
                await mostrarMensajes.MostrarMensajeError("Captura el nombre del producto");
                return;
            }
            if (NuevoPrecioSin <= 0)
            {
                await mostrarMensajes.MostrarMensajeError("El precio sin IVA debe ser mayor a cero");
                return;
            }

            if (NuevoClaveProdServ is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la Clave de Producto o Servicio");
                return;
            }

            if (NuevoClaveUnidad is null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la Clave de Unidad");
                return;
            }

            GuardandoNuevoProducto = true;
            try
            {
                // El IVA se toma del catálogo de impuestos y el precio con IVA se calcula con el
                // mismo helper que congela los impuestos del carrito.
                var impuestosProducto = new List<ImpuestoProducto>();
                // With the box checked, a transfer tax whose ClaveImpuesto equals the literal is
                // preferred, then any transfer tax whose description contains "IVA". If neither
                // exists, the product is not created.
                if (NuevoConIva)
                {
                    var catalogoImpuestos = await repositorio.Get<List<Impuesto>>("api/Impuesto/Impuestosparaproducto?CantidadRegistros=200");
                    if (catalogoImpuestos.Error || catalogoImpuestos.Response is null)
                    {
                        await mostrarMensajes.MostrarMensajeError(await catalogoImpuestos.GetBody());
                        return;
                    }

                    var iva = catalogoImpuestos.Response.FirstOrDefault(x => x.Traslado && x.ClaveImpuesto == "002")
                              ?? catalogoImpuestos.Response.FirstOrDefault(x => x.Traslado && (x.Descripcion ?? "").ToUpper().Contains("IVA"));
                    if (iva is null)
                    {
                        await mostrarMensajes.MostrarMensajeError("No se encontró el IVA en el catálogo de impuestos; configúralo antes de crear productos con IVA");
                        return;
                    }

                    // Without the box the list stays empty, so the product is saved without taxes.
                    impuestosProducto.Add(new ImpuestoProducto { Producto = null!, Impuesto = iva });
                }

                // Freezes the taxes for a quantity of 1 and derives the unit price with taxes
                // through the same calculator the cart uses. The product's Precio_de_Venta then
                // agrees with what a cart line computes.
                var snapshotImpuestos = CalculadoraImpuestos.CongelarDesdeProducto(NuevoPrecioSin, 1, impuestosProducto);
                var precioConIva = CalculadoraImpuestos.PrecioUnitarioConImpuestos(NuevoPrecioSin, snapshotImpuestos);

                var nuevo = new Producto
                {
                    Nombre = NuevoNombre.Trim(),
                    Activo = true,
                    Fecha_publicacion = DateTime.Today,
                    ClavedeAlmacenaje = "Sin Almacen",
                    Img_Producto = Guid.Empty,
                    ClaveProdServ = NuevoClaveProdServ,
                    Claveunidad = NuevoClaveUnidad,
                    Costo = NuevoCosto,
                    Precio_de_Venta_SinImpuesto = NuevoPrecioSin,
                    Precio_de_Venta = precioConIva,
                    Impuestos = impuestosProducto,
                    ListaPrecios = new List<PrecioProducto>()
                };

                // The POST returns the new product id. On error the server's body is shown and
                // nothing is added.
                var response = await repositorio.Post<Producto, Guid>("api/Producto", nuevo);
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                var nuevoId = response.Response;
                nuevo.ProductoId = nuevoId;

                // Se vuelve a buscar por nombre para usar la versión guardada del producto;
                // si no aparece, se agrega el objeto local.
                var respuestaBusqueda = await repositorio.Get<List<Producto>>("api/Producto/buscar/" + nuevo.Nombre);
                // The saved product is searched by name and matched first by the new id, then by
                // exact name. When the search fails or finds nothing, the local object, with its
                // id set, is used.
                Producto? encontrado = null;
                if (!respuestaBusqueda.Error && respuestaBusqueda.Response is not null)
                    encontrado = respuestaBusqueda.Response.FirstOrDefault(x => x.ProductoId == nuevoId)
                                 ?? respuestaBusqueda.Response.FirstOrDefault(x => x.Nombre == nuevo.Nombre);

                ProductoSeleccionado = encontrado ?? nuevo;
                PrecioSeleccionado = null;

                // Goes through the normal add path, so the new line uses the quantity currently
                // typed in the product step.
                await AgregarAlCarrito();

                await mostrarMensajes.MostrarMensajeExitoso($"Producto \"{nuevo.Nombre}\" creado y agregado a la cotizacion");
                CerrarModalNuevoProducto();
            }
            finally
            {
                // Runs on every exit, including the early returns above.
                GuardandoNuevoProducto = false;
            }
        }

        private async Task Siguiente()
        {
            // Only the current step is validated, and the step is never raised above 4.
            if (!await ValidarPaso(PasoActual)) return;
            if (PasoActual < 4)
            {
                PasoActual++;
                _ = ReportarActividad();
            }
        }

        private void Anterior()
        {
            if (PasoActual > 1)
            {
                // Leaving step 4 closes the email panel, so coming back shows the save buttons
                // again.
                if (PasoActual == 4) MostrandoPanelCorreo = false;

                PasoActual--;
                _ = ReportarActividad();
            }
        }

        private async Task<bool> ValidarPaso(int paso)
        {
            // Step 1 needs a customer and step 2 at least one line. Step 3 needs both dates, an
            // expiration not before the quote date by calendar day (the same day passes), and a
            // payment method. Step 4 and any other value pass.
            switch (paso)
            {
                case 1:
                    if (Orden.Cliente is null)
                    {
                        await mostrarMensajes.MostrarMensajeError("Debes seleccionar un cliente");
                        return false;
                    }
                    return true;

                case 2:
                    if (Orden.Carrito.Articulos.Count == 0)
                    {
                        await mostrarMensajes.MostrarMensajeError("Debes agregar al menos un artículo");
                        return false;
                    }
                    return true;

                case 3:
                    // A missing date gives the same message as a reversed range.
                    if (Orden.FechaCotizacion is null || Orden.FechaVencimiento is null || Orden.FechaVencimiento.Value.Date < Orden.FechaCotizacion.Value.Date)
                    {
                        await mostrarMensajes.MostrarMensajeError("La fecha de vencimiento no puede ser menor a la fecha de cotización");
                        return false;
                    }
                    if (Orden.MetododePago is null)
                    {
                        await mostrarMensajes.MostrarMensajeError("Debes seleccionar el método de pago");
                        return false;
                    }
                    return true;

                default:
                    return true;
            }
        }

        private async Task<bool> GuardarInterno()
        {
            // Revalidates steps 1 to 3 whatever step is showing. In edit mode, a folio is fetched
            // first if the order has none, and then the order is sent with PUT. A 409 opens the
            // conflict dialog and any other error shows the server message. A new order is sent
            // with POST, its id is read from the body, its folio is fetched and the page switches
            // to edit mode. Returns true only when the save succeeded.
            if (!await ValidarPaso(1) || !await ValidarPaso(2) || !await ValidarPaso(3)) return false;

            Guardando = true;
            try
            {
                if (EsEdicion)
                {
                    if (Orden.FolioCotizacion == 0)
                    {
                        // Asigna el folio a una cotización que aún no lo tiene.
                        var folio = await repositorio.Get<int>($"api/Orden/Folio/{Orden.OrdenId}");
                        // A failed folio request leaves the folio at 0, and the save still goes
                        // ahead.
                        if (!folio.Error)
                        {
                            Orden.FolioCotizacion = folio.Response;
                            FolioGuardado = Orden.FolioCotizacion;
                        }
                    }

                    var editarResponse = await repositorio.Put("api/Orden/EditarCotizacion", Orden);
                    if (editarResponse.Error)
                    {
                        // A conflict is told apart from other errors by its HTTP status and shows
                        // the dialog instead of a message.
                        if (editarResponse.HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.Conflict)
                        {
                            VerModalConflicto = true;
                        }
                        else
                        {
                            await mostrarMensajes.MostrarMensajeError(await editarResponse.GetBody());
                        }
                        return false;
                    }

                    OrdenIdGuardada = Orden.OrdenId;
                    FolioGuardado = Orden.FolioCotizacion;
                }
                else
                {
                    Orden.FechaModificacion = DateTime.Now;
                    Orden.FechaCreacion = DateTime.Now;
                    // Marked as final for the POST, and set back to a draft if the POST fails, so
                    // the local order matches what the server does not have.
                    Orden.EsBorrador = false;

                    var response = await repositorio.Post("api/Orden", Orden);
                    if (response.Error)
                    {
                        Orden.EsBorrador = true;
                        await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                        return false;
                    }

                    var ordenIdBody = await response.GetBody();
                    // The body is expected to be the new order id as a plain Guid string.
                    OrdenIdGuardada = Guid.Parse(ordenIdBody);

                    var folioResponse = await repositorio.Get<int>($"api/Orden/Folio/{ordenIdBody}");
                    if (!folioResponse.Error)
                    {
                        FolioGuardado = folioResponse.Response;
                        Orden.FolioCotizacion = FolioGuardado;
                    }

                    // A partir de aquí la orden se trata como edición en los guardados siguientes.
                    Orden.OrdenId = OrdenIdGuardada;
                    // Aligns the order with the saved ids and sets EsEdicion. A later save from
                    // the same page then sends this order with PUT instead of creating another.
                    Orden.CarritoId = Orden.Carrito.CarritoId;
                    EsEdicion = true;
                }

                return true;
            }
            finally
            {
                // Cleared on every exit, so the buttons come back even after a failed save.
                Guardando = false;
            }
        }

        /// <summary>
        /// Folio 57 gives " #57" and folio 0 gives an empty string, so messages read "Cotización
        /// #57 guardada" or "Cotización guardada".
        /// </summary>
        private string DescripcionFolio => FolioGuardado > 0 ? $" #{FolioGuardado}" : "";

        private void CerrarConflicto()
        {
            // Closing is ignored while a resolution is in progress.
            if (ResolviendoConflicto) return;
            VerModalConflicto = false;
        }

        /// <summary>Descarta el cambio local y recarga la versión que sí persistió el otro guardado.</summary>
        private async Task RecargarDespuesDeConflicto()
        {
            ResolviendoConflicto = true;
            // The step is remembered and restored after the reload, clamped to 1..4. The activity
            // report is awaited so the server receives the reloaded state.
            var pasoAnterior = PasoActual;

            try
            {
                await CargarOrdenParaEditar();
                PasoActual = Math.Max(1, Math.Min(4, pasoAnterior));
                VerModalConflicto = false;
                await ReportarActividad();
            }
            finally
            {
                ResolviendoConflicto = false;
            }
        }

        /// <summary>
        /// Preserva el trabajo local como una cotización nueva y deja intacta la versión del otro
        /// usuario, para evitar que uno de los dos cambios se pierda en silencio.
        /// </summary>
        private async Task GuardarComoCopiaDespuesDeConflicto()
        {
            ResolviendoConflicto = true;

            try
            {
                // The body holds the new id, possibly in quotes, so the quotes are trimmed before
                // parsing. On success, activity is finalized and the page navigates to the copy's
                // edit route. On error the dialog stays open.
                var response = await repositorio.Post("api/Orden/CopiarOrdenACotizacion", Orden);
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                var nuevoIdBody = await response.GetBody();
                var nuevoId = Guid.Parse(nuevoIdBody.Trim('"'));

                await mostrarMensajes.MostrarMensajeExitoso("Tu trabajo se guardó como una nueva cotización");
                await FinalizarActividad();
                navigationManager.NavigateTo($"cotizar2/editar/{nuevoId}", forceLoad: false);
            }
            finally
            {
                ResolviendoConflicto = false;
            }
        }

        private async Task GuardarYSalir()
        {
            // Saves, confirms with the folio, ends the activity and returns to the board. A failed
            // save stays on the page.
            if (!await GuardarInterno()) return;
            await mostrarMensajes.MostrarMensajeExitoso($"Cotización{DescripcionFolio} guardada");
            await FinalizarActividad();
            navigationManager.NavigateTo("cotizar2", forceLoad: false);
        }

        private async Task GuardarYDescargarPDF()
        {
            if (!await GuardarInterno()) return;
            await mostrarMensajes.MostrarMensajeExitoso($"Cotización{DescripcionFolio} guardada");

            // The PDF is requested only after a successful save, by OrdenIdGuardada. If the
            // download fails, the quote is already saved and the page stays on step 4 in edit
            // mode, so another click saves again with a PUT.
            var response = await repositorio.Get<ArchivoMongo>($"api/cotizar2/pdf/{OrdenIdGuardada}");
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                return;
            }

            // Passes the file name and the bytes, encoded as Base64, to the page's saveAsFile
            // function through JS interop.
            await JS.InvokeAsync<object>("saveAsFile", response.Response!.NombreArchivo, Convert.ToBase64String(response.Response.ArchivoEnBytes));
            await FinalizarActividad();
            navigationManager.NavigateTo("cotizar2", forceLoad: false);
        }

        private async Task GuardarYMostrarCorreo()
        {
            // Saves, then fills the email form from the customer's email and name, the folio and
            // the expiration date; folio 57, for example, gives the subject "Cotización #57". The
            // panel then replaces the save buttons.
            if (!await GuardarInterno()) return;

            await mostrarMensajes.MostrarMensajeExitoso($"Cotización{DescripcionFolio} guardada");
            CorreoDestinatario = Orden.Cliente?.Email ?? "";
            CorreoAsunto = $"Cotización{DescripcionFolio}";
            CorreoMensaje = $"Estimado(a) {Orden.Cliente?.Nombre}:\n\nPor medio del presente le hacemos llegar la cotización{DescripcionFolio} con vigencia al {Orden.FechaVencimiento?.ToString("dd/MM/yyyy")}. Quedamos a sus órdenes para cualquier duda o aclaración.\n\nSaludos cordiales.";
            MostrandoPanelCorreo = true;
        }

        /// <summary>
        /// Envía la cotización guardada por correo con el destinatario, asunto y mensaje capturados.
        /// </summary>
        private async Task EnviarCorreo()
        {
            // The recipient must not be blank. The subject and message are sent as typed.
            if (string.IsNullOrWhiteSpace(CorreoDestinatario))
            {
                await mostrarMensajes.MostrarMensajeError("Captura el correo del destinatario");
                return;
            }

            EnviandoCorreo = true;
            try
            {
                // Uses OrdenIdGuardada, so the email refers to the order saved just before the
                // panel opened.
                var dto = new EnviarCotizacion2DTO
                {
                    OrdenId = OrdenIdGuardada,
                    Destinatario = CorreoDestinatario,
                    Asunto = CorreoAsunto,
                    Mensaje = CorreoMensaje
                };

                // On success the activity ends and the page returns to the board. On error the
                // page stays so the user can try again.
                var response = await repositorio.Post<EnviarCotizacion2DTO, Guid>("api/cotizar2/enviar", dto);
                if (response.Error)
                {
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }

                await mostrarMensajes.MostrarMensajeExitoso($"Correo enviado a {CorreoDestinatario}");
                await FinalizarActividad();
                navigationManager.NavigateTo("cotizar2", forceLoad: false);
            }
            finally
            {
                EnviandoCorreo = false;
            }
        }

        /// <summary>
        /// The JS runtime is used only for the PDF download in GuardarYDescargarPDF.
        /// </summary>
        [Inject] private IJSRuntime JS { get; set; } = null!;
    }
}
