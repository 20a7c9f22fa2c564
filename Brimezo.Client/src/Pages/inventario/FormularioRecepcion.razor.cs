/*
 * Renders a two-card goods-receipt form and posts it as one CrearRecepcionDTO to the inventory
 * receipts endpoint. On init it loads suppliers, containers and storable products in parallel. It
 * then reads optional query parameters that link the receipt to an import package or purchase
 * order and preset the supplier and comment. BuildRenderTree lays out the cards by hand and
 * delegates the general-data fields, the products header and the line table to three fragment
 * methods, which read and write the component's own properties through change callbacks. Each
 * product line is a LineaForm kept in Lineas, and Guardar validates the whole form before mapping
 * the lines into the request and navigating away on success.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.WebUtilities;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Inventario;
using Card = Brimezo.Client.BrimezoBlazor.Componentes.Card.Card;
using Boton = Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton;
using Icono = Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// Only users in the admin role can reach this page; the route has no path parameters, so any
    /// prefill arrives as query-string values read in OnInitializedAsync.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/formulario-recepcion")]
    public class FormularioRecepcion : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private Brimezo.Client.Helpers.IMostrarMensaje mostrarMensajes { get; set; } = null!;
        /// <summary>
        /// All loading and the final save go through this repository; its results expose Error and
        /// Response, and GetBody for the failure text.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Holds only clients tagged as suppliers, filtered after the full client list loads; stays
        /// empty when that request fails, leaving the select with no options.
        /// </summary>
        private List<Cliente> ListaProveedores { get; set; } = new();
        /// <summary>
        /// Filled once on init; an empty list means the destination select offers nothing and
        /// Guardar can never pass its first check.
        /// </summary>
        private List<Contenedor> ListaContenedores { get; set; } = new();
        /// <summary>
        /// Storable products only, as requested by the soloAlmacenables flag; every line's select
        /// shares this one list.
        /// </summary>
        private List<ProductoLiteDTO> ListaProductos { get; set; } = new();

        /// <summary>
        /// Optional: Guardar never requires it and sends a null supplier id when none is picked.
        /// </summary>
        private Cliente? ProveedorSeleccionado { get; set; }
        /// <summary>
        /// Required before saving; Guardar stops with a message while it is null.
        /// </summary>
        private Contenedor? ContenedorSeleccionado { get; set; }
        /// <summary>
        /// Starts at the moment the component is created and can only be replaced by a parseable
        /// value, never cleared.
        /// </summary>
        private DateTime Fecha { get; set; } = DateTime.Now;

        private string? FacturaFolio { get; set; }
        private DateTime? FacturaFecha { get; set; }
        /// <summary>
        /// Defaults to zero and is sent as typed; nothing compares it with the sum of the lines.
        /// </summary>
        private decimal FacturaTotal { get; set; }
        private string? Comentarios { get; set; }

        /// <summary>
        /// Rows render in list order, and each row's remove button deletes the exact instance
        /// captured for that row.
        /// </summary>
        private List<LineaForm> Lineas { get; set; } = new();
        /// <summary>
        /// True only while the save request is in flight; it disables the save button and switches
        /// its label.
        /// </summary>
        private bool Guardando;

        // Idempotencia: se genera una vez por sesión del formulario.
        private readonly Guid IdempotencyKey = Guid.NewGuid();
        /// <summary>
        /// Set only from the reciboPaqueteId query parameter and passed unchanged into the request;
        /// null when absent or not a valid GUID.
        /// </summary>
        private Guid? ReciboPaqueteId;
        /// <summary>
        /// Same handling for the ordenCompraId query parameter.
        /// </summary>
        private Guid? OrdenCompraId;

        /// <summary>
        /// Builds two cards: general receipt data first, then the product table with an add button
        /// in its header and the save button in its footer. Sequence numbers are grouped so each
        /// fragment method keeps its own range, for example 15–130 for the general data and 162–224
        /// for the lines. Blazor's diff pairs frames by these numbers, so a new frame needs an
        /// unused number that keeps source order.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenComponent<Texto>(6);
                    cabecera.AddComponentParameter(7, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(8, "Class", "mb-0");
                    cabecera.AddAttribute(9, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(10, "Recepción de mercancía")));
                    cabecera.CloseComponent();
                }));
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(11, "\n    ");
                tarjeta.OpenComponent<CardContenido>(12);
                tarjeta.AddComponentParameter(13, "Class", "card-body bg-light border-top");
                // Passed as a method group, so the fragment re-reads the current field values on
                // every render.
                tarjeta.AddAttribute(14, "ChildContent", (RenderFragment)RenderizarDatosGenerales);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(131, "\n\n");
            builder.OpenComponent<Card>(132);
            builder.AddComponentParameter(133, "Class", "card mb-3");
            builder.AddAttribute(134, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(135);
                tarjeta.AddComponentParameter(136, "Class", "card-header");
                tarjeta.AddAttribute(137, "ChildContent", (RenderFragment)RenderizarCabeceraProductos);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(158, "\n    ");
                tarjeta.OpenComponent<CardContenido>(159);
                tarjeta.AddComponentParameter(160, "Class", "card-body p-0");
                tarjeta.AddAttribute(161, "ChildContent", (RenderFragment)RenderizarLineas);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(225, "\n    ");
                tarjeta.OpenComponent<CardAcciones>(226);
                tarjeta.AddComponentParameter(227, "Class", "card-footer border-top text-right");
                tarjeta.AddAttribute(228, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(229);
                    acciones.AddComponentParameter(230, "Class", "btn btn-primary btn-sm");
                    // The callback awaits Guardar and re-renders when it first yields and when it
                    // ends, so the disabled state and label track Guardando for the duration of
                    // the request.
                    acciones.AddComponentParameter(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                    acciones.AddComponentParameter(232, "Disabled", Guardando);
                    acciones.AddAttribute(233, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenComponent<Icono>(234);
                        contenido.AddComponentParameter(235, "Icon", "fas fa-check fs--2 mr-1");
                        contenido.CloseComponent();
                        contenido.AddContent(236, Guardando ? "Guardando..." : "Guardar recepción");
                    }));
                    acciones.CloseComponent();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits a label tied to an input id and uses four sequence numbers starting at secuencia;
        /// callers step their next number by four, as in 21 for the supplier label followed by 25.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "for", para);
            builder.AddAttribute(secuencia + 2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(secuencia + 3, texto)));
            builder.CloseComponent();
        }

        private void RenderizarDatosGenerales(RenderTreeBuilder builder)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-row");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-sm-3");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "form-group");
            AgregarEtiqueta(builder, 21, "proveedor", "Proveedor");
            builder.AddMarkupContent(25, "\n                    ");
            // Value, ValueChanged and ValueExpression are supplied together; the callback stores
            // the chosen supplier, which is what Guardar later reads.
            builder.OpenComponent<Select2<Cliente>>(26);
            builder.AddComponentParameter(27, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(28, "Id", "select-proveedor");
            builder.AddComponentParameter(29, "Data", ListaProveedores);
            builder.AddComponentParameter(30, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
            builder.AddComponentParameter(31, "ValueExpression", (Expression<Func<Cliente?>>)(() => ProveedorSeleccionado));
            builder.AddComponentParameter(32, "Value", ProveedorSeleccionado);
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, (Cliente item) => { ProveedorSeleccionado = item; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(34, "\n            ");
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-sm-3");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-group");
            AgregarEtiqueta(builder, 39, "contenedor", "Contenedor destino");
            builder.AddMarkupContent(43, "\n                    ");
            builder.OpenComponent<Select2<Contenedor>>(44);
            builder.AddComponentParameter(45, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(46, "Id", "select-contenedor");
            builder.AddComponentParameter(47, "Data", ListaContenedores);
            // Options are labelled by NombreContenedor, which prefixes the warehouse name when
            // there is one.
            builder.AddComponentParameter(48, "TextExpression", new Func<Contenedor, string>(item => NombreContenedor(item)));
            builder.AddComponentParameter(49, "ValueExpression", (Expression<Func<Contenedor?>>)(() => ContenedorSeleccionado));
            builder.AddComponentParameter(50, "Value", ContenedorSeleccionado);
            builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<Contenedor>(this, (Contenedor item) => { ContenedorSeleccionado = item; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(52, "\n            ");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-sm-2");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "form-group");
            AgregarEtiqueta(builder, 57, "fecha", "Fecha de recepción");
            builder.AddMarkupContent(61, "\n                    ");
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "id", "fecha");
            builder.AddAttribute(64, "type", "datetime-local");
            builder.AddAttribute(65, "class", "form-control form-control-sm");
            // datetime-local inputs need this invariant format; seconds and fractions of Fecha are
            // not shown, and a value parsed back from the input has none.
            builder.AddAttribute(66, "value", Fecha.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            // A plain change handler rather than a binder, so an empty or unparseable value is
            // ignored instead of overwriting Fecha.
            builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ActualizarFecha));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(68, "\n        ");
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "form-row");

            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "col-sm-3");
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "form-group");
            AgregarEtiqueta(builder, 75, "folio-factura", "Folio de factura");
            builder.AddMarkupContent(79, "\n                    ");
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "id", "folio-factura");
            builder.AddAttribute(82, "type", "text");
            builder.AddAttribute(83, "class", "form-control form-control-sm");
            builder.AddAttribute(84, "value", BindConverter.FormatValue(FacturaFolio));
            // CreateBinder together with SetUpdatesAttributeName gives two-way binding on the
            // change event, so FacturaFolio updates when the field loses focus, not on each
            // keystroke.
            builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => { FacturaFolio = valor; }, FacturaFolio));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(86, "\n            ");
            builder.OpenElement(87, "div");
            builder.AddAttribute(88, "class", "col-sm-2");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "form-group");
            AgregarEtiqueta(builder, 91, "fecha-factura", "Fecha factura");
            builder.AddMarkupContent(95, "\n                    ");
            builder.OpenElement(96, "input");
            builder.AddAttribute(97, "id", "fecha-factura");
            builder.AddAttribute(98, "type", "date");
            builder.AddAttribute(99, "class", "form-control form-control-sm");
            // A null date renders no value, leaving the date input blank.
            builder.AddAttribute(100, "value", FacturaFecha?.ToString("yyyy-MM-dd"));
            // ActualizarFechaFactura maps a cleared input back to null.
            builder.AddAttribute(101, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, ActualizarFechaFactura));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(102, "\n            ");
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "col-sm-3");
            builder.OpenElement(105, "div");
            builder.AddAttribute(106, "class", "form-group");
            AgregarEtiqueta(builder, 107, "total-factura", "Total factura");
            builder.AddMarkupContent(111, "\n                    ");
            builder.OpenComponent<CampoNumero<decimal>>(112);
            builder.AddComponentParameter(113, "Id", "total-factura");
            builder.AddComponentParameter(114, "Value", FacturaTotal);
            builder.AddComponentParameter(115, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal valor) => { FacturaTotal = valor; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(116, "\n            ");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "col-sm-4");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "form-group");
            AgregarEtiqueta(builder, 121, "comentarios", "Comentarios");
            builder.AddMarkupContent(125, "\n                    ");
            // Two-row text field whose callback replaces Comentarios, including a comment
            // prefilled from the query string.
            builder.OpenComponent<CampoTexto<string>>(126);
            builder.AddComponentParameter(127, "Id", "comentarios");
            builder.AddComponentParameter(128, "Rows", 2);
            builder.AddComponentParameter(129, "Value", Comentarios);
            builder.AddComponentParameter(130, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valor) => { Comentarios = valor; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderizarCabeceraProductos(RenderTreeBuilder builder)
        {
            builder.OpenElement(138, "div");
            builder.AddAttribute(139, "class", "row align-items-center");
            builder.OpenElement(140, "div");
            builder.AddAttribute(141, "class", "col");
            builder.OpenComponent<Texto>(142);
            builder.AddComponentParameter(143, "Typo", Typo.h5);
            builder.AddComponentParameter(144, "Class", "mb-0");
            builder.AddAttribute(145, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(146, "Productos recibidos")));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(147, "\n            ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "col-auto");
            builder.OpenComponent<Boton>(150);
            builder.AddComponentParameter(151, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(152, "ButtonType", ButtonType.Button);
            // Adds an empty line; the table re-renders with it after the click.
            builder.AddComponentParameter(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarLinea));
            builder.AddAttribute(154, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(155);
                contenido.AddComponentParameter(156, "Icon", "fa fa-plus mr-1");
                contenido.CloseComponent();
                contenido.AddMarkupContent(157, "Agregar producto\n                ");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderizarLineas(RenderTreeBuilder builder)
        {
            // With no lines, a hint replaces the whole table, header row included.
            if (Lineas.Count == 0)
            {
                builder.AddMarkupContent(162, "<div class=\"p-3 text-500 fs--1\">Agrega al menos un producto recibido.</div>");
                return;
            }

            builder.OpenElement(163, "div");
            builder.AddAttribute(164, "class", "table-responsive");
            builder.OpenElement(165, "table");
            builder.AddAttribute(166, "class", "table table-sm table-striped mb-0");
            builder.AddMarkupContent(167, "<thead class=\"thead-dark\"><tr><th>Producto</th>\n                            <th>Cantidad</th>\n                            <th>Costo unitario</th>\n                            <th>Tracking</th>\n                            <th>Código lote/serie</th>\n                            <th>Caducidad</th>\n                            <th></th></tr></thead>\n                    ");
            builder.OpenElement(168, "tbody");
            // Every row reuses the same sequence numbers, which Blazor allows inside a loop; each
            // lambda below captures this iteration's linea, so edits and removal act on that row's
            // own object.
            foreach (var linea in Lineas)
            {
                builder.OpenElement(169, "tr");

                builder.OpenElement(170, "td");
                builder.AddAttribute(171, "style", "min-width:220px");
                builder.OpenComponent<Select2<ProductoLiteDTO>>(172);
                builder.AddComponentParameter(173, "Placeholder", "Seleccionar");
                // The line's own Guid keeps each select's element id distinct, so two lines
                // holding the same product still get two different prod- ids.
                builder.AddComponentParameter(174, "Id", $"prod-{linea.Id}");
                builder.AddComponentParameter(175, "Data", ListaProductos);
                builder.AddComponentParameter(176, "TextExpression", new Func<ProductoLiteDTO, string>(item => item.Nombre));
                builder.AddComponentParameter(177, "ValueExpression", (Expression<Func<ProductoLiteDTO?>>)(() => linea.Producto));
                builder.AddComponentParameter(178, "Value", linea.Producto);
                // Routed through SeleccionarProducto so a cost still at zero is filled from the
                // product.
                builder.AddComponentParameter(179, "ValueChanged", EventCallback.Factory.Create<ProductoLiteDTO>(this, (ProductoLiteDTO p) => { SeleccionarProducto(linea, p); }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(180, "\n                                ");
                builder.OpenElement(181, "td");
                builder.AddAttribute(182, "style", "width:120px");
                builder.OpenComponent<CampoNumero<decimal>>(183);
                builder.AddComponentParameter(184, "Value", linea.Cantidad);
                builder.AddComponentParameter(185, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal valor) => { linea.Cantidad = valor; }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(186, "\n                                ");
                builder.OpenElement(187, "td");
                builder.AddAttribute(188, "style", "width:140px");
                builder.OpenComponent<CampoNumero<decimal>>(189);
                builder.AddComponentParameter(190, "Value", linea.CostoUnitario);
                builder.AddComponentParameter(191, "ValueChanged", EventCallback.Factory.Create<decimal>(this, (decimal valor) => { linea.CostoUnitario = valor; }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.AddMarkupContent(192, "\n                                ");
                builder.OpenElement(193, "td");
                builder.AddAttribute(194, "style", "width:160px");
                // The badge appears only after a tracked product is chosen; an empty line or an
                // untracked product shows a dash.
                if (linea.Producto != null && linea.Producto.TrackingMode != TipoTracking.None)
                {
                    builder.OpenElement(195, "span");
                    builder.AddAttribute(196, "class", "badge badge-soft-info");
                    builder.AddContent(197, linea.Producto.TrackingMode);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(198, "<span class=\"text-500 fs--2\">—</span>");
                }
                builder.CloseElement();

                builder.AddMarkupContent(199, "\n                                ");
                builder.OpenElement(200, "td");
                builder.AddAttribute(201, "style", "min-width:160px");
                // Code and expiry inputs show while no product is chosen and for tracked products,
                // and are hidden only for untracked ones. Values typed before switching to an
                // untracked product stay on the line and are still sent by Guardar.
                if (linea.Producto == null || linea.Producto.TrackingMode != TipoTracking.None)
                {
                    builder.OpenElement(202, "input");
                    builder.AddAttribute(203, "type", "text");
                    builder.AddAttribute(204, "class", "form-control form-control-sm");
                    builder.AddAttribute(205, "placeholder", "Lote o Serie");
                    builder.AddAttribute(206, "value", BindConverter.FormatValue(linea.Codigo));
                    builder.AddAttribute(207, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => { linea.Codigo = valor; }, linea.Codigo));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(208, "\n                                ");
                builder.OpenElement(209, "td");
                builder.AddAttribute(210, "style", "width:160px");
                // Same visibility rule as the code column.
                if (linea.Producto == null || linea.Producto.TrackingMode != TipoTracking.None)
                {
                    builder.OpenElement(211, "input");
                    builder.AddAttribute(212, "type", "date");
                    builder.AddAttribute(213, "class", "form-control form-control-sm");
                    builder.AddAttribute(214, "value", linea.FechaCaducidad?.ToString("yyyy-MM-dd"));
                    // The captured linea makes the parsed date land on this row only.
                    builder.AddAttribute(215, "onchange", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.ChangeEventArgs>(this, (Microsoft.AspNetCore.Components.ChangeEventArgs e) => { ActualizarFechaCaducidad(linea, e); }));
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.AddMarkupContent(216, "\n                                ");
                builder.OpenElement(217, "td");
                builder.OpenComponent<Boton>(218);
                builder.AddComponentParameter(219, "Class", "btn btn-falcon-default btn-sm");
                builder.AddComponentParameter(220, "ButtonType", ButtonType.Button);
                // Removes this exact LineaForm by reference; the re-render after the click drops
                // its row.
                builder.AddComponentParameter(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lineas.Remove(linea); }));
                builder.AddAttribute(222, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<Icono>(223);
                    contenido.AddComponentParameter(224, "Icon", "fas fa-times");
                    contenido.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The three loads start before any await so they run concurrently. Each result is checked
        /// on its own, so one failing request leaves only its own list empty and shows no message.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var proveedoresTask = repositorio.Get<List<Cliente>>("api/Cliente");
            var contenedoresTask = repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
            var productosTask = repositorio.Get<List<ProductoLiteDTO>>("api/Producto/lite?soloAlmacenables=true");
            await Task.WhenAll(proveedoresTask, contenedoresTask, productosTask);

            var proveedores = await proveedoresTask;
            if (!proveedores.Error && proveedores.Response != null)
            {
                // The client endpoint returns every client, so only entries tagged as suppliers
                // are kept.
                ListaProveedores = proveedores.Response.Where(x => x.ClienteProveedor == ClienteProveedor.Proveedor).ToList();
            }

            var contenedores = await contenedoresTask;
            if (!contenedores.Error && contenedores.Response != null)
            {
                ListaContenedores = contenedores.Response;
            }

            var productos = await productosTask;
            if (!productos.Error && productos.Response != null)
            {
                ListaProductos = productos.Response;
            }

            // Soporte de Handoff desde el flujo de Importaciones
            var parametros = QueryHelpers.ParseQuery(navigationManager.ToAbsoluteUri(navigationManager.Uri).Query);
            // Query values are read only after the lists load, because proveedorId is resolved
            // against ListaProveedores. Each parameter is optional; a value that is not a GUID is
            // ignored, and only the first value of a repeated key is used.
            if (parametros.TryGetValue("reciboPaqueteId", out var paqueteIdStr) &&
                Guid.TryParse(paqueteIdStr.First(), out var pId))
            {
                ReciboPaqueteId = pId;
            }
            if (parametros.TryGetValue("ordenCompraId", out var ordenCompraIdStr) &&
                Guid.TryParse(ordenCompraIdStr.First(), out var ocId))
            {
                OrdenCompraId = ocId;
            }
            if (parametros.TryGetValue("proveedorId", out var proveedorIdStr) &&
                Guid.TryParse(proveedorIdStr.First(), out var proveedorId))
            {
                // If the id matches no loaded supplier, for example a client not tagged as a
                // supplier, the selection stays null.
                ProveedorSeleccionado = ListaProveedores.FirstOrDefault(x => x.ClienteId == proveedorId);
            }
            if (parametros.TryGetValue("comentario", out var comentarioStr))
            {
                // The comment is taken verbatim, without any parsing.
                Comentarios = comentarioStr.First();
            }
        }

        /// <summary>
        /// New lines start with no product, zero quantity and zero cost.
        /// </summary>
        private void AgregarLinea() => Lineas.Add(new LineaForm());

        /// <summary>
        /// Replaces the product and fills the cost only while it is still zero. Example: a new line
        /// picks a product costing 12.50 and gets 12.50; if the user then types 10 and picks
        /// another product, the cost stays 10. Clearing the product leaves the cost as it was.
        /// </summary>
        private static void SeleccionarProducto(LineaForm linea, ProductoLiteDTO? producto)
        {
            linea.Producto = producto;
            if (producto != null && linea.CostoUnitario == 0)
            {
                linea.CostoUnitario = producto.Costo;
            }
        }

        /// <summary>
        /// A value that fails to parse, such as the empty string from a cleared input, keeps the
        /// previous Fecha.
        /// </summary>
        private void ActualizarFecha(Microsoft.AspNetCore.Components.ChangeEventArgs e)
        {
            if (DateTime.TryParse(e.Value?.ToString(), out var valor))
            {
                Fecha = valor;
            }
        }

        /// <summary>
        /// Unlike ActualizarFecha, any empty or unparseable value clears the invoice date to null.
        /// </summary>
        private void ActualizarFechaFactura(Microsoft.AspNetCore.Components.ChangeEventArgs e)
        {
            FacturaFecha = DateTime.TryParse(e.Value?.ToString(), out var valor) ? valor : null;
        }

        /// <summary>
        /// Same rule per line: a cleared input sets that line's expiry date to null.
        /// </summary>
        private static void ActualizarFechaCaducidad(LineaForm linea, Microsoft.AspNetCore.Components.ChangeEventArgs e)
        {
            linea.FechaCaducidad = DateTime.TryParse(e.Value?.ToString(), out var valor) ? valor : null;
        }

        /// <summary>
        /// Returns the container name alone when its warehouse is missing or has a blank name, and
        /// otherwise joins both, so container Rack A in warehouse Central shows as "Central / Rack
        /// A". A null container yields an empty label.
        /// </summary>
        private static string NombreContenedor(Contenedor c)
        {
            if (c == null)
            {
                return string.Empty;
            }
            return string.IsNullOrWhiteSpace(c.Almacen?.Nombre)
                ? c.Nombre
                : $"{c.Almacen.Nombre} / {c.Nombre}";
        }

        /// <summary>
        /// Validates in a fixed order and stops at the first failure with a single message:
        /// destination container, at least one line, a product on every line, a quantity above zero
        /// on every line, then a lot or serial code on every tracked line. Supplier, invoice data,
        /// cost and expiry dates are not checked here.
        /// </summary>
        private async Task Guardar()
        {
            if (ContenedorSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona el contenedor destino");
                return;
            }
            if (Lineas.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("Agrega al menos un producto a la recepción");
                return;
            }
            if (Lineas.Any(x => x.Producto == null))
            {
                await mostrarMensajes.MostrarMensajeError("Cada línea debe tener un producto seleccionado");
                return;
            }
            if (Lineas.Any(x => x.Cantidad <= 0))
            {
                await mostrarMensajes.MostrarMensajeError("Cada cantidad debe ser mayor a cero");
                return;
            }
            // The null-forgiving access holds because the product check above already returned if
            // any line lacked a product.
            if (Lineas.Any(x => x.Producto!.TrackingMode != TipoTracking.None && string.IsNullOrWhiteSpace(x.Codigo)))
            {
                await mostrarMensajes.MostrarMensajeError("Los productos con seguimiento requieren un código de lote o serie");
                return;
            }

            // Set only after validation passes, so a validation message never disables the button.
            Guardando = true;
            try
            {
                // Every attempt from this form instance sends the same IdempotencyKey, so
                // resubmitting after an error repeats the key. Untracked lines send a null
                // tracking type, and tracked ones send the product's mode.
                var dto = new CrearRecepcionDTO
                {
                    IdempotencyKey = IdempotencyKey,
                    ProveedorClienteId = ProveedorSeleccionado?.ClienteId,
                    FacturaFolio = FacturaFolio,
                    FacturaFecha = FacturaFecha,
                    FacturaTotal = FacturaTotal,
                    Fecha = Fecha,
                    ContenedorId = ContenedorSeleccionado.ContenedorId,
                    Comentarios = Comentarios,
                    ReciboImportacionPaqueteId = ReciboPaqueteId,
                    OrdenCompraId = OrdenCompraId,
                    Lineas = Lineas.Select(x => new CrearRecepcionLineaDTO
                    {
                        ProductoId = x.Producto!.ProductoId,
                        Cantidad = x.Cantidad,
                        CostoUnitario = x.CostoUnitario,
                        TipoTracking = x.Producto.TrackingMode != TipoTracking.None ? x.Producto.TrackingMode : null,
                        Codigo = x.Codigo,
                        FechaCaducidad = x.FechaCaducidad
                    }).ToList()
                };

                // The whole receipt goes in one request; only Error and, on failure, the body are
                // read from the result.
                var respuesta = await repositorio.Post<CrearRecepcionDTO, Guid>("api/Inventario/recepciones", dto);
                if (respuesta.Error)
                {
                    // On failure the response body is shown as the message and the form stays
                    // filled for another attempt.
                    await mostrarMensajes.MostrarMensajeError(await respuesta.GetBody());
                    return;
                }

                await mostrarMensajes.MostrarMensajeExitoso("Recepción guardada");
                // Navigates to the receipt list only after the success message call completes.
                navigationManager.NavigateTo("/indice-recepciones", false, false);
            }
            finally
            {
                // Runs on every path, including an exception from the post, so the button is
                // enabled again.
                Guardando = false;
            }
        }

        /// <summary>
        /// Per-row editing state: the row callbacks change it in place, and Guardar maps it into
        /// CrearRecepcionLineaDTO.
        /// </summary>
        private class LineaForm
        {
            /// <summary>
            /// Fixed when the line is created and used only to give each row's product select a
            /// distinct element id.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public ProductoLiteDTO? Producto { get; set; }
            public decimal Cantidad { get; set; }
            public decimal CostoUnitario { get; set; }
            /// <summary>
            /// Required by Guardar only for tracked products, yet sent as typed for every line.
            /// </summary>
            public string? Codigo { get; set; }
            public DateTime? FechaCaducidad { get; set; }
        }
    }
}
