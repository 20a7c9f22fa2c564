/*
 * Blazor page component that builds its markup by hand and lets an administrator put together one
 * payment from a customer's pending orders and invoices. On start it loads five catalogs in
 * parallel and fills in default deposit fields. It then takes one of three paths: load an existing
 * payment for editing, preselect the documents of one order, or list every pending document.
 * Searching reloads the pending documents and, when a customer is chosen, that customer's unlinked
 * invoices; linking an invoice posts to the server and adds the returned document.
 * DocumentosSeleccionados, each row with its editable amount, is the state shared by rendering,
 * validation and GuardarPago, which posts or puts a CrearPagoDTO and then opens the payment detail
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Globalization;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Alerta;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tabla;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.DTOs;
using FmodelO = Brimezo.Shared.Models.Ordenes;
using FmodelS = Brimezo.Shared.Models.Sat;
using FmodelB = Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.metodopago
{
    /// <summary>
    /// The three routes match the three start paths in OnInitializedAsync: no parameter lists
    /// pending documents, PagoId edits a saved payment, OrdenId preselects one order. Only users in
    /// the admin role can open the page.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/formulario-metodopago")]
    [Route("/formulario-metodopago/{PagoId:guid}")]
    [Route("/formulario-metodopago/orden/{OrdenId:guid}")]
    public class FormularioPagos : ComponentBase
    {
        /// <summary>
        /// One payment line: a pending document plus the amount to pay on it. The Documento
        /// reference can be the same object held in DocumentosPendientes, so changing its Pendiente
        /// also changes what the pending table shows.
        /// </summary>
        private class DocumentoSeleccionado
        {
            public DocumentoPendientePagoDTO Documento { get; set; }
            /// <summary>
            /// Starts as the document's Pendiente when added through AgregarDocumento, or as the
            /// saved amount in edit mode, and is then edited in the CampoNumero cell. GuardarPago
            /// rejects values of zero or less.
            /// </summary>
            public decimal ImportePagado { get; set; }
        }

        /// <summary>
        /// When set, the page edits an existing payment. It changes the header title, adds
        /// excludePagoId to the pending-documents query and makes GuardarPago send a PUT instead of
        /// a POST.
        /// </summary>
        [Parameter]
        public Guid? PagoId { get; set; }

        /// <summary>
        /// Read only in OnInitializedAsync, and only when PagoId is absent, to preselect that
        /// order's pending documents.
        /// </summary>
        [Parameter]
        public Guid? OrdenId { get; set; }

        [Inject]
        private NavigationManager navigationManager { get; set; }

        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Fixed en-US format, so every "C" amount renders the same whatever the browser culture
        /// is. For example, 1234.5m becomes "$1,234.50".
        /// </summary>
        private readonly NumberFormatInfo MonedaUs = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// Search text kept current by the oninput binder. Both CargarDocumentosPendientes and
        /// CargarFacturasSinRelacion trim it and URL-escape it into a buscar query parameter.
        /// </summary>
        private string busquedaDocumentos = "";
        /// <summary>
        /// True while pending documents load: the pending table shows a spinner, and the Buscar and
        /// Limpiar buttons are disabled.
        /// </summary>
        private bool CargandoDocumentos;
        /// <summary>
        /// Same role as CargandoDocumentos, for the unlinked-invoices table.
        /// </summary>
        private bool CargandoFacturasSinRelacion;
        /// <summary>
        /// Disables the Guardar button and changes its label while a save request runs.
        /// </summary>
        private bool Guardando;
        /// <summary>
        /// Disables every "Vincular y agregar" button while one link request is in flight, so two
        /// links cannot run at once.
        /// </summary>
        private bool VinculandoFactura;
        /// <summary>
        /// Shown as a red alert whenever it is not blank. AgregarDocumento and PreseleccionarOrden
        /// set it; every pending-documents reload and every successful add clears it.
        /// </summary>
        private string MensajeSeleccion = "";

        /// <summary>
        /// Starts at the current local time. It becomes null when the date input is cleared or
        /// cannot be parsed, and GuardarPago refuses to save while it is null.
        /// </summary>
        private DateTime? FechaPago { get; set; } = DateTime.Now;
        /// <summary>
        /// The value layout a datetime-local input reads and writes; it has minute precision, which
        /// matches the input's step of 60 seconds.
        /// </summary>
        private const string FechaPagoInputFormat = "yyyy-MM-ddTHH:mm";

        /// <summary>
        /// Layouts tried first when reading the input back. A value with seconds or a date alone is
        /// also accepted, and a date alone parses to midnight.
        /// </summary>
        private static readonly string[] FechaPagoInputFormats =
        {
            "yyyy-MM-ddTHH:mm",
            "yyyy-MM-ddTHH:mm:ss",
            "yyyy-MM-dd"
        };

        /// <summary>
        /// Default payment mode, changed through the select in the deposit card; in edit mode it is
        /// overwritten by the saved payment's mode.
        /// </summary>
        private ModalidaddePago ModalidadSeleccionada { get; set; } = ModalidaddePago.Credito;
        private string Comentarios { get; set; }

        /// <summary>
        /// Drives the customer filter on both queries, whether the unlinked-invoices card and
        /// customer details are shown, and the header details row. It is set by the selector, by
        /// preselection, by edit loading, or by the first added document when it is still null.
        /// </summary>
        public Cliente ClienteSeleccionado { get; set; }
        private FmodelB.Bancos BancoSeleccionado { get; set; }
        private FmodelB.CuentasBancarias CuentaSeleccionada { get; set; }
        private FormadePago FormaPagoSeleccionada { get; set; }
        private Moneda MonedaSeleccionada { get; set; }

        /// <summary>
        /// Each catalog list stays empty when its request fails or returns no body; the selectors
        /// and the default matching then find nothing.
        /// </summary>
        private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        private List<FmodelB.Bancos> ListaBancos { get; set; } = new List<FmodelB.Bancos>();
        private List<FmodelB.CuentasBancarias> ListaCuentasBancarias { get; set; } = new List<FmodelB.CuentasBancarias>();
        private List<FormadePago> ListaFormadePago { get; set; } = new List<FormadePago>();
        private List<Moneda> ListaMonedas { get; set; } = new List<Moneda>();
        /// <summary>
        /// The server's pending documents for the current filters, replaced wholesale on every
        /// reload. It is also the source of candidate orders for unlinked invoices.
        /// </summary>
        private List<DocumentoPendientePagoDTO> DocumentosPendientes { get; set; } = new List<DocumentoPendientePagoDTO>();
        /// <summary>
        /// Unlinked invoices of the selected customer. It is loaded only when a customer is chosen,
        /// and a successful link removes an entry locally.
        /// </summary>
        private List<FacturaSinRelacionPagoDTO> FacturasSinRelacion { get; set; } = new List<FacturaSinRelacionPagoDTO>();
        /// <summary>
        /// The payment lines being captured. AgregarDocumento keeps every line on one customer, and
        /// GuardarPago takes the payment's customer from the first line.
        /// </summary>
        private List<DocumentoSeleccionado> DocumentosSeleccionados { get; set; } = new List<DocumentoSeleccionado>();
        /// <summary>
        /// Maps each FacturaId to the order chosen for linking. A null value means the placeholder
        /// option is selected, and SincronizarOrdenesParaVincular prunes it and fills it in
        /// automatically.
        /// </summary>
        private Dictionary<Guid, Guid?> OrdenesParaVincular { get; set; } = new Dictionary<Guid, Guid?>();
        /// <summary>
        /// Recomputed on every render from the current amounts. For example, lines of 150.00 and
        /// 49.50 give 199.50.
        /// </summary>
        private decimal TotalAPagar => DocumentosSeleccionados.Sum(x => x.ImportePagado);
        /// <summary>
        /// Renders an empty string when FechaPago is null, so the input shows as blank instead of a
        /// default date.
        /// </summary>
        private string FechaPagoInput =>
            FechaPago.HasValue
                ? FechaPago.Value.ToString(FechaPagoInputFormat, CultureInfo.InvariantCulture)
                : string.Empty;

        /// <summary>
        /// Builds five blocks in order: a header card, the search and pending-documents card, the
        /// unlinked-invoices card when a customer is selected, an optional error alert, and the
        /// lines card, followed by the deposit card when at least one line exists. Each call site
        /// uses a fixed literal sequence number, so the renderer's diff matches frames across
        /// renders. The local helpers use their own numbers from 1000 up, which stay the same for
        /// each helper whatever the caller.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Wraps the text in a Texto component styled as an h5 with no bottom margin; it is
            // used for every card title.
            void Titulo(RenderTreeBuilder destino, string texto)
            {
                destino.OpenComponent<Texto>(1000);
                destino.AddAttribute(1001, "Typo", Typo.h5);
                destino.AddAttribute(1002, "Class", "mb-0");
                destino.AddAttribute(1003, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(1004, texto)));
                destino.CloseComponent();
            }

            // Label whose for attribute points at the matching input id.
            void Etiqueta(RenderTreeBuilder destino, string para, string texto)
            {
                destino.OpenComponent<InputLabel>(1010);
                destino.AddAttribute(1011, "for", para);
                destino.AddAttribute(1012, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(1013, texto)));
                destino.CloseComponent();
            }

            void Icono(RenderTreeBuilder destino, string icono)
            {
                destino.OpenComponent<Icono>(1020);
                destino.AddAttribute(1021, "Icon", icono);
                destino.CloseComponent();
            }

            // Circular progress bar inside a padded div; it replaces a table's body while its data
            // loads.
            void Cargando(RenderTreeBuilder destino)
            {
                destino.OpenElement(1030, "div");
                destino.AddAttribute(1031, "class", "p-3");
                destino.OpenComponent<BarraProgresivaCircular>(1032);
                destino.AddAttribute(1033, "IsLoading", true);
                destino.CloseComponent();
                destino.CloseElement();
            }

            // Encabezado
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardMedia>(3);
                tarjeta.AddAttribute(4, "Class", "bg-holder d-none d-lg-block bg-card");
                tarjeta.AddAttribute(5, "Image", "../assets/img/illustrations/corner-4.png");
                tarjeta.CloseComponent();
                tarjeta.OpenComponent<CardContenido>(6);
                tarjeta.AddAttribute(7, "Class", "card-body");
                tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(9, "div");
                    contenido.AddAttribute(10, "class", "row");
                    contenido.OpenElement(11, "div");
                    contenido.AddAttribute(12, "class", "col-lg-8");
                    Titulo(contenido, PagoId.HasValue ? "Editar Pago" : "Registrar Pago");
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Documentos pendientes
            builder.OpenComponent<Card>(20);
            builder.AddAttribute(21, "Class", "card mb-3");
            builder.AddAttribute(22, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(23);
                tarjeta.AddAttribute(24, "Class", "card-header");
                tarjeta.AddAttribute(25, "ChildContent", (RenderFragment)(cabecera => Titulo(cabecera, "Documentos pendientes")));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(26);
                tarjeta.AddAttribute(27, "Class", "card-body bg-light border-top");
                tarjeta.AddAttribute(28, "ChildContent", (RenderFragment)(filtros =>
                {
                    filtros.OpenElement(29, "div");
                    filtros.AddAttribute(30, "class", "form-row align-items-end");

                    filtros.OpenElement(31, "div");
                    filtros.AddAttribute(32, "class", "col-sm-4");
                    filtros.OpenElement(33, "div");
                    filtros.AddAttribute(34, "class", "form-group");
                    Etiqueta(filtros, "cliente", "Cliente");
                    // The selector is built only when the customer catalog has items. If that
                    // catalog failed to load, only the label appears and filtering is by search
                    // text alone.
                    if (ListaClientes?.Count > 0)
                    {
                        filtros.OpenComponent<NEvaldas.Blazor.Select2.Select2<Cliente>>(35);
                        filtros.AddAttribute(36, "Placeholder", "Todos");
                        filtros.AddAttribute(37, "Id", "simple-cliente");
                        filtros.AddAttribute(38, "Data", ListaClientes);
                        filtros.AddAttribute(39, "TextExpression", (Func<Cliente, string>)(item => item.Nombre));
                        // ValueExpression, Value and ValueChanged together form the component's
                        // binding. ValueChanged goes through CargarCliente, which stores the
                        // customer and reloads both lists.
                        filtros.AddAttribute(40, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
                        filtros.AddAttribute(41, "Value", ClienteSeleccionado);
                        filtros.AddAttribute(42, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, CargarCliente));
                        filtros.CloseComponent();
                    }
                    filtros.CloseElement();
                    filtros.CloseElement();

                    filtros.OpenElement(43, "div");
                    filtros.AddAttribute(44, "class", "col-sm-5");
                    filtros.OpenElement(45, "div");
                    filtros.AddAttribute(46, "class", "form-group");
                    Etiqueta(filtros, "buscar-documento", "Orden, factura, UUID o cliente");
                    filtros.OpenElement(47, "input");
                    // Enter runs the search with the text the oninput binder stored from earlier
                    // keystrokes.
                    filtros.AddAttribute(48, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, BuscarKeyPress));
                    filtros.AddAttribute(49, "type", "text");
                    filtros.AddAttribute(50, "class", "form-control form-control-sm");
                    filtros.AddAttribute(51, "id", "buscar-documento");
                    filtros.AddAttribute(52, "placeholder", "Buscar documento pendiente");
                    filtros.AddAttribute(53, "value", BindConverter.FormatValue(busquedaDocumentos));
                    // The binder writes the field on every keystroke. SetUpdatesAttributeName
                    // marks value as kept by the element itself, so a re-render does not overwrite
                    // what the user is typing.
                    filtros.AddAttribute(54, "oninput", EventCallback.Factory.CreateBinder(this, new Action<string>(valor => busquedaDocumentos = valor), busquedaDocumentos));
                    filtros.SetUpdatesAttributeName("value");
                    filtros.CloseElement();
                    filtros.CloseElement();
                    filtros.CloseElement();

                    filtros.OpenElement(55, "div");
                    filtros.AddAttribute(56, "class", "col-sm-3");
                    filtros.OpenElement(57, "div");
                    filtros.AddAttribute(58, "class", "form-group d-flex");
                    filtros.OpenComponent<Boton>(59);
                    filtros.AddAttribute(60, "Class", "btn btn-falcon-default btn-sm mr-2");
                    filtros.AddAttribute(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BuscarDocumentos));
                    // Both buttons stay disabled while either list is loading, which keeps
                    // searches from overlapping.
                    filtros.AddAttribute(62, "Disabled", CargandoDocumentos || CargandoFacturasSinRelacion);
                    filtros.AddAttribute(63, "ChildContent", (RenderFragment)(boton =>
                    {
                        Icono(boton, "fas fa-search fs--2 mr-1");
                        boton.AddContent(64, "Buscar");
                    }));
                    filtros.CloseComponent();
                    filtros.OpenComponent<Boton>(65);
                    filtros.AddAttribute(66, "Class", "btn btn-falcon-default btn-sm");
                    filtros.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarFiltro));
                    filtros.AddAttribute(68, "Disabled", CargandoDocumentos || CargandoFacturasSinRelacion);
                    filtros.AddAttribute(69, "ChildContent", (RenderFragment)(boton => boton.AddContent(70, "Limpiar")));
                    filtros.CloseComponent();
                    filtros.CloseElement();
                    filtros.CloseElement();

                    filtros.CloseElement();

                    // The customer summary row appears only with a selected customer, so its
                    // Nombre, Razon_social, Rfc and Email reads always have an object behind them.
                    if (ClienteSeleccionado != null)
                    {
                        filtros.OpenComponent<Divisor>(71);
                        filtros.CloseComponent();
                        filtros.OpenElement(72, "div");
                        filtros.AddAttribute(73, "class", "row fs--1");
                        filtros.OpenElement(74, "div");
                        filtros.AddAttribute(75, "class", "col-sm-3");
                        filtros.AddMarkupContent(76, "<span class=\"font-weight-semi-bold\">Cliente:</span> ");
                        filtros.AddContent(77, ClienteSeleccionado.Nombre);
                        filtros.CloseElement();
                        filtros.OpenElement(78, "div");
                        filtros.AddAttribute(79, "class", "col-sm-3");
                        filtros.AddMarkupContent(80, "<span class=\"font-weight-semi-bold\">Razon social:</span> ");
                        filtros.AddContent(81, ClienteSeleccionado.Razon_social);
                        filtros.CloseElement();
                        filtros.OpenElement(82, "div");
                        filtros.AddAttribute(83, "class", "col-sm-3");
                        filtros.AddMarkupContent(84, "<span class=\"font-weight-semi-bold\">RFC:</span> ");
                        filtros.AddContent(85, ClienteSeleccionado.Rfc);
                        filtros.CloseElement();
                        filtros.OpenElement(86, "div");
                        filtros.AddAttribute(87, "class", "col-sm-3");
                        filtros.AddMarkupContent(88, "<span class=\"font-weight-semi-bold\">Email:</span> ");
                        filtros.AddContent(89, ClienteSeleccionado.Email);
                        filtros.CloseElement();
                        filtros.CloseElement();
                    }
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(90);
                tarjeta.AddAttribute(91, "Class", "card-body p-0");
                tarjeta.AddAttribute(92, "ChildContent", (RenderFragment)(tabla =>
                {
                    // While loading, only the spinner is emitted and the table is skipped.
                    if (CargandoDocumentos)
                    {
                        Cargando(tabla);
                        return;
                    }

                    if (DocumentosPendientes.Count == 0)
                    {
                        tabla.AddMarkupContent(93, "<div class=\"p-3 text-500 fs--1\">No hay documentos pendientes con el filtro actual.</div>");
                        return;
                    }

                    tabla.OpenElement(94, "div");
                    tabla.AddAttribute(95, "class", "table-responsive");
                    tabla.OpenElement(96, "table");
                    tabla.AddAttribute(97, "class", "table table-sm table-striped table-hover mb-0 text-center");
                    tabla.AddMarkupContent(98, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Orden</th><th scope=\"col\">Factura</th><th scope=\"col\">Cliente</th><th scope=\"col\">Total</th><th scope=\"col\">Pagado</th><th scope=\"col\">Pendiente</th><th scope=\"col\"></th></tr></thead>");
                    tabla.OpenElement(99, "tbody");
                    // Each row's add button is disabled, and reads "Agregado", once a line with
                    // the same OrdenId and FacturaOrdenId pair exists. The click lambda captures
                    // this iteration's documento.
                    foreach (var documento in DocumentosPendientes)
                    {
                        tabla.OpenElement(100, "tr");
                        tabla.OpenElement(101, "td");
                        tabla.AddContent(102, documento.FolioOrden);
                        tabla.CloseElement();
                        tabla.OpenElement(103, "td");
                        tabla.AddContent(104, ObtenerFactura(documento));
                        tabla.CloseElement();
                        tabla.OpenElement(105, "td");
                        tabla.AddContent(106, documento.ClienteNombre);
                        tabla.CloseElement();
                        tabla.OpenElement(107, "td");
                        tabla.AddContent(108, documento.Total.ToString("C", MonedaUs));
                        tabla.CloseElement();
                        tabla.OpenElement(109, "td");
                        tabla.AddContent(110, documento.Pagado.ToString("C", MonedaUs));
                        tabla.CloseElement();
                        tabla.OpenElement(111, "td");
                        tabla.AddContent(112, documento.Pendiente.ToString("C", MonedaUs));
                        tabla.CloseElement();
                        tabla.OpenElement(113, "td");
                        tabla.OpenComponent<Boton>(114);
                        tabla.AddAttribute(115, "Class", "btn btn-primary btn-sm");
                        tabla.AddAttribute(116, "ButtonType", ButtonType.Button);
                        tabla.AddAttribute(117, "Disabled", DocumentoYaSeleccionado(documento));
                        tabla.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AgregarDocumento(documento)));
                        tabla.AddAttribute(119, "ChildContent", (RenderFragment)(boton =>
                        {
                            Icono(boton, "fa fa-plus mr-1");
                            boton.AddContent(120, DocumentoYaSeleccionado(documento) ? "Agregado" : "Agregar");
                        }));
                        tabla.CloseComponent();
                        tabla.CloseElement();
                        tabla.CloseElement();
                    }
                    tabla.CloseElement();
                    tabla.CloseElement();
                    tabla.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Facturas sin vincular
            if (ClienteSeleccionado != null)
            {
                builder.OpenComponent<Card>(130);
                builder.AddAttribute(131, "Class", "card mb-3");
                builder.AddAttribute(132, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(133);
                    tarjeta.AddAttribute(134, "Class", "card-header");
                    tarjeta.AddAttribute(135, "ChildContent", (RenderFragment)(cabecera => Titulo(cabecera, "Facturas sin vincular")));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(136);
                    tarjeta.AddAttribute(137, "Class", "card-body p-0");
                    tarjeta.AddAttribute(138, "ChildContent", (RenderFragment)(tabla =>
                    {
                        if (CargandoFacturasSinRelacion)
                        {
                            Cargando(tabla);
                            return;
                        }

                        if (FacturasSinRelacion.Count == 0)
                        {
                            tabla.AddMarkupContent(139, "<div class=\"p-3 text-500 fs--1\">No hay facturas sin vincular para el cliente seleccionado.</div>");
                            return;
                        }

                        tabla.OpenElement(140, "div");
                        tabla.AddAttribute(141, "class", "table-responsive");
                        tabla.OpenElement(142, "table");
                        tabla.AddAttribute(143, "class", "table table-sm table-striped table-hover mb-0 text-center");
                        tabla.AddMarkupContent(144, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Factura</th><th scope=\"col\">Fecha</th><th scope=\"col\">Cliente</th><th scope=\"col\">Total XML</th><th scope=\"col\">Orden</th><th scope=\"col\"></th></tr></thead>");
                        tabla.OpenElement(145, "tbody");
                        foreach (var factura in FacturasSinRelacion)
                        {
                            // Candidate orders are computed per row from DocumentosPendientes, so
                            // they reflect the most recent pending-documents load.
                            var ordenes = ObtenerOrdenesParaFactura(factura);

                            tabla.OpenElement(146, "tr");
                            tabla.OpenElement(147, "td");
                            tabla.AddContent(148, ObtenerFactura(factura));
                            tabla.CloseElement();
                            tabla.OpenElement(149, "td");
                            tabla.AddContent(150, factura.Fecha?.ToString("dd/MM/yyyy") ?? "");
                            tabla.CloseElement();
                            tabla.OpenElement(151, "td");
                            tabla.AddContent(152, factura.ClienteNombre);
                            tabla.CloseElement();
                            tabla.OpenElement(153, "td");
                            tabla.AddContent(154, factura.Total.ToString("C", MonedaUs));
                            tabla.CloseElement();
                            tabla.OpenElement(155, "td");
                            tabla.OpenElement(156, "select");
                            tabla.AddAttribute(157, "class", "form-control form-control-sm");
                            // Set to the chosen order id, or to an empty string so that the
                            // placeholder option shows.
                            tabla.AddAttribute(158, "value", ObtenerOrdenSeleccionada(factura));
                            // The placeholder's empty value does not parse as a Guid, so choosing
                            // it stores null and disables the link button.
                            tabla.AddAttribute(159, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => CambiarOrdenFactura(factura, e.Value?.ToString())));
                            tabla.OpenElement(160, "option");
                            // Placeholder with an empty value. Its text says whether any candidate
                            // orders exist.
                            tabla.AddAttribute(161, "value");
                            tabla.AddContent(162, ordenes.Any() ? "Orden pendiente" : "Sin orden pendiente");
                            tabla.CloseElement();
                            foreach (var orden in ordenes)
                            {
                                tabla.OpenElement(163, "option");
                                tabla.AddAttribute(164, "value", orden.OrdenId);
                                tabla.AddContent(165, orden.FolioOrden);
                                tabla.AddContent(166, " - ");
                                tabla.AddContent(167, orden.Pendiente.ToString("C", MonedaUs));
                                tabla.CloseElement();
                            }
                            tabla.CloseElement();
                            tabla.CloseElement();
                            tabla.OpenElement(168, "td");
                            tabla.OpenComponent<Boton>(169);
                            tabla.AddAttribute(170, "Class", "btn btn-falcon-default btn-sm");
                            tabla.AddAttribute(171, "ButtonType", ButtonType.Button);
                            // Enabled only when an order is chosen for this invoice and no other
                            // link request is running.
                            tabla.AddAttribute(172, "Disabled", !PuedeVincularFactura(factura) || VinculandoFactura);
                            tabla.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VincularFactura(factura)));
                            tabla.AddAttribute(174, "ChildContent", (RenderFragment)(boton =>
                            {
                                Icono(boton, "fas fa-link fs--2 mr-1");
                                boton.AddContent(175, "Vincular y agregar");
                            }));
                            tabla.CloseComponent();
                            tabla.CloseElement();
                            tabla.CloseElement();
                        }
                        tabla.CloseElement();
                        tabla.CloseElement();
                        tabla.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
            }

            // Shows rejections from AgregarDocumento and the preselection message. Server errors
            // go through mostrarMensajes instead.
            if (!string.IsNullOrWhiteSpace(MensajeSeleccion))
            {
                builder.OpenComponent<Alerta>(180);
                builder.AddAttribute(181, "Class", "alert alert-danger");
                builder.AddAttribute(182, "ChildContent", (RenderFragment)(alerta => alerta.AddContent(183, MensajeSeleccion)));
                builder.CloseComponent();
            }

            // Documentos a pagar
            builder.OpenComponent<Card>(190);
            builder.AddAttribute(191, "Class", "card mb-3");
            builder.AddAttribute(192, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(193);
                tarjeta.AddAttribute(194, "Class", "card-header");
                tarjeta.AddAttribute(195, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(196, "div");
                    cabecera.AddAttribute(197, "class", "row justify-content-between");
                    cabecera.OpenElement(198, "div");
                    cabecera.AddAttribute(199, "class", "col-md-auto");
                    Titulo(cabecera, "Documentos a pagar");
                    cabecera.CloseElement();
                    cabecera.OpenElement(200, "div");
                    cabecera.AddAttribute(201, "class", "col-md-auto");
                    cabecera.OpenComponent<Enlace>(202);
                    cabecera.AddAttribute(203, "Class", "btn btn-sm btn-falcon-default");
                    cabecera.AddAttribute(204, "Href", "indice-cuponesdevolucion");
                    cabecera.AddAttribute(205, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(206, "Cupones")));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();

                tarjeta.OpenComponent<CardContenido>(207);
                tarjeta.AddAttribute(208, "Class", "card-body p-0");
                tarjeta.AddAttribute(209, "ChildContent", (RenderFragment)(tabla =>
                {
                    // With no lines, a hint is shown in place of the table.
                    if (DocumentosSeleccionados.Count == 0)
                    {
                        tabla.AddMarkupContent(210, "<div class=\"p-3 text-500 fs--1\">Agrega una orden o factura pendiente para capturar el pago.</div>");
                        return;
                    }

                    tabla.OpenElement(211, "div");
                    tabla.AddAttribute(212, "class", "table-responsive");
                    tabla.OpenElement(213, "table");
                    tabla.AddAttribute(214, "class", "table table-hover table-striped text-center mb-0");
                    tabla.AddMarkupContent(215, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Orden</th><th scope=\"col\">Factura</th><th scope=\"col\">Cliente</th><th scope=\"col\">Pendiente</th><th scope=\"col\">Importe a pagar</th><th scope=\"col\"></th></tr></thead>");
                    tabla.OpenElement(216, "tbody");
                    foreach (var seleccion in DocumentosSeleccionados)
                    {
                        tabla.OpenElement(217, "tr");
                        tabla.OpenElement(218, "td");
                        // Lines with OrdenId equal to Guid.Empty exist only as rebuilt deposits
                        // without an order in edit mode; they show a dash instead of a folio and a
                        // pending balance.
                        tabla.AddContent(219, seleccion.Documento.OrdenId == Guid.Empty ? "—" : seleccion.Documento.FolioOrden.ToString());
                        tabla.CloseElement();
                        tabla.OpenElement(220, "td");
                        tabla.AddContent(221, ObtenerFactura(seleccion.Documento));
                        tabla.CloseElement();
                        tabla.OpenElement(222, "td");
                        tabla.AddContent(223, seleccion.Documento.ClienteNombre);
                        tabla.CloseElement();
                        tabla.OpenElement(224, "td");
                        tabla.AddContent(225, seleccion.Documento.OrdenId == Guid.Empty ? "—" : seleccion.Documento.Pendiente.ToString("C", MonedaUs));
                        tabla.CloseElement();
                        tabla.OpenElement(226, "td");
                        // ValueChanged writes straight into this line's object and TotalAPagar
                        // follows on the next render. Amounts are checked only in GuardarPago.
                        tabla.OpenComponent<CampoNumero<decimal>>(227);
                        tabla.AddAttribute(228, "Value", seleccion.ImportePagado);
                        tabla.AddAttribute(229, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => seleccion.ImportePagado = valor));
                        tabla.CloseComponent();
                        tabla.CloseElement();
                        tabla.OpenElement(230, "td");
                        tabla.OpenComponent<Boton>(231);
                        tabla.AddAttribute(232, "Class", "btn btn-falcon-default btn-sm");
                        tabla.AddAttribute(233, "ButtonType", ButtonType.Button);
                        // Removes by object reference, so only this exact line goes, even if
                        // another line points to the same document.
                        tabla.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoverDocumento(seleccion)));
                        tabla.AddAttribute(235, "ChildContent", (RenderFragment)(boton => Icono(boton, "fas fa-times")));
                        tabla.CloseComponent();
                        tabla.CloseElement();
                        tabla.CloseElement();
                    }
                    tabla.CloseElement();
                    tabla.OpenElement(236, "tfoot");
                    tabla.AddAttribute(237, "class", "font-weight-semi-bold");
                    tabla.OpenElement(238, "tr");
                    // Spans the first four columns so that the total sits under "Importe a pagar".
                    tabla.AddMarkupContent(239, "<td colspan=\"4\" class=\"text-right\">Total a pagar</td>");
                    tabla.OpenElement(240, "td");
                    tabla.AddContent(241, TotalAPagar.ToString("C", MonedaUs));
                    tabla.CloseElement();
                    tabla.AddMarkupContent(242, "<td></td>");
                    tabla.CloseElement();
                    tabla.CloseElement();
                    tabla.CloseElement();
                    tabla.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Datos del deposito
            if (DocumentosSeleccionados.Count > 0)
            {
                builder.OpenComponent<Card>(250);
                builder.AddAttribute(251, "Class", "card mb-3");
                builder.AddAttribute(252, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(253);
                    tarjeta.AddAttribute(254, "Class", "card-header");
                    tarjeta.AddAttribute(255, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(256, "div");
                        cabecera.AddAttribute(257, "class", "row align-items-center");
                        cabecera.OpenElement(258, "div");
                        cabecera.AddAttribute(259, "class", "col");
                        Titulo(cabecera, "Datos del deposito");
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(260);
                    tarjeta.AddAttribute(261, "Class", "card-body bg-light border-top");
                    tarjeta.AddAttribute(262, "ChildContent", (RenderFragment)(formulario =>
                    {
                        formulario.OpenElement(263, "div");
                        formulario.AddAttribute(264, "class", "form-row");

                        formulario.OpenElement(265, "div");
                        formulario.AddAttribute(266, "class", "col-sm-3");
                        formulario.OpenElement(267, "div");
                        formulario.AddAttribute(268, "class", "form-group");
                        Etiqueta(formulario, "fechapago", "Fecha de Pago");
                        formulario.OpenElement(269, "input");
                        formulario.AddAttribute(270, "id", "fechapago");
                        formulario.AddAttribute(271, "type", "datetime-local");
                        formulario.AddAttribute(272, "class", "form-control form-control-sm");
                        formulario.AddAttribute(273, "step", "60");
                        formulario.AddAttribute(274, "value", FechaPagoInput);
                        // Both oninput and onchange parse the value, so FechaPago follows typing
                        // and picker choices alike; text that cannot be parsed sets it to null.
                        formulario.AddAttribute(275, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarFechaPagoInput));
                        formulario.AddAttribute(276, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarFechaPagoInput));
                        formulario.CloseElement();
                        formulario.CloseElement();
                        formulario.CloseElement();

                        formulario.OpenElement(277, "div");
                        formulario.AddAttribute(278, "class", "col-sm-3");
                        Etiqueta(formulario, "cuenta-bancaria", "Cuenta Bancaria");
                        formulario.OpenComponent<NEvaldas.Blazor.Select2.Select2<FmodelB.CuentasBancarias>>(279);
                        formulario.AddAttribute(280, "Placeholder", "Seleccionar");
                        formulario.AddAttribute(281, "Id", "simple-cuentacontable");
                        formulario.AddAttribute(282, "Data", ListaCuentasBancarias);
                        formulario.AddAttribute(283, "TextExpression", (Func<FmodelB.CuentasBancarias, string>)(item => item.Nombre));
                        formulario.AddAttribute(284, "ValueExpression", (Expression<Func<FmodelB.CuentasBancarias>>)(() => CuentaSeleccionada));
                        formulario.AddAttribute(285, "Value", CuentaSeleccionada);
                        // A new account goes through CargarCuentaBancaria, which also moves the
                        // bank and currency to match the account.
                        formulario.AddAttribute(286, "ValueChanged", EventCallback.Factory.Create<FmodelB.CuentasBancarias>(this, CargarCuentaBancaria));
                        formulario.CloseComponent();
                        formulario.CloseElement();

                        formulario.OpenElement(287, "div");
                        formulario.AddAttribute(288, "class", "col-sm-3");
                        Etiqueta(formulario, "banco", "Banco");
                        formulario.OpenComponent<NEvaldas.Blazor.Select2.Select2<FmodelB.Bancos>>(289);
                        formulario.AddAttribute(290, "Placeholder", "Seleccionar");
                        formulario.AddAttribute(291, "Id", "simple-banco");
                        formulario.AddAttribute(292, "Data", ListaBancos);
                        formulario.AddAttribute(293, "TextExpression", (Func<FmodelB.Bancos, string>)(item => item.Nombre));
                        formulario.AddAttribute(294, "Value", BancoSeleccionado);
                        formulario.AddAttribute(295, "ValueChanged", EventCallback.Factory.Create<FmodelB.Bancos>(this, valor => BancoSeleccionado = valor));
                        formulario.AddAttribute(296, "ValueExpression", (Expression<Func<FmodelB.Bancos>>)(() => BancoSeleccionado));
                        formulario.CloseComponent();
                        formulario.CloseElement();

                        formulario.OpenElement(297, "div");
                        formulario.AddAttribute(298, "class", "col-sm-3");
                        Etiqueta(formulario, "forma-pago", "Forma de Pago");
                        formulario.OpenComponent<NEvaldas.Blazor.Select2.Select2<FormadePago>>(299);
                        formulario.AddAttribute(300, "Placeholder", "Seleccionar");
                        formulario.AddAttribute(301, "Id", "simple-formapago");
                        formulario.AddAttribute(302, "Data", ListaFormadePago);
                        formulario.AddAttribute(303, "TextExpression", (Func<FormadePago, string>)(item => item.ClaveFormaPago));
                        formulario.AddAttribute(304, "Value", FormaPagoSeleccionada);
                        formulario.AddAttribute(305, "ValueChanged", EventCallback.Factory.Create<FormadePago>(this, valor => FormaPagoSeleccionada = valor));
                        formulario.AddAttribute(306, "ValueExpression", (Expression<Func<FormadePago>>)(() => FormaPagoSeleccionada));
                        formulario.CloseComponent();
                        formulario.CloseElement();

                        formulario.OpenElement(307, "div");
                        formulario.AddAttribute(308, "class", "col-sm-4");
                        Etiqueta(formulario, "modalidad-pago", "Modalidad de Pago");
                        formulario.OpenElement(309, "select");
                        formulario.AddAttribute(310, "class", "form-control form-control-sm");
                        formulario.AddAttribute(311, "value", BindConverter.FormatValue(ModalidadSeleccionada));
                        // The binder turns the chosen option's string back into a ModalidaddePago
                        // value. The options below list every enum member, using its name as both
                        // value and text.
                        formulario.AddAttribute(312, "onchange", EventCallback.Factory.CreateBinder<ModalidaddePago>(this, valor => ModalidadSeleccionada = valor, ModalidadSeleccionada));
                        formulario.SetUpdatesAttributeName("value");
                        foreach (object modalidad in System.Enum.GetValues(typeof(ModalidaddePago)))
                        {
                            formulario.OpenElement(313, "option");
                            formulario.AddAttribute(314, "value", modalidad);
                            formulario.AddContent(315, modalidad);
                            formulario.CloseElement();
                        }
                        formulario.CloseElement();
                        formulario.CloseElement();

                        formulario.OpenElement(316, "div");
                        formulario.AddAttribute(317, "class", "col-sm-4");
                        Etiqueta(formulario, "tipo-cambio", "Moneda");
                        formulario.OpenComponent<NEvaldas.Blazor.Select2.Select2<Moneda>>(318);
                        formulario.AddAttribute(319, "Placeholder", "Seleccionar");
                        formulario.AddAttribute(320, "Id", "simple-tipodecambio");
                        formulario.AddAttribute(321, "Data", ListaMonedas);
                        formulario.AddAttribute(322, "TextExpression", (Func<Moneda, string>)(item => item.NombreMoneda));
                        formulario.AddAttribute(323, "Value", MonedaSeleccionada);
                        formulario.AddAttribute(324, "ValueChanged", EventCallback.Factory.Create<Moneda>(this, valor => MonedaSeleccionada = valor));
                        formulario.AddAttribute(325, "ValueExpression", (Expression<Func<Moneda>>)(() => MonedaSeleccionada));
                        formulario.CloseComponent();
                        formulario.CloseElement();

                        formulario.OpenElement(326, "div");
                        formulario.AddAttribute(327, "class", "col-sm-4");
                        formulario.OpenElement(328, "div");
                        formulario.AddAttribute(329, "class", "form-group");
                        Etiqueta(formulario, "comentarios", "Comentarios");
                        formulario.OpenComponent<CampoTexto<string>>(330);
                        formulario.AddAttribute(331, "Id", "comentarios");
                        formulario.AddAttribute(332, "Rows", 2);
                        formulario.AddAttribute(333, "Value", Comentarios);
                        formulario.AddAttribute(334, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Comentarios = valor));
                        formulario.CloseComponent();
                        formulario.CloseElement();
                        formulario.CloseElement();

                        formulario.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardAcciones>(335);
                    tarjeta.AddAttribute(336, "Class", "card-footer border-top text-right");
                    tarjeta.AddAttribute(337, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Boton>(338);
                        acciones.AddAttribute(339, "Class", "btn btn-falcon-default btn-sm mr-2");
                        // Runs GuardarPago, which checks the lines and deposit fields before
                        // sending anything.
                        acciones.AddAttribute(340, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarPago));
                        acciones.AddAttribute(341, "Disabled", Guardando);
                        acciones.AddAttribute(342, "ChildContent", (RenderFragment)(boton =>
                        {
                            Icono(boton, "fas fa-check fs--2 mr-1");
                            boton.AddContent(343, Guardando ? "Guardando..." : "Guardar");
                        }));
                        acciones.CloseComponent();
                    }));
                    tarjeta.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Catalogs load first because all three paths look up customers, accounts, banks, payment
        /// forms and currencies in those lists. Exactly one path runs, with PagoId taking
        /// precedence over OrdenId.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await CargarCatalogos();

            if (PagoId.HasValue)
            {
                await CargarPagoExistente(PagoId.Value);
            }
            else if (OrdenId.HasValue)
            {
                await PreseleccionarOrden(OrdenId.Value);
            }
            else
            {
                await CargarDocumentosPendientes();
            }
        }

        /// <summary>
        /// Loads all pending documents without filters to find the order's customer, then selects
        /// that customer and reloads both lists filtered by that customer. It then adds every
        /// pending document of the order; an order can appear more than once, once for each
        /// invoice-link pair.
        /// </summary>
        private async Task PreseleccionarOrden(Guid ordenId)
        {
            await CargarDocumentosPendientes();

            // Casting to Guid? makes FirstOrDefault return null rather than Guid.Empty when the
            // order is not pending.
            var clienteIdOrden = DocumentosPendientes
                .Where(x => x.OrdenId == ordenId)
                .Select(x => (Guid?)x.ClienteId)
                .FirstOrDefault();

            if (!clienteIdOrden.HasValue)
            {
                // With no pending row for the order, nothing is preselected and the page stays on
                // the unfiltered list with this alert.
                MensajeSeleccion = "La orden no tiene saldo pendiente o ya fue saldada.";
                return;
            }

            // Null if the customer is missing from the catalog; the next search then runs without
            // a customer filter.
            ClienteSeleccionado = ListaClientes.FirstOrDefault(x => x.ClienteId == clienteIdOrden.Value);
            await BuscarDocumentos();

            foreach (var documento in DocumentosPendientes.Where(x => x.OrdenId == ordenId).ToList())
            {
                AgregarDocumento(documento);
            }
        }

        /// <summary>
        /// Rebuilds the page state from a saved payment. Deposit fields are looked up by id in the
        /// catalogs, and each saved detail becomes a line: matched to a pending document where
        /// possible, otherwise rebuilt from the detail itself.
        /// </summary>
        private async Task CargarPagoExistente(Guid pagoId)
        {
            var response = await repositorio.Get<Pago>($"api/Pagos/{pagoId}");

            // A failed load shows the server body as an error and leaves the page with defaults
            // and no lines or pending list.
            if (response.Error)
            {
                var mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                return;
            }

            var pago = response.Response;
            if (pago == null) return;

            // A saved payment without a date falls back to the current time.
            FechaPago = pago.FechaPago ?? DateTime.Now;
            ModalidadSeleccionada = pago.ModalidaddePago;
            Comentarios = pago.Comentarios;

            // These assignments run after the defaults were applied, so saved values replace them.
            // An id not found in a catalog leaves the field null, even over a default.
            ClienteSeleccionado = ListaClientes.FirstOrDefault(x => x.ClienteId == pago.ClienteId);
            CuentaSeleccionada = pago.CuentasBancariasId.HasValue
                ? ListaCuentasBancarias.FirstOrDefault(x => x.CuentasBancariasId == pago.CuentasBancariasId.Value)
                : null;
            BancoSeleccionado = pago.BancosId.HasValue
                ? ListaBancos.FirstOrDefault(x => x.BancosId == pago.BancosId.Value)
                : null;
            FormaPagoSeleccionada = pago.FormadePagoId.HasValue
                ? ListaFormadePago.FirstOrDefault(x => x.FormadePagoId == pago.FormadePagoId.Value)
                : null;
            MonedaSeleccionada = pago.MonedaId.HasValue
                ? ListaMonedas.FirstOrDefault(x => x.MonedaId == pago.MonedaId.Value)
                : null;

            // Runs with ClienteSeleccionado already set, so the list is limited to that customer,
            // and with the excludePagoId filter added from PagoId. Unlinked invoices are not
            // loaded on this path.
            await CargarDocumentosPendientes();

            foreach (var detalle in pago.DetalledePagos ?? new List<FmodelO.DetallePago>())
            {
                // A saved detail matches a pending document only when both the order id and the
                // invoice-link id are equal.
                var documento = DocumentosPendientes.FirstOrDefault(x =>
                    x.OrdenId == detalle.OrdenId &&
                    x.FacturaOrdenId == detalle.FacturaOrdenId);

                if (documento == null)
                {
                    // A detail with no order becomes a standalone deposit line: Total and
                    // Pendiente equal the paid amount, Pagado is 0 and FolioOrden is 0.
                    // GuardarPago skips the pending-balance check for these lines.
                    if (!detalle.OrdenId.HasValue || detalle.OrdenId.Value == Guid.Empty)
                    {
                        DocumentosSeleccionados.Add(new DocumentoSeleccionado
                        {
                            Documento = new DocumentoPendientePagoDTO
                            {
                                OrdenId = Guid.Empty,
                                ClienteId = pago.ClienteId,
                                ClienteNombre = pago.Cliente?.Nombre,
                                Total = detalle.ImportePagado,
                                Pagado = 0,
                                Pendiente = detalle.ImportePagado,
                                FolioOrden = 0,
                                FacturaFolio = "(depósito sin orden)"
                            },
                            ImportePagado = detalle.ImportePagado
                        });
                    }
                    else if (detalle.Orden != null)
                    {
                        // A detail whose order is no longer pending is rebuilt from its loaded
                        // Orden. For example, a total of 1000 with 400 paid gives Pagado 600 and
                        // Pendiente 400, so saving the same amount passes the balance check. A
                        // detail with an order id but no Orden loaded produces no line.
                        var totalDocumento = detalle.TotalDocumento ?? Convert.ToDecimal(detalle.Orden.Total);
                        DocumentosSeleccionados.Add(new DocumentoSeleccionado
                        {
                            Documento = new DocumentoPendientePagoDTO
                            {
                                OrdenId = detalle.OrdenId.Value,
                                FacturaOrdenId = detalle.FacturaOrdenId,
                                FacturaId = detalle.FacturaOrden?.FacturaId ?? detalle.Orden.FacturaId,
                                FolioOrden = detalle.Orden.FolioOrden,
                                FacturaFolio = detalle.Orden.FacturaFolio,
                                ClienteId = pago.ClienteId,
                                ClienteNombre = pago.Cliente?.Nombre,
                                Total = totalDocumento,
                                Pagado = Math.Max(0, totalDocumento - detalle.ImportePagado),
                                Pendiente = detalle.ImportePagado
                            },
                            ImportePagado = detalle.ImportePagado
                        });
                    }
                    continue;
                }

                // Raises the pending balance to at least the saved amount so the line can be saved
                // again unchanged. For example, pending 100 with a saved 250 becomes pending 250;
                // the object is shared, so the pending table shows 250 as well.
                if (detalle.ImportePagado > documento.Pendiente)
                {
                    documento.Pendiente = detalle.ImportePagado;
                }

                DocumentosSeleccionados.Add(new DocumentoSeleccionado
                {
                    Documento = documento,
                    ImportePagado = detalle.ImportePagado
                });
            }
        }

        /// <summary>
        /// Tries the three exact layouts first, then a general invariant-culture parse. It returns
        /// null for blank text or when both attempts fail.
        /// </summary>
        private static DateTime? ParseFechaPagoInput(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return null;
            }

            if (DateTime.TryParseExact(valor, FechaPagoInputFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            {
                return fecha;
            }

            return DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha)
                ? fecha
                : null;
        }

        /// <summary>
        /// Keeps FechaPago in step with the input's raw string. A null event value is treated as
        /// blank and clears the date.
        /// </summary>
        private void ActualizarFechaPagoInput(ChangeEventArgs args)
        {
            FechaPago = ParseFechaPagoInput(args.Value?.ToString());
        }

        /// <summary>
        /// Starts the five catalog requests together and waits for all of them. Each list is
        /// replaced only on success with a non-null body, and a failed catalog stays empty without
        /// any message. Defaults are applied last because they search these lists.
        /// </summary>
        private async Task CargarCatalogos()
        {
            var taskClientes = repositorio.Get<List<Cliente>>("api/Cliente");
            var taskBancos = repositorio.Get<List<FmodelB.Bancos>>("api/Bancos");
            var taskCuentas = repositorio.Get<List<FmodelB.CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
            var taskFormas = repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");
            var taskMonedas = repositorio.Get<List<Moneda>>("api/Sat/Moneda");

            await Task.WhenAll(taskClientes, taskBancos, taskCuentas, taskFormas, taskMonedas);

            // The task has already finished after WhenAll, so this await only reads its result.
            var respClientes = await taskClientes;
            if (!respClientes.Error && respClientes.Response != null)
            {
                ListaClientes = respClientes.Response;
            }

            var respBancos = await taskBancos;
            if (!respBancos.Error && respBancos.Response != null)
            {
                ListaBancos = respBancos.Response;
            }

            var respCuentas = await taskCuentas;
            if (!respCuentas.Error && respCuentas.Response != null)
            {
                ListaCuentasBancarias = respCuentas.Response;
            }

            var respFormas = await taskFormas;
            if (!respFormas.Error && respFormas.Response != null)
            {
                ListaFormadePago = respFormas.Response;
            }

            var respMonedas = await taskMonedas;
            if (!respMonedas.Error && respMonedas.Response != null)
            {
                ListaMonedas = respMonedas.Response;
            }

            AplicarValoresPredeterminadosPago();
        }

        /// <summary>
        /// Each default uses ??= and fills a field only while it is null. For the payment form, a
        /// key matching "03" is tried first, then a description containing either listed spelling.
        /// </summary>
        private void AplicarValoresPredeterminadosPago()
        {
            FormaPagoSeleccionada ??= ListaFormadePago.FirstOrDefault(x => ClaveFormaPagoCoincide(x.ClaveFormaPago, "03"))
                ?? ListaFormadePago.FirstOrDefault(x =>
                    ContieneTexto(x.Descripcion, "transferencia") ||
                    ContieneTexto(x.Descripcion, "trasferencia"));

            // Preferred bank, found by a text match on its name or legal name. It is used both to
            // pick the default account and as the bank fallback.
            var bancoBanorte = ListaBancos.FirstOrDefault(x =>
                ContieneTexto(x.Nombre, "banorte") ||
                ContieneTexto(x.Razon_Social, "banorte"));
            // Picks a debit-card account at the preferred bank, otherwise any debit-card account,
            // otherwise null.
            var cuentaPredeterminada = ListaCuentasBancarias.FirstOrDefault(x =>
                         EsCuentaTarjetaDebito(x) &&
                         bancoBanorte != null &&
                         x.BancosId == bancoBanorte.BancosId)
                     ?? ListaCuentasBancarias.FirstOrDefault(EsCuentaTarjetaDebito);

            CuentaSeleccionada ??= cuentaPredeterminada;
            // The bank follows the chosen account's BancosId. Without an account, or when that
            // bank is missing from the list, it falls back to the preferred bank.
            BancoSeleccionado ??= CuentaSeleccionada == null
                ? bancoBanorte
                : ListaBancos.FirstOrDefault(x => x.BancosId == CuentaSeleccionada.BancosId) ?? bancoBanorte;
            // Currency is matched by the code "MXN" in name or description, otherwise by a name
            // containing "peso" together with a description containing "mexic".
            MonedaSeleccionada ??= ListaMonedas.FirstOrDefault(x => MonedaCoincide(x, "MXN"))
                ?? ListaMonedas.FirstOrDefault(x =>
                    ContieneTexto(x.NombreMoneda, "peso") &&
                    ContieneTexto(x.Descripcion, "mexic"));
        }

        /// <summary>
        /// Trimmed, case-insensitive equality against either the name or the description; a null
        /// currency or null field simply does not match.
        /// </summary>
        private static bool MonedaCoincide(Moneda moneda, string clave)
        {
            return string.Equals(moneda?.NombreMoneda?.Trim(), clave, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(moneda?.Descripcion?.Trim(), clave, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Both words may appear anywhere in the account name. ContieneTexto ignores accents, so
        /// "Tarjeta de Débito" matches.
        /// </summary>
        private static bool EsCuentaTarjetaDebito(FmodelB.CuentasBancarias cuenta)
        {
            return ContieneTexto(cuenta?.Nombre, "tarjeta") &&
                   ContieneTexto(cuenta?.Nombre, "debito");
        }

        /// <summary>
        /// Matches the key exactly, or the key followed by "-" or a space. With "03", the values
        /// "03", "03-A" and "03 A" match and "030" does not. A null key never matches.
        /// </summary>
        private static bool ClaveFormaPagoCoincide(string claveFormaPago, string clave)
        {
            var clavePedimento = claveFormaPago?.Trim();
            return string.Equals(clavePedimento, clave, StringComparison.OrdinalIgnoreCase) ||
                   (clavePedimento?.StartsWith(clave + "-", StringComparison.OrdinalIgnoreCase) ?? false) ||
                   (clavePedimento?.StartsWith(clave + " ", StringComparison.OrdinalIgnoreCase) ?? false);
        }

        /// <summary>
        /// Culture-invariant substring search that ignores case and non-spacing marks, so "Débito"
        /// contains "debito". It returns false when either side is null or blank.
        /// </summary>
        private static bool ContieneTexto(string texto, string busqueda)
        {
            return !string.IsNullOrWhiteSpace(texto) &&
                   !string.IsNullOrWhiteSpace(busqueda) &&
                   CultureInfo.InvariantCulture.CompareInfo
                       .IndexOf(texto, busqueda, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        }

        /// <summary>
        /// Builds the query from the selected customer, the trimmed search text and PagoId. For
        /// example, a customer plus the search "A 12" gives
        /// documentos-pendientes?clienteId=…&amp;buscar=A%2012. Any previous alert is cleared
        /// first.
        /// </summary>
        private async Task CargarDocumentosPendientes()
        {
            CargandoDocumentos = true;
            MensajeSeleccion = "";

            var filtros = new List<string>();

            if (ClienteSeleccionado != null)
            {
                filtros.Add($"clienteId={ClienteSeleccionado.ClienteId}");
            }

            if (!string.IsNullOrWhiteSpace(busquedaDocumentos))
            {
                filtros.Add("buscar=" + Uri.EscapeDataString(busquedaDocumentos.Trim()));
            }

            if (PagoId.HasValue)
            {
                filtros.Add($"excludePagoId={PagoId.Value}");
            }

            var url = "api/Pagos/documentos-pendientes";
            if (filtros.Any())
            {
                url += "?" + string.Join("&", filtros);
            }

            var response = await repositorio.Get<List<DocumentoPendientePagoDTO>>(url);

            // On failure the error is shown and the list is emptied, so the table shows its
            // empty-filter message rather than stale rows.
            if (response.Error)
            {
                var mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                DocumentosPendientes = new List<DocumentoPendientePagoDTO>();
            }
            else
            {
                DocumentosPendientes = response.Response ?? new List<DocumentoPendientePagoDTO>();
            }

            CargandoDocumentos = false;
        }

        /// <summary>
        /// Without a customer it clears both the list and the order choices and makes no request.
        /// With a customer it always sends clienteId and adds buscar only when there is search
        /// text.
        /// </summary>
        private async Task CargarFacturasSinRelacion()
        {
            if (ClienteSeleccionado == null)
            {
                FacturasSinRelacion = new List<FacturaSinRelacionPagoDTO>();
                OrdenesParaVincular.Clear();
                return;
            }

            CargandoFacturasSinRelacion = true;

            var filtros = new List<string>
            {
                $"clienteId={ClienteSeleccionado.ClienteId}"
            };

            if (!string.IsNullOrWhiteSpace(busquedaDocumentos))
            {
                filtros.Add("buscar=" + Uri.EscapeDataString(busquedaDocumentos.Trim()));
            }

            var url = "api/Pagos/facturas-sin-relacion?" + string.Join("&", filtros);
            var response = await repositorio.Get<List<FacturaSinRelacionPagoDTO>>(url);

            if (response.Error)
            {
                var mensajeError = await response.GetBody();
                await mostrarMensajes.MostrarMensajeError(mensajeError);
                FacturasSinRelacion = new List<FacturaSinRelacionPagoDTO>();
            }
            else
            {
                // Choices are synchronized only after a successful load; after a failure the map
                // keeps its old entries until the next success or until the customer is cleared.
                FacturasSinRelacion = response.Response ?? new List<FacturaSinRelacionPagoDTO>();
                SincronizarOrdenesParaVincular();
            }

            CargandoFacturasSinRelacion = false;
        }

        /// <summary>
        /// Removes choices for invoices no longer listed, then preselects the only candidate order
        /// for each invoice that has no entry yet. Existing entries keep the user's choice, null
        /// included. Candidates come from DocumentosPendientes, so that list must be loaded first.
        /// </summary>
        private void SincronizarOrdenesParaVincular()
        {
            var facturasActuales = FacturasSinRelacion.Select(x => x.FacturaId).ToHashSet();

            foreach (var facturaId in OrdenesParaVincular.Keys.Where(x => !facturasActuales.Contains(x)).ToList())
            {
                OrdenesParaVincular.Remove(facturaId);
            }

            foreach (var factura in FacturasSinRelacion)
            {
                if (!OrdenesParaVincular.ContainsKey(factura.FacturaId))
                {
                    var ordenesCoincidentes = ObtenerOrdenesParaFactura(factura);
                    // An entry is preselected only when exactly one order matches; with several,
                    // the user has to choose.
                    if (ordenesCoincidentes.Count == 1)
                    {
                        OrdenesParaVincular[factura.FacturaId] = ordenesCoincidentes[0].OrdenId;
                    }
                }
            }
        }

        /// <summary>
        /// Pending documents load before invoices because candidate orders for linking are derived
        /// from them.
        /// </summary>
        private async Task BuscarDocumentos()
        {
            await CargarDocumentosPendientes();
            await CargarFacturasSinRelacion();
        }

        /// <summary>
        /// Handles the customer selector: stores the new customer, which may be null, and reloads
        /// both lists under that filter.
        /// </summary>
        private async Task CargarCliente(Cliente cliente)
        {
            ClienteSeleccionado = cliente;
            await BuscarDocumentos();
        }

        /// <summary>
        /// The bank and currency follow the account when their ids are found in the catalogs;
        /// otherwise the previous choice is kept. A null account clears only the account.
        /// </summary>
        private async Task CargarCuentaBancaria(FmodelB.CuentasBancarias cuenta)
        {
            CuentaSeleccionada = cuenta;
            BancoSeleccionado = ListaBancos.FirstOrDefault(x => x.BancosId == cuenta?.BancosId) ?? BancoSeleccionado;
            MonedaSeleccionada = ListaMonedas.FirstOrDefault(x => x.MonedaId == cuenta?.MonedaId) ?? MonedaSeleccionada;
            // No awaited work; the completed task only satisfies the async signature.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Clears the customer and the search text, then reloads. With no customer, the
        /// unlinked-invoices list and order choices are emptied.
        /// </summary>
        private async Task LimpiarFiltro()
        {
            ClienteSeleccionado = null;
            busquedaDocumentos = "";
            await BuscarDocumentos();
        }

        /// <summary>
        /// Only the Enter key triggers a search; other keys pass through to the input.
        /// </summary>
        private async Task BuscarKeyPress(KeyboardEventArgs e)
        {
            if (e.Key == "Enter")
            {
                await BuscarDocumentos();
            }
        }

        /// <summary>
        /// A document's identity is the OrdenId and FacturaOrdenId pair, so the same order with and
        /// without an invoice link counts as two documents.
        /// </summary>
        private bool DocumentoYaSeleccionado(DocumentoPendientePagoDTO documento)
        {
            return DocumentosSeleccionados.Any(x =>
                x.Documento.OrdenId == documento.OrdenId &&
                x.Documento.FacturaOrdenId == documento.FacturaOrdenId);
        }

        /// <summary>
        /// Rejects duplicates and any document from a different customer than the lines already
        /// present, setting the alert message in both cases. Otherwise it adds the document with
        /// its whole pending balance as the amount and clears the alert.
        /// </summary>
        private void AgregarDocumento(DocumentoPendientePagoDTO documento)
        {
            if (DocumentoYaSeleccionado(documento))
            {
                MensajeSeleccion = "Ese documento ya esta seleccionado";
                return;
            }

            // The first line fixes the customer of the payment; every later document must share
            // its ClienteId.
            if (DocumentosSeleccionados.Any() && DocumentosSeleccionados.Any(x => x.Documento.ClienteId != documento.ClienteId))
            {
                MensajeSeleccion = "El pago solo puede incluir documentos del mismo cliente";
                return;
            }

            // Fills the customer only when none is selected. A customer chosen earlier is not
            // replaced.
            ClienteSeleccionado ??= ListaClientes.FirstOrDefault(x => x.ClienteId == documento.ClienteId);
            DocumentosSeleccionados.Add(new DocumentoSeleccionado
            {
                Documento = documento,
                ImportePagado = documento.Pendiente
            });
            MensajeSeleccion = "";
        }

        private void RemoverDocumento(DocumentoSeleccionado seleccion)
        {
            DocumentosSeleccionados.Remove(seleccion);
        }

        /// <summary>
        /// Candidate orders for an invoice: pending documents of the same customer that have no
        /// invoice link yet, ordered by folio.
        /// </summary>
        private List<DocumentoPendientePagoDTO> ObtenerOrdenesParaFactura(FacturaSinRelacionPagoDTO factura)
        {
            return DocumentosPendientes
                .Where(x => x.ClienteId == factura.ClienteId)
                .Where(x => !x.FacturaOrdenId.HasValue)
                .OrderBy(x => x.FolioOrden)
                .ToList();
        }

        /// <summary>
        /// Returns the stored order id as a string for the select's value, or an empty string for
        /// no entry or a null entry.
        /// </summary>
        private string ObtenerOrdenSeleccionada(FacturaSinRelacionPagoDTO factura)
        {
            return OrdenesParaVincular.TryGetValue(factura.FacturaId, out var ordenId) && ordenId.HasValue
                ? ordenId.Value.ToString()
                : "";
        }

        /// <summary>
        /// Any value that is not a Guid, including the placeholder's empty value, stores null.
        /// </summary>
        private void CambiarOrdenFactura(FacturaSinRelacionPagoDTO factura, string ordenId)
        {
            OrdenesParaVincular[factura.FacturaId] = Guid.TryParse(ordenId, out var idOrden)
                ? idOrden
                : null;
        }

        /// <summary>
        /// True only when the invoice has a non-null order chosen; the link button is enabled from
        /// this.
        /// </summary>
        private bool PuedeVincularFactura(FacturaSinRelacionPagoDTO factura)
        {
            return OrdenesParaVincular.TryGetValue(factura.FacturaId, out var ordenId) && ordenId.HasValue;
        }

        /// <summary>
        /// Checks again that an order is chosen, then posts the invoice and order pair with a fixed
        /// comment. On success it swaps the unlinked order line for the returned linked document.
        /// The try/finally resets the in-flight flag even when an early return or exception leaves
        /// the method.
        /// </summary>
        private async Task VincularFactura(FacturaSinRelacionPagoDTO factura)
        {
            if (!OrdenesParaVincular.TryGetValue(factura.FacturaId, out var ordenId) || !ordenId.HasValue)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la orden para vincular la factura");
                return;
            }

            VinculandoFactura = true;

            try
            {
                var request = new VincularFacturaOrdenDTO
                {
                    FacturaId = factura.FacturaId,
                    OrdenId = ordenId.Value,
                    Comentarios = "Vinculada desde captura de pagos"
                };

                var response = await repositorio.Post<VincularFacturaOrdenDTO, DocumentoPendientePagoDTO>(
                    "api/Pagos/vincular-factura-orden",
                    request);

                // On a server error the message is shown and nothing changes locally.
                if (response.Error)
                {
                    var mensajeError = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                    return;
                }

                if (response.Response != null)
                {
                    // Drops any line for this order that had no invoice link, so the order is not
                    // paid twice once it comes back linked to the invoice.
                    DocumentosSeleccionados.RemoveAll(x =>
                        x.Documento.OrdenId == response.Response.OrdenId &&
                        !x.Documento.FacturaOrdenId.HasValue);

                    // Recargar documentos pendientes para que la orden vinculada
                    // tenga FacturaOrdenId actualizado.
                    await CargarDocumentosPendientes();

                    // The invoice is removed locally instead of reloading the unlinked list, and
                    // its order choice is discarded with it.
                    FacturasSinRelacion.Remove(factura);
                    OrdenesParaVincular.Remove(factura.FacturaId);
                    // Goes through the usual checks, so a customer mismatch leaves the returned
                    // document out and shows the alert.
                    AgregarDocumento(response.Response);
                }
            }
            finally
            {
                VinculandoFactura = false;
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure: at least one line, every amount above
        /// zero, no amount above its pending balance, account, payment form and currency chosen,
        /// and a date set. Only then is the DTO built and sent.
        /// </summary>
        private async Task GuardarPago()
        {
            if (!DocumentosSeleccionados.Any())
            {
                await mostrarMensajes.MostrarMensajeError("Agrega al menos un documento al pago");
                return;
            }

            if (DocumentosSeleccionados.Any(x => x.ImportePagado <= 0))
            {
                await mostrarMensajes.MostrarMensajeError("Cada importe debe ser mayor a cero");
                return;
            }

            // Allows one cent of tolerance: with pending 100.00, an amount of 100.01 passes and
            // 100.02 is rejected. Lines without an order are not checked.
            if (DocumentosSeleccionados.Any(x => x.Documento.OrdenId != Guid.Empty && x.ImportePagado > x.Documento.Pendiente + 0.01m))
            {
                await mostrarMensajes.MostrarMensajeError("Hay un importe mayor al saldo pendiente");
                return;
            }

            if (CuentaSeleccionada == null || FormaPagoSeleccionada == null || MonedaSeleccionada == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona cuenta bancaria, forma de pago y moneda");
                return;
            }

            if (!FechaPago.HasValue)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona la fecha de pago");
                return;
            }

            Guardando = true;

            // All lines share one customer because of AgregarDocumento, so the first line's
            // customer stands for the payment.
            var clienteId = DocumentosSeleccionados.First().Documento.ClienteId;

            var pagoDto = new CrearPagoDTO
            {
                ClienteId = clienteId,
                FechaPago = FechaPago.Value,
                BancosId = BancoSeleccionado?.BancosId ?? CuentaSeleccionada.BancosId,
                CuentasBancariasId = CuentaSeleccionada.CuentasBancariasId,
                FormadePagoId = FormaPagoSeleccionada.FormadePagoId,
                MonedaId = MonedaSeleccionada.MonedaId,
                ModalidaddePago = ModalidadSeleccionada,
                Comentarios = Comentarios,
                Detalles = DocumentosSeleccionados.Select(x => new CrearDetallePagoDTO
                {
                    OrdenId = x.Documento.OrdenId,
                    FacturaOrdenId = x.Documento.FacturaOrdenId,
                    ImportePagado = x.ImportePagado
                }).ToList()
            };

            // Edit mode updates the payment and returns to its detail page; otherwise the create
            // call returns the new payment's Guid, which becomes the target of navigation.
            if (PagoId.HasValue)
            {
                var response = await repositorio.Put($"api/Pagos/actualizar/{PagoId.Value}", pagoDto);
                if (response.Error)
                {
                    var mensajeError = await response.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Pago Actualizado");
                    navigationManager.NavigateTo($"/detalles-pago/{PagoId.Value}");
                }
            }
            else
            {
                var httpResponse = await repositorio.Post<CrearPagoDTO, Guid>("api/Pagos/crear", pagoDto);
                if (httpResponse.Error)
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
                else
                {
                    await mostrarMensajes.MostrarMensajeExitoso("Pago Guardado");
                    navigationManager.NavigateTo($"/detalles-pago/{httpResponse.Response}");
                }
            }

            // Reset after either outcome so the button works again after an error; after success,
            // navigation has already been requested.
            Guardando = false;
        }

        /// <summary>
        /// The label is the invoice folio when present, otherwise the FacturaId, otherwise "Sin
        /// factura".
        /// </summary>
        private static string ObtenerFactura(DocumentoPendientePagoDTO documento)
        {
            if (!string.IsNullOrWhiteSpace(documento.FacturaFolio))
                return documento.FacturaFolio;

            return documento.FacturaId?.ToString() ?? "Sin factura";
        }

        /// <summary>
        /// Joins series and folio when both exist, otherwise shows the folio alone, otherwise the
        /// FacturaId. For example, series "A" and folio "120" give "A-120".
        /// </summary>
        private static string ObtenerFactura(FacturaSinRelacionPagoDTO factura)
        {
            if (!string.IsNullOrWhiteSpace(factura.Serie) && !string.IsNullOrWhiteSpace(factura.Folio))
                return $"{factura.Serie}-{factura.Folio}";

            return string.IsNullOrWhiteSpace(factura.Folio) ? factura.FacturaId.ToString() : factura.Folio;
        }
    }
}
