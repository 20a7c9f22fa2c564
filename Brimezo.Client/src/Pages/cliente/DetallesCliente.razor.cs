/*
 * Renders an admin detail view for one customer or supplier record by building the Blazor render
 * tree by hand. It also handles upload and download of the record's tax certificate, in-place
 * editing, and navigation to an order. OnParametersSetAsync loads the record, its billing settings
 * and its unpaid orders from the API into fields that BuildRenderTree reads, and until the record
 * arrives only a loading text is shown. Small static helpers each open their own render region, so
 * every helper numbers its frames from zero. Uploads, downloads, edits and order clicks run
 * through EventCallbacks bound to the page, so it re-renders after each handler finishes, and a
 * successful edit reloads all three data sets.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.DropDownConceptos;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Services.Presencia;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System.Globalization;
using System.Net;


namespace Brimezo.Client.Pages.cliente
{
    /// <summary>
    /// Only users in the admin role may open the page. The guid constraint means a path segment
    /// that is not a GUID does not match this route.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/detalles-cliente/{ClienteId:guid}")]
    public class DetallesCliente : ComponentBase
    {
        /// <summary>
        /// Bound from the route, and every API call on the page builds its URL from it.
        /// </summary>
        [Parameter] public Guid ClienteId { get; set; }
        /// <summary>
        /// Used only to report that an order is being viewed, before that order's details are
        /// loaded.
        /// </summary>
        [Inject] PresenceClient presenceClient { get; set; }
        [Inject] IJSRuntime JS { get; set; }
        [Inject] NavigationManager navigationManager { get; set; }
		/// <summary>
		/// Shows error and success messages. Every failed request on the page reports through it,
		/// usually passing the response body as the text.
		/// </summary>
		[Inject] private Client.Helpers.IMostrarMensaje mostrarMensajes { get; set; } = default!;
        /// <summary>
        /// Null until CargarDetalles succeeds. While it is null, BuildRenderTree renders only the
        /// loading text.
        /// </summary>
        private ClientesDetallesDTO? model;
        [Inject] private Client.Repositorios.IRepositorio repositorio { get; set; } = default!;
        /// <summary>
        /// Shared state supplied by an ancestor component. CargarDetalleOrden stores the loaded
        /// order here before navigating to the order page.
        /// </summary>
        [CascadingParameter] private Client.Pages.carrito.ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// Prefix placed before each main contact's mobile number when building the WhatsApp link.
        /// With 52 and a stored number 1234, the link ends in phone=521234.
        /// </summary>
        public int Lada = 52;
        /// <summary>
        /// Billing concept settings for this record, filled by CargarDetallesdeConfiguracion.
        /// AgregarFacturacion renders one label and one selector per entry.
        /// </summary>
        private List<ConfiguracionAjustes>? Configuraciones;
        /// <summary>
        /// Unpaid orders filled by CargarOrdenesPendietes and shown in the Ordenes a Pagar table.
        /// Null until that call succeeds.
        /// </summary>
        private List<Orden>? ListadeOrdenesPendietes;

        /// <summary>
        /// Toggled by DireccionesContactos and OrdenesPendientes respectively, from the two info
        /// buttons in the top card.
        /// </summary>
        private bool VerDireccionContactos = false;
        private bool VerOrdenesPendietes = false;
        /// <summary>
        /// Working copy edited by FormularioCliente. IniciarEdicion fills it, GuardarClienteEditado
        /// sends it, and it is cleared on cancel or after a successful save.
        /// </summary>
        private Cliente? ClienteEdicion;
        /// <summary>
        /// Starts as an empty list, so DocumentoCsf and ActualizarDocumentoCliente can run before
        /// the first load. CargarDetalles later replaces it with the server's list.
        /// </summary>
        private List<ClienteDocumentoDTO> DocumentosCliente = new();
        /// <summary>
        /// Edit state works as follows. EditandoCliente shows the edit card and swaps Editar for
        /// Cancelar. CargandoEdicionCliente shows a spinner and blocks a second IniciarEdicion. A
        /// non-empty ErrorEdicionCliente replaces the form with the message.
        /// </summary>
        private bool EditandoCliente;
        private bool ClienteEdicionEsCliente;
        private bool CargandoEdicionCliente;
        /// <summary>
        /// True only while SubirCsfDocumento is running. The Documentación card then shows a saving
        /// notice instead of the last result message.
        /// </summary>
        private bool SubiendoDocumentoCliente;
        private string ErrorEdicionCliente = default!;
        /// <summary>
        /// Result text of the last upload and the CSS class that colours it. Each time a message is
        /// set, the class is set alongside it to green or red.
        /// </summary>
        private string? MensajeDocumentoCliente;
        private string ClaseMensajeDocumentoCliente = "text-success mt-2";

        /// <summary>
        /// Fixed en-US number format, so amounts always render with a dollar sign and comma
        /// grouping whatever the browser culture. For example, 1234.5 becomes $1,234.50.
        /// </summary>
        private static readonly NumberFormatInfo FormatoMoneda = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// First stored document of type CSF, or null when there is none. After an upload,
        /// ActualizarDocumentoCliente keeps only one document of that type, so this returns the
        /// newly uploaded one.
        /// </summary>
        private ClienteDocumentoDTO? DocumentoCsf => DocumentosCliente
            ?.FirstOrDefault(x => x.Tipo == TipoDocumentoCliente.CSF);

        /// <summary>
        /// Builds the page in code rather than markup. Blazor diffs frames by sequence number, so
        /// each number must stay the same for the same position on every render. The helpers wrap
        /// their output in regions, so the numbers passed to them only need to be distinct within
        /// the current builder.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var detalles = model;
            if (detalles is null)
            {
                // Shown while the record is loading, and also when its request failed, because
                // model then stays null.
                builder.AddContent(0, "Cargando...");
                return;
            }

            // Chooses the header labels. Records flagged Cliente show "Cliente" and their billing
            // mode; any other record shows "Proveedor".
            var esCliente = detalles.Cliente.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Cliente;

            // Header card with the name on the left and, hidden on extra-small screens, the record
            // type with an icon.
            AgregarCard(builder, 1, "card mb-3", cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "row");
                cabecera.OpenElement(2, "div");
                cabecera.AddAttribute(3, "class", "col");
                AgregarTexto(cabecera, 4, Typo.h5, "mb-2", detalles.Cliente.Nombre);
                cabecera.CloseElement();
                cabecera.OpenElement(5, "div");
                cabecera.AddAttribute(6, "class", "col-auto d-none d-sm-block");
                AgregarTexto(cabecera, 7, Typo.h6, "text-uppercase text-600", tipo =>
                {
                    tipo.AddContent(0, esCliente ? "Cliente" : "Proveedor");
                    // AgregarIcono uses both this sequence number and the next one, so 1 and 2 are
                    // taken inside this fragment.
                    AgregarIcono(tipo, 1, "fas fa-user ml-2");
                });
                cabecera.CloseElement();
                cabecera.CloseElement();
            }, "card-body border-top", contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "media");
                contenido.OpenComponent<Icono>(2);
                contenido.AddComponentParameter(3, "Class", "fas fa-user text-success mr-2");
                contenido.AddComponentParameter(4, "data-fa-transform", "down-5");
                contenido.CloseComponent();
                contenido.OpenElement(5, "div");
                contenido.AddAttribute(6, "class", "media-body");
                // Only customers get a billing mode line, whose text comes from
                // TextoModalidadFacturacion.
                if (esCliente)
                {
                    AgregarTexto(contenido, 7, Typo.body2, "mb-0", "Cliente Creado");
                    AgregarTexto(contenido, 8, Typo.body2, "fs--1 mb-0 text-600",
                        "Facturación: " + TextoModalidadFacturacion(detalles.Cliente.ModalidadFacturacion));
                }
                else
                {
                    AgregarTexto(contenido, 9, Typo.body2, "mb-0", "Proveedor Creado");
                }
                // FechadeAlta is read through .Value, so the record must carry a creation date. It
                // is written as month/day/year with a 12-hour clock and an AM/PM designator.
                AgregarTexto(contenido, 10, Typo.body2, "fs--1 mb-0 text-600",
                    detalles.Cliente.FechadeAlta.Value.ToString("MM/dd/yyyy h:mm tt"));
                contenido.CloseElement();
                contenido.OpenElement(11, "div");
                contenido.AddAttribute(12, "class", "media-body");
                contenido.OpenElement(13, "div");
                contenido.AddAttribute(14, "class", "form-row");
                // Both buttons call page methods through EventCallbacks, so the page re-renders
                // after each toggle.
                AgregarBotonInfo(contenido, 15, "Direcciones & Contactos", DireccionesContactos);
                AgregarBotonInfo(contenido, 16, "Ordenes Pendientes", OrdenesPendientes);
                contenido.CloseElement();
                contenido.CloseElement();
                contenido.CloseElement();
            });

            // Documentation card with the file picker and upload status on the left, and the
            // stored CSF with its download button on the right.
            AgregarCard(builder, 2, "card mb-3", Titulo("Documentación"), "card-body bg-light border-top", contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "form-row align-items-center");
                contenido.OpenElement(2, "div");
                contenido.AddAttribute(3, "class", "col-md-5");
                contenido.OpenComponent<InputLabel>(4);
                contenido.AddComponentParameter(5, "for", "csf-documentacion");
                contenido.AddAttribute(6, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, "CSF")));
                contenido.CloseComponent();
                // Picking files calls SubirCsfDocumento with the selected entries. The accept
                // value makes the browser's picker offer PDF files.
                contenido.OpenComponent<BlazorInputFile.InputFile>(7);
                contenido.AddComponentParameter(8, "OnChange",
                    EventCallback.Factory.Create<BlazorInputFile.IFileListEntry[]>(this, SubirCsfDocumento));
                contenido.AddComponentParameter(9, "accept", ".pdf,application/pdf");
                contenido.CloseComponent();
                // The saving notice takes priority. Otherwise the last upload result is shown in
                // the colour chosen with it, and nothing is shown when no message is set.
                if (SubiendoDocumentoCliente)
                {
                    AgregarTexto(contenido, 10, Typo.body2, "text-600 mt-2", "Guardando CSF...");
                }
                else if (!string.IsNullOrWhiteSpace(MensajeDocumentoCliente))
                {
                    AgregarTexto(contenido, 11, Typo.body2, ClaseMensajeDocumentoCliente, MensajeDocumentoCliente);
                }
                contenido.CloseElement();
                contenido.OpenElement(12, "div");
                contenido.AddAttribute(13, "class", "col-md-7 mt-3 mt-md-0");
                // Read once for this render. A null result shows the placeholder text instead of
                // the file block.
                var documentoCsf = DocumentoCsf;
                if (documentoCsf is null)
                {
                    AgregarTexto(contenido, 14, Typo.body2, "text-600 mb-0", "Sin CSF guardada");
                }
                else
                {
                    contenido.OpenElement(15, "div");
                    contenido.AddAttribute(16, "class", "d-flex align-items-center justify-content-between");
                    contenido.OpenElement(17, "div");
                    AgregarTexto(contenido, 18, Typo.body2, "font-weight-semi-bold mb-1", documentoCsf.FileName);
                    AgregarTexto(contenido, 19, Typo.body2, "fs--1 mb-0 text-600",
                        documentoCsf.FechaDeSubida.ToString("MM/dd/yyyy h:mm tt"));
                    contenido.CloseElement();
                    contenido.OpenComponent<BotonIcono>(20);
                    contenido.AddComponentParameter(21, "Class", "btn btn-sm btn-primary");
                    contenido.AddComponentParameter(22, "ButtonType", ButtonType.Button);
                    contenido.AddComponentParameter(23, "Icon", "fa fa-download");
                    contenido.AddComponentParameter(24, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => DescargarDocumentoCliente(DocumentoCsf)));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                }
                contenido.CloseElement();
                contenido.CloseElement();
            });

            // The edit card exists only while editing. It shows exactly one of three states,
            // checked in this order: loading spinner, error text, then the form.
            if (EditandoCliente)
            {
                AgregarCard(builder, 3, "card mb-3", Titulo("Editar cliente"), "card-body bg-light border-top", contenido =>
                {
                    if (CargandoEdicionCliente)
                    {
                        contenido.OpenComponent<BarraProgresivaCircular>(0);
                        contenido.AddComponentParameter(1, "IsLoading", true);
                        contenido.CloseComponent();
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(ErrorEdicionCliente))
                    {
                        AgregarTexto(contenido, 2, Typo.body2, "text-danger", ErrorEdicionCliente);
                        return;
                    }

                    if (ClienteEdicion is not null)
                    {
                        contenido.OpenComponent<FormularioCliente>(3);
                        contenido.AddComponentParameter(4, "Cliente", ClienteEdicion);
                        contenido.AddComponentParameter(5, "Es_EditarCliente", true);
                        contenido.AddComponentParameter(6, "ClienteOrProveedor", ClienteEdicionEsCliente);
                        // A valid submit of the form runs GuardarClienteEditado, which sends
                        // ClienteEdicion as the form left it.
                        contenido.AddComponentParameter(7, "OnValidSubmit", EventCallback.Factory.Create(this, GuardarClienteEditado));
                        contenido.CloseComponent();
                    }
                });
            }

            // Two-column block with the record details and main contacts on the left and the
            // billing settings on the right.
            builder.OpenComponent<CardDoble>(4);
            builder.AddAttribute(5, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(0);
                doble.AddAttribute(1, "ChildContent", (RenderFragment)(izquierda => AgregarDetalles(izquierda, detalles)));
                doble.CloseComponent();
                doble.OpenComponent<CardDobleDerecha>(2);
                doble.AddAttribute(3, "ChildContent", (RenderFragment)(derecha => AgregarFacturacion(derecha, detalles)));
                doble.CloseComponent();
            }));
            builder.CloseComponent();

            // Lists every contact, principal or not, one per row. The Editar option in every row
            // links to the same record edit route.
            AgregarCard(builder, 6, "card mb-3", Titulo("Contactos"), "card-body p-0", contenido =>
                AgregarTabla(contenido, 0, detalles.Contacto,
                    Encabezados("Nombre", "Email", "Celular", "Teléfono", "Cargo"),
                    contacto => fila =>
                    {
                        AgregarCelda(fila, 0, "align-middle", contacto.Nombre);
                        AgregarCelda(fila, 1, "align-middle", contacto.Email);
                        AgregarCelda(fila, 2, "align-middle", contacto.Num_Celular);
                        AgregarCelda(fila, 3, "align-middle", contacto.Num_Telefono);
                        AgregarCelda(fila, 4, "align-middle", contacto.TipoDePuesto.ToString());
                        AgregarDesplegable(fila, 5, opciones =>
                            AgregarOpcion(opciones, 0, "editar-cliente/" + detalles.Cliente.ClienteId.ToString(), "Editar"));
                    }));

            // Address cells follow the header order, so adding a column means adding a header and
            // a cell at the same position.
            AgregarCard(builder, 7, "card mb-3", Titulo("Direcciones"), "card-body p-0", contenido =>
                AgregarTabla(contenido, 0, detalles.Direccion,
                    Encabezados("Calle", "Número Interno", "Número Externo", "Colonia", "Código Postal", "Ciudad", "Estado"),
                    direccion => fila =>
                    {
                        AgregarCelda(fila, 0, "align-middle", direccion.Calle);
                        AgregarCelda(fila, 1, "align-middle", direccion.Num_int);
                        AgregarCelda(fila, 2, "align-middle", direccion.Num_ext);
                        AgregarCelda(fila, 3, "align-middle", direccion.Colonia);
                        AgregarCelda(fila, 4, "align-middle", direccion.Codigo_postal);
                        AgregarCelda(fila, 5, "align-middle", direccion.Ciudad);
                        AgregarCelda(fila, 6, "align-middle", direccion.Estado);
                        AgregarDesplegable(fila, 7, opciones =>
                            AgregarOpcion(opciones, 0, "editar-cliente/" + detalles.Cliente.ClienteId.ToString(), "Editar"));
                    }));

            // The header markup is written out here instead of going through Encabezados, because
            // these columns need their own alignment and width classes.
            AgregarCard(builder, 8, "card mb-3", Titulo("Ordenes a Pagar"), "card-body p-0", contenido =>
                AgregarTabla(contenido, 0, ListadeOrdenesPendietes,
                    "<th class=\"align-middle sort\">Orden</th>" +
                    "<th class=\"align-middle sort\">Fecha</th>" +
                    "<th class=\"align-middle sort\" style=\"min-width: 12.5rem;\">Comentarios</th>" +
                    "<th class=\"align-middle sort\">FechaEntrega</th>" +
                    "<th class=\"align-middle sort text-center\">Adeudo</th>" +
                    "<th class=\"align-middle sort text-right\">Total</th>",
                    orden => fila =>
                    {
                        fila.OpenElement(0, "td");
                        fila.AddAttribute(1, "class", "py-2 align-middle white-space-nowrap");
                        fila.OpenComponent<Enlace>(2);
                        fila.AddComponentParameter(3, "Class", "text-primary");
                        fila.AddComponentParameter(4, "onclick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => CargarDetalleOrden(orden.OrdenId)));
                        fila.AddAttribute(5, "ChildContent", (RenderFragment)(enlace =>
                            AgregarTexto(enlace, 0, Typo.strong, null, $"#{orden.FolioOrden}-{orden.Cliente.Nombre}")));
                        fila.CloseComponent();
                        fila.CloseElement();
                        // Dates show day, abbreviated month and year. No format provider is given,
                        // so the month name follows the current culture. FechaOrden and
                        // FechaEntrega are read through .Value and must both be set.
                        AgregarCelda(fila, 6, "py-2 align-middle", orden.FechaOrden.Value.ToString("dd-MMM-yyyy"));
                        AgregarCelda(fila, 7, "py-2 align-middle", orden.Comentario);
                        AgregarCelda(fila, 8, "py-2 align-middle", orden.FechaEntrega.Value.ToString("dd-MMM-yyyy"));
                        // A zero or negative balance gets the green badge and anything above zero
                        // gets the red one. For example, 0 gives badge-soft-success and 150.00
                        // gives badge-soft-danger.
                        var claseAdeudo = orden.AdeudoPendiente <= decimal.Zero ? "badge-soft-success" : "badge-soft-danger";
                        fila.OpenElement(9, "td");
                        fila.AddAttribute(10, "class", "py-2 align-middle text-center fs-0 white-space-nowrap");
                        fila.OpenComponent<Chips>(11);
                        fila.AddComponentParameter(12, "Class", "badge badge rounded-capsule d-block " + claseAdeudo);
                        fila.AddComponentParameter(13, "Icon", "ml-1 fas fa-check");
                        fila.AddAttribute(14, "ChildContent", (RenderFragment)(chip =>
                            chip.AddContent(0, orden.AdeudoPendiente.ToString("C", FormatoMoneda))));
                        fila.CloseComponent();
                        fila.CloseElement();
                        AgregarCelda(fila, 15, "py-2 align-middle text-right fs-0 font-weight-medium",
                            orden.Total.ToString("C", FormatoMoneda));
                        // These four entries are passed no Href, so AgregarOpcion leaves their
                        // Href parameter unset.
                        AgregarDesplegable(fila, 16, opciones =>
                        {
                            AgregarOpcion(opciones, 0, null, "Procesando");
                            AgregarOpcion(opciones, 1, null, "Pendiente");
                            AgregarOpcion(opciones, 2, null, "Rechazada");
                            opciones.OpenComponent<Divisor>(3);
                            opciones.AddComponentParameter(4, "Class", "dropdown-divider");
                            opciones.CloseComponent();
                            AgregarOpcion(opciones, 5, null, "Archivar");
                        });
                    }));
        }

        /// <summary>
        /// Left card of the two-column block. Its header button switches between Editar and
        /// Cancelar depending on EditandoCliente. Its body lists the record's fields and, for each
        /// principal contact, a block of contact rows.
        /// </summary>
        private void AgregarDetalles(RenderTreeBuilder builder, ClientesDetallesDTO detalles)
        {
            const string claseEtiqueta = "font-weight-semi-bold mb-1";
            const string claseTitulo = "font-weight-semi-bold ls mb-3 text-uppercase";

            AgregarCard(builder, 0, "card mb-3", cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "row align-items-center");
                cabecera.OpenElement(2, "div");
                cabecera.AddAttribute(3, "class", "col");
                AgregarTexto(cabecera, 4, Typo.h5, "mb-0", "Detalles");
                cabecera.CloseElement();
                cabecera.OpenElement(5, "div");
                cabecera.AddAttribute(6, "class", "col-auto");
                if (EditandoCliente)
                {
                    // While editing, the header offers Cancelar, which clears the edit state
                    // without sending anything.
                    AgregarBotonEdicion(cabecera, 7, "fas fa-times fs--2 mr-1", "Cancelar",
                        EventCallback.Factory.Create<MouseEventArgs>(this, CancelarEdicion));
                }
                else
                {
                    // Editar calls IniciarEdicion, which loads the editable copy of the record.
                    AgregarBotonEdicion(cabecera, 8, "fas fa-pencil-alt fs--2 mr-1", "Editar",
                        EventCallback.Factory.Create<MouseEventArgs>(this, IniciarEdicion));
                }
                cabecera.CloseElement();
                cabecera.CloseElement();
            }, "card-body bg-light border-top", contenido =>
            {
                var cliente = detalles.Cliente;
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "row");
                contenido.OpenElement(2, "div");
                contenido.AddAttribute(3, "class", "col-lg col-xxl-5");
                AgregarTexto(contenido, 4, Typo.h6, claseTitulo, "Información del cliente");
                AgregarFila(contenido, 5, "Nombre", claseEtiqueta, valor => valor.AddContent(0, cliente.Nombre));
                AgregarFila(contenido, 6, "Razón Social", claseEtiqueta, valor => valor.AddContent(0, cliente.Razon_social));
                AgregarFila(contenido, 7, "Email", claseEtiqueta, valor =>
                    AgregarEnlace(valor, 0, "mailto:" + cliente.Email, cliente.Email));
                // RFC and employer registration are shown as muted italic text rather than links.
                AgregarFila(contenido, 8, "Rfc", claseEtiqueta, valor =>
                    AgregarTexto(valor, 0, Typo.body2, "font-italic text-400 mb-1", cliente.Rfc));
                AgregarFila(contenido, 9, "Patronal", claseEtiqueta, valor =>
                    AgregarTexto(valor, 0, Typo.body2, "font-italic text-400 mb-1", cliente.RegistroPatronal));
                contenido.CloseElement();
                contenido.OpenElement(10, "div");
                contenido.AddAttribute(11, "class", "col-lg col-xxl-5 mt-4 mt-lg-0 offset-xxl-1");
                AgregarTexto(contenido, 12, Typo.h6, claseTitulo, "Datos de Contacto");
                // Only contacts marked Contacto_Principal appear here. Several principal contacts
                // produce several blocks, and none leaves only the heading. The sequence numbers
                // repeat on each pass, and every block has the same shape.
                foreach (var contacto in detalles.Contacto)
                {
                    if (!contacto.Contacto_Principal)
                    {
                        continue;
                    }

                    AgregarFila(contenido, 13, "Nombre", claseEtiqueta, valor =>
                        AgregarTexto(valor, 0, Typo.body2, "mb-1", contacto.Nombre));
                    AgregarFila(contenido, 14, "Correo", claseEtiqueta, valor =>
                        AgregarEnlace(valor, 0, "mailto:" + contacto.Email, contacto.Email));
                    AgregarFila(contenido, 15, "Teléfono", claseEtiqueta, valor =>
                        AgregarEnlace(valor, 0, "#!", contacto.Num_Telefono));
                    AgregarFila(contenido, 16, "Celular", claseEtiqueta, valor =>
                        AgregarEnlace(valor, 0, "https://api.whatsapp.com/send?phone=" + Lada.ToString() + contacto.Num_Celular, contacto.Num_Celular));
                    AgregarFila(contenido, 17, "Cargo", "font-weight-semi-bold mb-0", valor =>
                        AgregarTexto(valor, 0, Typo.body2, "font-weight-semi-bold mb-0", contacto.TipoDePuesto.ToString()));
                }
                contenido.CloseElement();
                contenido.CloseElement();
            });
        }

        /// <summary>
        /// Right card. For each billing concept setting it shows a label with the concept type,
        /// then a DropDownConceptos for that type and this record. Configuraciones is loaded during
        /// initialization together with the record; while it is null the card shows no settings.
        /// </summary>
        private void AgregarFacturacion(RenderTreeBuilder builder, ClientesDetallesDTO detalles)
        {
            AgregarCard(builder, 0, "card h-100", Titulo("Datos de Facturación"), "bg-light card-body", contenido =>
            {
                foreach (var cadaTipoDeConcepto in Configuraciones ?? new List<ConfiguracionAjustes>())
                {
                    AgregarTexto(contenido, 0, Typo.body2, "text-primary", texto =>
                        texto.AddContent(0, cadaTipoDeConcepto.Concepto.Tipo));
                    contenido.OpenComponent<DropDownConceptos>(1);
                    contenido.AddComponentParameter(2, "TipoDeConcepto", cadaTipoDeConcepto.Concepto.Tipo);
                    contenido.AddComponentParameter(3, "Cliente", detalles.Cliente);
                    contenido.CloseComponent();
                }
            });
        }

        /// <summary>
        /// Wraps a parameterless async page method in an EventCallback bound to this page, so a
        /// click re-renders the page once the method finishes. This is an instance method because
        /// the factory needs the page as receiver.
        /// </summary>
        private void AgregarBotonInfo(RenderTreeBuilder builder, int sequence, string texto, Func<Task> accion)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-sm-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "form-group");
            builder.OpenComponent<Boton>(4);
            builder.AddComponentParameter(5, "Class", "btn btn-sm btn-info");
            builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, accion));
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(boton => boton.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Static, so the caller supplies an EventCallback already bound to the page. The icon and
        /// the text together form the button's content.
        /// </summary>
        private static void AgregarBotonEdicion(RenderTreeBuilder builder, int sequence, string icono, string texto, EventCallback<MouseEventArgs> accion)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Boton>(0);
            builder.AddComponentParameter(1, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(2, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(3, "onclick", accion);
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(boton =>
            {
                AgregarIcono(boton, 0, icono);
                boton.AddContent(1, texto);
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Every card is built here. The header fragment goes to CardCabecera with a fixed
        /// card-header class, and the body fragment goes to CardContenido with claseContenido. The
        /// region lets each caller spend a single sequence number per card.
        /// </summary>
        private static void AgregarCard(RenderTreeBuilder builder, int sequence, string clase, RenderFragment cabecera, string claseContenido, RenderFragment contenido)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", clase);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-header");
                tarjeta.AddAttribute(2, "ChildContent", cabecera);
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(3);
                tarjeta.AddComponentParameter(4, "Class", claseContenido);
                tarjeta.AddAttribute(5, "ChildContent", contenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Card header fragment holding a single h5 title.
        /// </summary>
        private static RenderFragment Titulo(string texto) => builder => AgregarTexto(builder, 0, Typo.h5, "mb-0", texto);

        /// <summary>
        /// Plain-text overload that wraps the string in a fragment and defers to the fragment
        /// overload.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int sequence, Typo typo, string? clase, string? texto)
            => AgregarTexto(builder, sequence, typo, clase, contenido => contenido.AddContent(0, texto));

        private static void AgregarTexto(RenderTreeBuilder builder, int sequence, Typo typo, string? clase, RenderFragment contenido)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            // When no class is given, the Class parameter is left out entirely rather than passed
            // as null.
            if (clase is not null)
            {
                builder.AddComponentParameter(2, "Class", clase);
            }
            builder.AddAttribute(3, "ChildContent", contenido);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Unlike the other helpers, this opens no region. It uses sequence and sequence + 1 in the
        /// caller's numbering, so callers must leave the next number free.
        /// </summary>
        private static void AgregarIcono(RenderTreeBuilder builder, int sequence, string icono)
        {
            builder.OpenComponent<Icono>(sequence);
            builder.AddComponentParameter(sequence + 1, "Icon", icono);
            builder.CloseComponent();
        }

        /// <summary>
        /// texto is an object so any value can be shown. AddContent renders its text form.
        /// </summary>
        private static void AgregarEnlace(RenderTreeBuilder builder, int sequence, string href, object? texto)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Enlace>(0);
            builder.AddComponentParameter(1, "Href", href);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// A label/value row. The label sits in a narrow column (col-5, col-sm-4) styled with
        /// claseEtiqueta, and the value fragment fills the remaining column.
        /// </summary>
        private static void AgregarFila(RenderTreeBuilder builder, int sequence, string etiqueta, string claseEtiqueta, RenderFragment valor)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-5 col-sm-4");
            AgregarTexto(builder, 4, Typo.body2, claseEtiqueta, etiqueta);
            builder.CloseElement();
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col");
            builder.AddContent(7, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Joins the titles into one header markup string. For example, Encabezados("Nombre",
        /// "Email") gives two th elements with the class sort pr-1 align-middle, placed one after
        /// the other.
        /// </summary>
        private static string Encabezados(params string[] titulos)
            => string.Concat(titulos.Select(titulo => $"<th class=\"sort pr-1 align-middle\">{titulo}</th>"));

        /// <summary>
        /// Generic table. The items and the per-item row fragment go to Tabla&lt;TItem&gt;, the
        /// header string is inserted as markup, and the footer is an empty fragment.
        /// </summary>
        private static void AgregarTabla<TItem>(RenderTreeBuilder builder, int sequence, IEnumerable<TItem>? items, string encabezados, RenderFragment<TItem> fila)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<Tabla<TItem>>(0);
            builder.AddComponentParameter(1, "Items", items);
            builder.AddAttribute(2, "TableHeader", (RenderFragment)(encabezado => encabezado.AddMarkupContent(0, encabezados)));
            builder.AddAttribute(3, "RowTemplate", fila);
            builder.AddAttribute(4, "TableFooter", (RenderFragment)(pie => { }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// One td with the given class. A null contenido produces an empty cell.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, int sequence, string clase, object? contenido)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", clase);
            builder.AddContent(2, contenido);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Actions cell holding a dropdown that opens from an ellipsis icon, with the given options
        /// as its menu.
        /// </summary>
        private static void AgregarDesplegable(RenderTreeBuilder builder, int sequence, RenderFragment opciones)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "td");
            builder.AddAttribute(1, "class", "py-2 align-middle white-space-nowrap");
            builder.OpenComponent<Desplegable<string>>(2);
            builder.AddComponentParameter(3, "Class", "btn btn-link text-600 btn-sm btn-reveal mr-3");
            builder.AddComponentParameter(4, "ClassDropdown", "dropdown text-sans-serif");
            builder.AddComponentParameter(5, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
            builder.AddAttribute(6, "InitialTip", (RenderFragment)(icono => AgregarIcono(icono, 0, "fas fa-ellipsis-h fs--1")));
            builder.AddAttribute(7, "ChildContent", opciones);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// One menu entry. Href is set only when provided, so passing null yields an entry without
        /// one.
        /// </summary>
        private static void AgregarOpcion(RenderTreeBuilder builder, int sequence, string? href, string texto)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<DesplegableLink>(0);
            if (href is not null)
            {
                builder.AddComponentParameter(1, "Href", href);
            }
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(opcion => opcion.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// The three loads run one after another when no record is shown yet or the shown one is
        /// not the route's (the top bar's search opens another record on this same page), after
        /// the previous record's edit and upload message are dropped. ComponentBase renders while
        /// the first await is pending, showing Cargando... on the first load, and again when this
        /// method finishes. So the full page first appears with all three results already in place.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (model == null || model.Cliente.ClienteId != ClienteId)
            {
                CancelarEdicion();
                MensajeDocumentoCliente = null;
                await CargarDetalles();
                await CargarDetallesdeConfiguracion();
                await CargarOrdenesPendietes();
            }
        }
        /// <summary>
        /// Loads the record with its contacts, addresses and documents. A 404 sends the user to the
        /// app root, and other errors show the response body. On success it sets model and the
        /// document list, using an empty list when the response has none.
        /// </summary>
        public async Task CargarDetalles()
        {
            var respuestaHTTP = await repositorio.Get<ClientesDetallesDTO>($"api/Cliente/{ClienteId}");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                model = respuestaHTTP.Response!;
                DocumentosCliente = model.Documentos ?? new();
            }
        }
        /// <summary>
        /// Same error handling as CargarDetalles: a 404 leaves for the app root and other errors
        /// show the body. On success it replaces Configuraciones.
        /// </summary>
        public async Task CargarDetallesdeConfiguracion()
        {
            var respuestaHTTP = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola/AjustesparaFacturar/{ClienteId}");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                Configuraciones = respuestaHTTP.Response!;
            }
        }

        /// <summary>
        /// Reloads only the document list, replacing it with the server's list or with an empty one
        /// when the body is null. A 404 leaves for the app root.
        /// </summary>
        public async Task CargarDocumentosCliente()
        {
            var respuestaHTTP = await repositorio.Get<List<ClienteDocumentoDTO>>($"api/Cliente/{ClienteId}/Documentos");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                DocumentosCliente = respuestaHTTP.Response ?? new();
            }
        }

        /// <summary>
        /// Handles the file picker. Only the first selected file is sent, and an empty or null
        /// selection does nothing. The whole file is buffered in memory and posted as bytes with
        /// its name and content type. The returned document replaces any stored document of the
        /// same type.
        /// </summary>
        private async Task SubirCsfDocumento(BlazorInputFile.IFileListEntry[] files)
        {
            var file = files?.FirstOrDefault();
            if (file is null)
            {
                return;
            }

            // Renders the saving notice before the file is read. Without this explicit render, the
            // notice would only appear after the handler finished.
            SubiendoDocumentoCliente = true;
            MensajeDocumentoCliente = null;
            StateHasChanged();

            try
            {
                using var ms = new MemoryStream();
                await file.Data.CopyToAsync(ms);

                var upload = new CsfUploadDTO
                {
                    FileName = file.Name,
                    ContentType = file.Type,
                    Content = ms.ToArray()
                };

                var response = await repositorio.Post<CsfUploadDTO, ClienteDocumentoDTO>(
                    $"api/Cliente/{ClienteId}/Documentos/CSF", upload);

                if (response.Error)
                {
                    ClaseMensajeDocumentoCliente = "text-danger mt-2";
                    MensajeDocumentoCliente = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(MensajeDocumentoCliente);
                    // Returning inside try still runs finally, so the saving flag is cleared on
                    // this path too.
                    return;
                }

                // The server's DTO goes straight into the local list, so the CSF block updates
                // without reloading the record.
                ActualizarDocumentoCliente(response.Response!);
                ClaseMensajeDocumentoCliente = "text-success mt-2";
                MensajeDocumentoCliente = "CSF guardada como documentación";
                await mostrarMensajes.MostrarMensajeExitoso(MensajeDocumentoCliente);
            }
            catch (Exception ex)
            {
                // Exceptions from reading or posting the file show their message inline under the
                // picker, while the toast shows a generic text.
                ClaseMensajeDocumentoCliente = "text-danger mt-2";
                MensajeDocumentoCliente = ex.Message;
                await mostrarMensajes.MostrarMensajeError("No se pudo guardar la CSF");
            }
            finally
            {
                // No StateHasChanged is needed here. The EventCallback that invoked this handler
                // re-renders the page when it completes, which hides the saving notice.
                SubiendoDocumentoCliente = false;
            }
        }

        /// <summary>
        /// Fetches the document bytes by id, converts them to Base64, and passes name, content type
        /// and data to the mudWindow.downloadFile JavaScript function. A null document does
        /// nothing, and an error or a missing body shows the response body as an error.
        /// </summary>
        private async Task DescargarDocumentoCliente(ClienteDocumentoDTO? documento)
        {
            if (documento is null)
            {
                return;
            }

            var respuestaHTTP = await repositorio.GetBytes(
                $"api/Cliente/{ClienteId}/Documentos/{documento.ClienteDocumentoId}/Contenido");

            if (respuestaHTTP.Error || respuestaHTTP.Response is null)
            {
                await mostrarMensajes.MostrarMensajeError(await respuestaHTTP.GetBody());
                return;
            }

            var base64 = Convert.ToBase64String(respuestaHTTP.Response);
            await JS.InvokeVoidAsync("mudWindow.downloadFile", documento.FileName, documento.ContentType, base64);
        }

        /// <summary>
        /// Keeps one document per type. Removing every entry of the incoming type before adding
        /// means a second CSF upload replaces the first instead of sitting beside it.
        /// </summary>
        private void ActualizarDocumentoCliente(ClienteDocumentoDTO documento)
        {
            if (documento is null)
            {
                return;
            }

            DocumentosCliente.RemoveAll(x => x.Tipo == documento.Tipo);
            DocumentosCliente.Add(documento);
        }

        /// <summary>
        /// Loads an editable copy of the record, ignoring clicks while a load is already running.
        /// Edit mode is switched on before the request, so the card shows its spinner in the
        /// meantime. A 404 ends editing and goes to the customer index; other errors leave the
        /// message in the card.
        /// </summary>
        private async Task IniciarEdicion()
        {
            if (CargandoEdicionCliente)
            {
                return;
            }

            EditandoCliente = true;
            CargandoEdicionCliente = true;
            ErrorEdicionCliente = null;
            ClienteEdicion = null;

            var respuestaHTTP = await repositorio.Get<ClienteActualizacionDTO>($"api/Cliente/Actualizar/{ClienteId}");

            if (respuestaHTTP.Error)
            {
                CargandoEdicionCliente = false;
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    EditandoCliente = false;
                    navigationManager.NavigateTo("indice-clientes/true");
                }
                else
                {
                    ErrorEdicionCliente = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(ErrorEdicionCliente);
                }

                return;
            }

            var actualizacion = respuestaHTTP.Response!;
            ClienteEdicion = actualizacion.Cliente ?? new Cliente();
            // Each list takes the response's list first, then the one already on the Cliente, then
            // a new empty list, so the form never receives null collections.
            ClienteEdicion.Direccion = actualizacion.Direccion ?? ClienteEdicion.Direccion ?? new List<Direccion>();
            ClienteEdicion.Contacto = actualizacion.Contacto ?? ClienteEdicion.Contacto ?? new List<Contacto>();
            // The form is told whether this is a customer or a supplier from the loaded copy, not
            // from the displayed record.
            ClienteEdicionEsCliente = ClienteEdicion.ClienteProveedor == Brimezo.Shared.Models.ClienteModel.ClienteProveedor.Cliente;
            CargandoEdicionCliente = false;
        }

        /// <summary>
        /// Drops the working copy and resets every edit flag. Nothing is sent to the server.
        /// </summary>
        private void CancelarEdicion()
        {
            EditandoCliente = false;
            ClienteEdicion = null;
            ErrorEdicionCliente = null;
            CargandoEdicionCliente = false;
        }

        /// <summary>
        /// Sends the whole working copy with PUT. On failure the copy is kept and the message goes
        /// into ErrorEdicionCliente, which the edit card shows in place of the form until Cancelar.
        /// On success edit mode ends and all three data sets reload in the same order as at start,
        /// so the page shows the saved values.
        /// </summary>
        private async Task GuardarClienteEditado()
        {
            if (ClienteEdicion is null)
            {
                return;
            }

            var respuestaHTTP = await repositorio.Put<Cliente>("api/Cliente", ClienteEdicion);

            if (respuestaHTTP.Error)
            {
                var mensajeError = await respuestaHTTP.GetBody();
                ErrorEdicionCliente = mensajeError;
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Cliente actualizado correctamente");
            EditandoCliente = false;
            ClienteEdicion = null;
            ErrorEdicionCliente = null;
            await CargarDetalles();
            await CargarDetallesdeConfiguracion();
            await CargarOrdenesPendietes();
        }

        /// <summary>
        /// Flips VerDireccionContactos. The method contains no await, so it completes
        /// synchronously.
        /// </summary>
        public async Task DireccionesContactos()
        {
            VerDireccionContactos = !VerDireccionContactos;
        }

        /// <summary>
        /// Loads the record's unpaid orders, with the same error handling as the other loaders: a
        /// 404 leaves for the app root.
        /// </summary>
        public async Task CargarOrdenesPendietes()
        {
            var respuestaHTTP = await repositorio.Get<List<Orden>>($"api/Orden/OrdenesSinPago/{ClienteId}");

            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                ListadeOrdenesPendietes = respuestaHTTP.Response!;
            }
        }

        /// <summary>
        /// Awaits the activity report first, then loads the full order. A 404 goes to the order
        /// index and other errors show the body. On success the order is stored in the shared
        /// ProveedorEstado before navigating to its detail page by id.
        /// </summary>
        public async Task CargarDetalleOrden(Guid Id)//cuando le da click a la orden lo manda
        {
            await presenceClient.ReportarActividadAsync(
                $"Viendo una orden desde el detalle del cliente", "Orden", Id.ToString());
            var respuestaHTTP = await repositorio.Get<Orden>($"api/Orden/{Id}");
            if (respuestaHTTP.Error)
            {
                if (respuestaHTTP.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("/indice-ordenes");
                }
                else
                {
                    var mensajeError = await respuestaHTTP.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                ProveedorEstado.Orden = respuestaHTTP.Response!;
                navigationManager.NavigateTo($"/orden-detalles/{ProveedorEstado.Orden.OrdenId}");
            }
        }

        /// <summary>
        /// Flips VerOrdenesPendietes. The method contains no await, so it completes synchronously.
        /// </summary>
        public async Task OrdenesPendientes()
        {
            VerOrdenesPendietes = !VerOrdenesPendietes;
        }

        /// <summary>
        /// Display text for the three known billing modes. Any other value falls back to the enum's
        /// name, or to its number when it has no name; for example, 7 gives "7".
        /// </summary>
        private static string TextoModalidadFacturacion(ModalidadFacturacionCliente modalidad) => modalidad switch
        {
            ModalidadFacturacionCliente.SiempreFacturar => "Siempre factura",
            ModalidadFacturacionCliente.PreguntarUsoCfdi => "Preguntar G01/G03",
            ModalidadFacturacionCliente.NotaDeVenta => "Nota de venta",
            _ => modalidad.ToString()
        };
    }
}
