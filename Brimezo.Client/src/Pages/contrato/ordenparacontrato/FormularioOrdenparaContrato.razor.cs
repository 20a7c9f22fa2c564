/*
 * Renders a two-card Blazor form for building a billing order from a customer's contract
 * installments, and keeps every edit in the order held by the cascading ProveedorEstado. On start
 * it loads payment methods, customers and system settings from the API. Picking a customer loads
 * that customer's installments, and the add row turns a chosen installment plus a typed quantity
 * into a cart entry. The footer shows the cart's subtotal, taxes and total, and a switch reveals
 * an adjustment amount and comment that are copied into the cart only when confirmed.
 * OnParametersSetAsync creates an empty order the first time, the "Nueva" button replaces it, and
 * "Guardar" hands the order to ProveedorEstado only once the cart has at least one entry.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Pages.carrito;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Globalization;
using System.Linq.Expressions;


namespace Brimezo.Client.Pages.contrato.ordenparacontrato
{
    /// <summary>
    /// Reached at this fixed route; the page has no route parameters, so all of its input comes
    /// from the API and from the shared ProveedorEstado.
    /// </summary>
    [Route("/formulario-ordenparacontrato")]
    public class FormularioOrdenparaContrato : ComponentBase
    {
        /// <summary>
        /// Used only in AddToCart, where it turns the Ajustes list loaded from api/Consola into
        /// each cart entry's VerImporteConImpuestos flag.
        /// </summary>
        [Inject]
        IAjustesdelSistema ajuste { get; set; }
        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }

        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Data sources for the dropdowns; they start empty, and the Select2 for customers and
        /// payment methods is only rendered once its list has items.
        /// </summary>
        private List<MetododePago> ListaMetododePago { get; set; } = new List<MetododePago>();
        private List<Cliente> ListaClientes { get; set; } = new List<Cliente>();
        /// <summary>
        /// Installments of the selected customer, replaced by BuscarParcialidades each time a
        /// customer is picked; it feeds the Select2 in the add row of the table.
        /// </summary>
        public List<ContratoenParcialidades> ListaContratoenParcialidades { get; set; } = new List<ContratoenParcialidades>();

        /// <summary>
        /// Shared order state from a cascading value; every field of the form reads from and writes
        /// into ProveedorEstado.OrdenParaContrato, so the order outlives this component.
        /// </summary>
        [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// Raw text of the quantity box in the add row; it stays a string until AddToCart converts
        /// it, and it is reset to "1" after each add.
        /// </summary>
        private string Quantity = "1";
        /// <summary>
        /// Draft adjustment comment and amount, bound to the footer inputs; the cart only receives
        /// them when AddToToAjuste accepts them, and RemoveAjuste clears both.
        /// </summary>
        private string ComentariosdeAjuste = "";
        private int cantidad = 1;
        private decimal ImporteAjustar;
        /// <summary>
        /// Installment currently picked in the add row; null means nothing is picked, which makes
        /// the description and price cells show "-" and makes AddToCart do nothing.
        /// </summary>
        private ContratoenParcialidades ContratoenParcialidadesSeleccionado;
        /// <summary>
        /// Bound to the customer Select2 through ValueExpression; it is set by CargarContratos and
        /// cleared when a new order is started.
        /// </summary>
        public Cliente ClienteSeleccionado {  get; set; }  

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers mark source positions for the render diff, not runtime order, so
            // each call keeps a fixed literal even inside conditional branches and loops.
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddComponentParameter(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(6, "div");
                    cabecera.AddAttribute(7, "class", "row");
                    cabecera.OpenElement(8, "div");
                    cabecera.AddAttribute(9, "class", "col");
                    cabecera.OpenComponent<Texto>(10);
                    cabecera.AddComponentParameter(11, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(12, "Class", "mb-0");
                    // Header title of the first card; the "Nueva" button next to it resets the
                    // whole order.
                    cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(texto => texto.AddContent(14, "Orden para Contrato(servicio)")));
                    cabecera.CloseComponent();
                    cabecera.AddMarkupContent(15, "<br>\n                ");
                    cabecera.OpenComponent<Boton>(16);
                    cabecera.AddComponentParameter(17, "Class", "btn btn-falcon-default btn-sm mr-1 mb-1");
                    cabecera.AddComponentParameter(18, "ButtonType", ButtonType.Button);
                    // Clicking "Nueva" runs InicializarOrdenparaContrato, which replaces the
                    // shared order with an empty one and reloads the customer and payment-method
                    // lists.
                    cabecera.AddComponentParameter(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, InicializarOrdenparaContrato));
                    cabecera.AddAttribute(20, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(21);
                        boton.AddComponentParameter(22, "Icon", "fas fa-plus mr-1");
                        boton.AddComponentParameter(23, "data-fa-transform", "shrink-3");
                        boton.CloseComponent();
                        boton.AddMarkupContent(24, "Nueva\n                ");
                    }));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.AddMarkupContent(25, "\n            ");
                    cabecera.OpenElement(26, "div");
                    cabecera.AddAttribute(27, "class", "col-auto d-none d-sm-block");
                    // A folio of 0 means the order has none yet, so only a notice is shown; any
                    // other value is shown in an editable field whose changes go straight into the
                    // shared order.
                    if (ProveedorEstado.OrdenParaContrato.FolioOrdenParaContrato == 0)
                    {
                        cabecera.OpenComponent<Texto>(28);
                        cabecera.AddComponentParameter(29, "Typo", Typo.h6);
                        cabecera.AddComponentParameter(30, "Class", "text-primary");
                        cabecera.AddAttribute(31, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(32, "El Folio se genera Automáticamente")));
                        cabecera.CloseComponent();
                    }
                    else
                    {
                        cabecera.OpenComponent<CampoTexto<int>>(33);
                        cabecera.AddComponentParameter(34, "Id", "folio");
                        cabecera.AddComponentParameter(35, "InputType", InputType.Text);
                        cabecera.AddComponentParameter(36, "Placeholder", "Folio");
                        cabecera.AddComponentParameter(37, "Value", ProveedorEstado.OrdenParaContrato.FolioOrdenParaContrato);
                        // The lambda writes the typed folio back into the shared order;
                        // CampoTexto<int> hands over an already converted int.
                        cabecera.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<int>(this, (int valor) => ProveedorEstado.OrdenParaContrato.FolioOrdenParaContrato = valor));
                        cabecera.CloseComponent();
                    }
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(39, "\n    ");
                card.OpenComponent<CardContenido>(40);
                card.AddComponentParameter(41, "Class", "card-body border-top");
                card.AddAttribute(42, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(43, "div");
                    contenido.AddAttribute(44, "class", "form-row");

                    contenido.OpenElement(45, "div");
                    contenido.AddAttribute(46, "class", "col-sm-3");
                    contenido.OpenElement(47, "div");
                    contenido.AddAttribute(48, "class", "form-group");
                    contenido.OpenComponent<InputLabel>(49);
                    contenido.AddComponentParameter(50, "for", "cliente");
                    contenido.AddAttribute(51, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(52, "Clientes")));
                    contenido.CloseComponent();
                    // Before the api/Cliente response arrives, and right after a reset empties the
                    // list, only the label is rendered; the Select2 is created fresh once data is
                    // there.
                    if (ListaClientes.Count() > 0)
                    {
                        contenido.OpenComponent<Select2<Cliente>>(53);
                        contenido.AddComponentParameter(54, "Placeholder", "Seleccionar");
                        contenido.AddComponentParameter(55, "Id", "simple-cliente");
                        contenido.AddComponentParameter(56, "Data", ListaClientes);
                        contenido.AddComponentParameter(57, "TextExpression", new Func<Cliente, string>(item => item.Nombre));
                        // ValueExpression lets Select2 identify the bound member, while Value
                        // supplies the current customer for display.
                        contenido.AddComponentParameter(58, "ValueExpression", (Expression<Func<Cliente>>)(() => ClienteSeleccionado));
                        contenido.AddComponentParameter(59, "Value", ClienteSeleccionado);
                        // Picking a customer runs CargarContratos, which stores the customer on
                        // the order and then loads that customer's installments; the EventCallback
                        // re-renders after the awaited task ends.
                        contenido.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<Cliente>(this, (Cliente item) => CargarContratos(item)));
                        contenido.CloseComponent();
                    }
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.AddMarkupContent(61, "\n            ");

                    contenido.OpenElement(62, "div");
                    contenido.AddAttribute(63, "class", "col-sm-3");
                    contenido.OpenElement(64, "div");
                    contenido.AddAttribute(65, "class", "form-group");
                    contenido.OpenComponent<InputLabel>(66);
                    contenido.AddComponentParameter(67, "for", "fecha-creacion");
                    contenido.AddAttribute(68, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(69, "Fecha")));
                    contenido.CloseComponent();
                    contenido.AddMarkupContent(70, "\n                    ");
                    // The date is nullable, so clearing the picker stores null in FechaCreacion; a
                    // new order starts with the current local time.
                    contenido.OpenComponent<InputFecha<DateTime?>>(71);
                    contenido.AddComponentParameter(72, "Value", ProveedorEstado.OrdenParaContrato.FechaCreacion);
                    contenido.AddComponentParameter(73, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, (DateTime? valor) => ProveedorEstado.OrdenParaContrato.FechaCreacion = valor));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.AddMarkupContent(74, "\n            ");

                    contenido.OpenElement(75, "div");
                    contenido.AddAttribute(76, "class", "col-sm-3");
                    // Plain markup label, unlike the other columns, which use the InputLabel
                    // component.
                    contenido.AddMarkupContent(77, "<label for=\"metodo-pago\">Método de Pago</label>");
                    // Same rule as for customers: the payment-method Select2 appears only once
                    // api/Sat has returned items.
                    if (ListaMetododePago.Count() > 0)
                    {
                        contenido.OpenComponent<Select2<MetododePago>>(78);
                        contenido.AddComponentParameter(79, "Placeholder", "Seleccionar");
                        contenido.AddComponentParameter(80, "Id", "simple-metodopago");
                        contenido.AddComponentParameter(81, "Data", ListaMetododePago);
                        // Options are shown by their ClaveMetodoPago, and the chosen object is
                        // stored as a whole in the order's MetododePago.
                        contenido.AddComponentParameter(82, "TextExpression", new Func<MetododePago, string>(item => item.ClaveMetodoPago));
                        contenido.AddComponentParameter(83, "Value", ProveedorEstado.OrdenParaContrato.MetododePago);
                        contenido.AddComponentParameter(84, "ValueChanged", EventCallback.Factory.Create<MetododePago>(this, (MetododePago valor) => ProveedorEstado.OrdenParaContrato.MetododePago = valor));
                        contenido.AddComponentParameter(85, "ValueExpression", (Expression<Func<MetododePago>>)(() => ProveedorEstado.OrdenParaContrato.MetododePago));
                        contenido.CloseComponent();
                    }
                    contenido.CloseElement();
                    contenido.AddMarkupContent(86, "\n            ");

                    contenido.OpenElement(87, "div");
                    contenido.AddAttribute(88, "class", "col-sm-3");
                    contenido.OpenElement(89, "div");
                    contenido.AddAttribute(90, "class", "form-group");
                    contenido.OpenComponent<InputLabel>(91);
                    contenido.AddComponentParameter(92, "for", "comentarios");
                    contenido.AddAttribute(93, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(94, "Comentarios de Orden")));
                    contenido.CloseComponent();
                    contenido.AddMarkupContent(95, "\n                    ");
                    contenido.OpenComponent<CampoTexto<string>>(96);
                    contenido.AddComponentParameter(97, "Id", "comentarios");
                    contenido.AddComponentParameter(98, "Rows", 2);
                    contenido.AddComponentParameter(99, "Value", ProveedorEstado.OrdenParaContrato.Comentario);
                    // The order comment is written straight into the shared order on every change,
                    // with no local copy.
                    contenido.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valor) => ProveedorEstado.OrdenParaContrato.Comentario = valor));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(101, "\n    ");
                card.OpenComponent<CardAcciones>(102);
                card.AddComponentParameter(103, "Class", "card-footer border-top text-right");
                card.AddAttribute(104, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(105);
                    acciones.AddComponentParameter(106, "Class", "btn btn-falcon-default btn-sm mr-2");
                    // "Guardar" runs GuardarOrdenContrato, which refuses an empty cart before
                    // handing the order to ProveedorEstado.
                    acciones.AddComponentParameter(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarOrdenContrato));
                    acciones.AddAttribute(108, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(109);
                        boton.AddComponentParameter(110, "Icon", "fas fa-check fs--2 mr-1");
                        boton.CloseComponent();
                        boton.AddContent(111, "Guardar");
                    }));
                    acciones.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // The second card holds the cart table; all of its content is built by
            // ConstruirTablaParcialidades.
            if (ProveedorEstado != null)
            {
                builder.OpenComponent<Card>(112);
                builder.AddComponentParameter(113, "Class", "card mb-3");
                builder.AddAttribute(114, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(115);
                    card.AddComponentParameter(116, "Class", "card-header");
                    card.CloseComponent();
                    card.AddMarkupContent(117, "\n        ");
                    card.OpenComponent<CardContenido>(118);
                    card.AddComponentParameter(119, "Class", "card-body");
                    card.AddAttribute(120, "ChildContent", (RenderFragment)(tabla => ConstruirTablaParcialidades(tabla)));
                    card.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Builds the cart table: one row per cart entry with an editable quantity and a delete
        /// button, then an add row for choosing a new installment, then footer rows with the cart
        /// totals and the optional adjustment inputs. All amounts are read from the shared cart and
        /// the add-row fields; this method only displays them and wires their events.
        /// </summary>
        private void ConstruirTablaParcialidades(RenderTreeBuilder tabla)
        {
            // en-US number format makes "C" render the same way whatever the browser culture is,
            // e.g. 1234.5m becomes "$1,234.50".
            var moneda = new CultureInfo("en-US").NumberFormat;

            tabla.OpenElement(121, "div");
            tabla.AddAttribute(122, "class", "table-responsive");
            tabla.OpenElement(123, "table");
            tabla.AddAttribute(124, "class", "table table-hover table-striped text-center");
            tabla.AddMarkupContent(125, "<thead class=\"thead-dark\"><tr><th scope=\"col\">#</th>\n                            <th scope=\"col\">Contrato en Parcialidad</th>\n                            <th scope=\"col\">Descripción</th>\n                            <th scope=\"col\">Importe</th>\n                            <th scope=\"col\">Cantidad</th>\n                            <th scope=\"col\">Total</th>                           \n                            <th></th></tr></thead>\n                    ");
            tabla.OpenElement(126, "tbody");
            // The index paired by Select numbers the rows from 1, so the third entry in
            // Parcialidades shows "3" in the first column.
            foreach (var item in ProveedorEstado.OrdenParaContrato.CarritoContrato.Parcialidades.Select((value, i) => new { i, value }))
            {
                // Every row reuses the sequence numbers 127 to 163; the diff matches rows by
                // position within the loop.
                tabla.OpenElement(127, "tr");
                tabla.OpenElement(128, "th");
                tabla.AddAttribute(129, "scope", "row");
                tabla.AddContent(130, item.i + 1);
                tabla.CloseElement();
                tabla.AddMarkupContent(131, "\n                                ");
                tabla.OpenElement(132, "td");
                tabla.AddContent(133, item.value.ContratoenParcialidades.Nombre);
                tabla.CloseElement();
                tabla.AddMarkupContent(134, "\n                                ");
                tabla.OpenElement(135, "td");
                tabla.AddContent(136, item.value.ContratoenParcialidades.Descripcion);
                tabla.CloseElement();
                tabla.AddMarkupContent(137, "\n                                ");
                tabla.OpenElement(138, "td");
                // Entry rows show the installment's Subtotal_ajustado, which is the amount
                // AddToCart stores as ImporteSinImpuestos.
                tabla.AddContent(139, item.value.ContratoenParcialidades.Subtotal_ajustado.ToString("C", moneda));
                tabla.CloseElement();
                tabla.AddMarkupContent(140, "\n                                ");
                tabla.OpenElement(141, "td");
                tabla.OpenComponent<CampoNumero<int>>(142);
                tabla.AddComponentParameter(143, "Value", item.value.Cantidad);
                // The closure captures this row's cart entry, so a changed quantity is written
                // straight into the object in the cart and the next render reads the Total of that
                // entry.
                tabla.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<int>(this, (int valor) => item.value.Cantidad = valor));
                tabla.CloseComponent();
                tabla.CloseElement();
                tabla.AddMarkupContent(145, "\n                                ");
                tabla.OpenElement(146, "td");
                tabla.AddAttribute(147, "class", "white-space-nowrap");
                tabla.AddContent(148, item.value.Total.ToString("C", moneda));
                tabla.CloseElement();
                tabla.AddMarkupContent(149, "                               \n                                ");
                tabla.OpenElement(150, "td");
                tabla.OpenComponent<Boton>(151);
                tabla.AddComponentParameter(152, "Class", "btn btn-danger btn-sm mr-1 mb-1");
                // The delete button passes the exact cart entry captured for this row to
                // RemoveItem.
                tabla.AddComponentParameter(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveItem(item.value)));
                tabla.AddAttribute(154, "ChildContent", (RenderFragment)(boton =>
                {
                    boton.OpenComponent<Icono>(155);
                    boton.AddComponentParameter(156, "Icon", "fas fa-trash");
                    boton.AddComponentParameter(157, "data-fa-transform", "shrink-3 down-2");
                    boton.CloseComponent();
                    boton.AddMarkupContent(158, "\n                                        ");
                    boton.OpenComponent<Texto>(159);
                    boton.AddComponentParameter(160, "Typo", Typo.normal);
                    boton.AddComponentParameter(161, "Class", "d-none d-sm-inline-block ml-1");
                    boton.AddAttribute(162, "ChildContent", (RenderFragment)(texto => texto.AddContent(163, "Eliminar")));
                    boton.CloseComponent();
                }));
                tabla.CloseComponent();
                tabla.CloseElement();
                tabla.CloseElement();
            }

            // Add row: the user picks an installment, sees its description and rounded expected
            // payment, types a quantity and presses "Añadir" to run AddToCart.
            tabla.OpenElement(164, "tr");
            tabla.AddMarkupContent(165, "<td></td>\n                            ");
            tabla.OpenElement(166, "td");
            tabla.OpenComponent<Select2<ContratoenParcialidades>>(167);
            tabla.AddComponentParameter(168, "Placeholder", "Seleccionar");
            tabla.AddComponentParameter(169, "Id", "simple-parcialidad");
            // Lists only the installments returned for the selected customer; with no customer
            // picked yet the list is empty.
            tabla.AddComponentParameter(170, "Data", ListaContratoenParcialidades);
            tabla.AddComponentParameter(171, "TextExpression", new Func<ContratoenParcialidades, string>(item => item.Nombre));
            tabla.AddComponentParameter(172, "Value", ContratoenParcialidadesSeleccionado);
            // Picking only stores the installment in ContratoenParcialidadesSeleccionado; nothing
            // enters the cart until "Añadir" is pressed.
            tabla.AddComponentParameter(173, "ValueChanged", EventCallback.Factory.Create<ContratoenParcialidades>(this, (ContratoenParcialidades valor) => ContratoenParcialidadesSeleccionado = valor));
            tabla.AddComponentParameter(174, "ValueExpression", (Expression<Func<ContratoenParcialidades>>)(() => ContratoenParcialidadesSeleccionado));
            tabla.CloseComponent();
            tabla.CloseElement();
            // With nothing picked both the description cell and the price cell show "-", so the
            // row keeps its column layout.
            if (ContratoenParcialidadesSeleccionado == null)
            {
                tabla.AddMarkupContent(175, "<td>-</td>");
            }
            else
            {
                tabla.OpenElement(176, "td");
                tabla.AddContent(177, ContratoenParcialidadesSeleccionado.Descripcion);
                tabla.CloseElement();
            }
            if (ContratoenParcialidadesSeleccionado == null)
            {
                tabla.AddMarkupContent(178, "<td>-</td>");
            }
            else
            {
                tabla.OpenElement(179, "td");
                // The add row shows PagoEsperadoRedondeado, the amount stored as
                // ImporteConImpuestos, while the entry rows above show Subtotal_ajustado.
                tabla.AddContent(180, ContratoenParcialidadesSeleccionado.PagoEsperadoRedondeado.ToString("C", moneda));
                tabla.CloseElement();
            }
            tabla.OpenElement(181, "td");
            tabla.OpenComponent<CampoTexto<string>>(182);
            tabla.AddComponentParameter(183, "Value", Quantity);
            // The quantity is kept as free text here and only turned into an int inside AddToCart.
            tabla.AddComponentParameter(184, "ValueChanged", EventCallback.Factory.Create<string>(this, (string valor) => Quantity = valor));
            tabla.CloseComponent();
            tabla.CloseElement();
            tabla.AddMarkupContent(185, "\n                            <td></td>                          \n                            ");
            tabla.OpenElement(186, "td");
            tabla.OpenComponent<Boton>(187);
            tabla.AddComponentParameter(188, "Class", "btn btn-info btn-sm mr-1 mb-1");
            tabla.AddComponentParameter(189, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToCart));
            tabla.AddAttribute(190, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(191);
                boton.AddComponentParameter(192, "Icon", "fas fa-plus");
                boton.AddComponentParameter(193, "data-fa-transform", "shrink-3 down-2");
                boton.CloseComponent();
                boton.AddMarkupContent(194, "\n                                    ");
                boton.OpenComponent<Texto>(195);
                boton.AddComponentParameter(196, "Typo", Typo.normal);
                boton.AddComponentParameter(197, "Class", "d-none d-sm-inline-block ml-1");
                boton.AddAttribute(198, "ChildContent", (RenderFragment)(texto => texto.AddMarkupContent(199, "Añadir")));
                boton.CloseComponent();
            }));
            tabla.CloseComponent();
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.AddMarkupContent(200, "\n                    ");

            // Subtotal, Impuestos and Total are read from the cart object each render, so they
            // reflect quantity edits, adds and removals made since the last render.
            tabla.OpenElement(201, "tfoot");
            tabla.OpenElement(202, "tr");
            tabla.AddMarkupContent(203, "<td colspan=\"6\" align=\"right\">Sub-Total:</td>\n                            ");
            tabla.OpenElement(204, "td");
            tabla.AddAttribute(205, "colspan", "2");
            tabla.AddContent(206, ProveedorEstado.OrdenParaContrato.CarritoContrato.Subtotal.ToString("C", moneda));
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.AddMarkupContent(207, "\n                        ");
            tabla.OpenElement(208, "tr");
            tabla.AddMarkupContent(209, "<td colspan=\"6\" align=\"right\">Impuestos:</td>\n                            ");
            tabla.OpenElement(210, "td");
            tabla.AddAttribute(211, "colspan", "2");
            tabla.AddContent(212, ProveedorEstado.OrdenParaContrato.CarritoContrato.Impuestos.ToString("C", moneda));
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.AddMarkupContent(213, "\n                        ");
            tabla.OpenElement(214, "tr");
            tabla.AddMarkupContent(215, "<td colspan=\"6\" align=\"right\">Total:</td>\n                            ");
            tabla.OpenElement(216, "td");
            tabla.AddAttribute(217, "colspan", "2");
            tabla.AddContent(218, ProveedorEstado.OrdenParaContrato.CarritoContrato.Total.ToString("C", moneda));
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.AddMarkupContent(219, "\n                        ");
            tabla.OpenElement(220, "tr");
            tabla.AddMarkupContent(221, "<td colspan=\"6\" align=\"right\">Cuadrar Total:</td>\n                            ");
            tabla.OpenElement(222, "td");
            tabla.OpenElement(223, "div");
            tabla.AddAttribute(224, "class", "custom-control custom-switch");
            tabla.OpenElement(225, "input");
            tabla.AddAttribute(226, "class", "custom-control-input");
            tabla.AddAttribute(227, "id", "customSwitch1");
            tabla.AddAttribute(228, "type", "checkbox");
            // Toggling the switch writes the checkbox state into the cart's
            // Ajuste_CuadrarCantidades through CheckChanged, and that flag decides whether the
            // adjustment rows below are rendered.
            tabla.AddAttribute(229, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => CheckChanged(e)));
            tabla.CloseElement();
            tabla.AddMarkupContent(230, "\n                                    <label class=\"custom-control-label\" for=\"customSwitch1\"></label>");
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.CloseElement();
            // Adjustment rows appear only while the switch is on; turning it off hides them but
            // leaves any amount already copied into the cart as it is.
            if (ProveedorEstado.OrdenParaContrato.CarritoContrato.Ajuste_CuadrarCantidades)
            {
                tabla.OpenElement(231, "tr");
                tabla.AddMarkupContent(232, "<td colspan=\"6\" align=\"right\">Ajuste:</td>\n                                ");
                tabla.OpenElement(233, "td");
                tabla.OpenElement(234, "input");
                tabla.AddAttribute(235, "type", "number");
                tabla.AddAttribute(236, "class", "form-control form-control-sm");
                tabla.AddAttribute(237, "id", "importeajustar");
                tabla.AddAttribute(238, "placeholder", "Importe");
                // InvariantCulture writes the decimal with a dot, which a number input expects,
                // e.g. 12.5 is rendered as "12.5" in any browser culture.
                tabla.AddAttribute(239, "value", BindConverter.FormatValue(ImporteAjustar, CultureInfo.InvariantCulture));
                // The binder parses the input back with the same invariant culture into the local
                // ImporteAjustar, not into the cart.
                tabla.AddAttribute(240, "onchange", EventCallback.Factory.CreateBinder(this, (decimal valor) => ImporteAjustar = valor, ImporteAjustar, CultureInfo.InvariantCulture));
                // Marks the onchange handler as the one updating "value", so the diff keeps the
                // DOM input and the field in step as a two-way binding.
                tabla.SetUpdatesAttributeName("value");
                tabla.CloseElement();
                tabla.AddMarkupContent(241, "<br>\n                                    ");
                tabla.OpenComponent<BotonIcono>(242);
                tabla.AddComponentParameter(243, "Class", "btn btn-info btn-sm mr-1 mb-1");
                // The plus button confirms the draft amount and comment into the cart through
                // AddToAjuste; the trash button clears both the cart and the draft through
                // RemoveAjuste.
                tabla.AddComponentParameter(244, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddToAjuste));
                tabla.AddComponentParameter(245, "Icon", "fas fa-plus");
                tabla.CloseComponent();
                tabla.AddMarkupContent(246, "\n                                    ");
                tabla.OpenComponent<BotonIcono>(247);
                tabla.AddComponentParameter(248, "Class", "btn btn-danger btn-sm mr-1 mb-1");
                tabla.AddComponentParameter(249, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RemoveAjuste));
                tabla.AddComponentParameter(250, "Icon", "fas fa-trash");
                tabla.CloseComponent();
                tabla.CloseElement();
                tabla.CloseElement();
                tabla.AddMarkupContent(251, "\n                            ");
                tabla.OpenElement(252, "tr");
                tabla.AddMarkupContent(253, "<td colspan=\"6\" align=\"right\">Comentarios:</td>\n                                ");
                tabla.OpenElement(254, "td");
                tabla.OpenElement(255, "textarea");
                tabla.AddAttribute(256, "type", "text");
                tabla.AddAttribute(257, "class", "form-control form-control-sm");
                tabla.AddAttribute(258, "placeholder", "Comentarios");
                tabla.AddAttribute(259, "value", BindConverter.FormatValue(ComentariosdeAjuste));
                // The comment textarea binds to the local ComentariosdeAjuste, which AddToAjuste
                // requires to be non-empty before it accepts the adjustment.
                tabla.AddAttribute(260, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => ComentariosdeAjuste = valor, ComentariosdeAjuste));
                tabla.SetUpdatesAttributeName("value");
                tabla.CloseElement();
                tabla.CloseElement();
                tabla.CloseElement();
            }
            tabla.CloseElement();
            tabla.CloseElement();
            tabla.CloseElement();
        }

        /// <summary>
        /// Starts the three loads one after another without awaiting them; the two list loads call
        /// StateHasChanged themselves when their data arrives, so the dropdowns appear as responses
        /// come in.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            CargarMetodosdePago();
            CargarClientes();
            ObtenerAjuste(); 
        }
        /// <summary>
        /// Loads payment methods from api/Sat, replaces the list and asks for a render so the
        /// payment-method Select2 shows up.
        /// </summary>
        private async Task CargarMetodosdePago()
        {
            var response = await repositorio.Get<List<MetododePago>>("api/Sat");
            ListaMetododePago = response.Response;
            StateHasChanged();
        }
        /// <summary>
        /// Loads all customers from api/Cliente, replaces the list and asks for a render so the
        /// customer Select2 shows up.
        /// </summary>
        private async Task CargarClientes()
        {
            var response = await repositorio.Get<List<Cliente>>("api/Cliente");
            ListaClientes = response.Response;
            StateHasChanged();
        }
        /// <summary>
        /// Handles a customer pick: the customer is stored both in the component and in the shared
        /// order, then that customer's installments are fetched.
        /// </summary>
        private async Task CargarContratos(Cliente item)
        {
            ClienteSeleccionado = item;
            ProveedorEstado.OrdenParaContrato.Cliente = ClienteSeleccionado;
            await BuscarParcialidades(ClienteSeleccionado.ClienteId);
        }
        /// <summary>
        /// Fetches the installments available for an order for the given customer id and replaces
        /// the add-row list; it has no StateHasChanged of its own, so the render comes from the
        /// event callback that awaited it.
        /// </summary>
        private async Task BuscarParcialidades(Guid id)
        {                       
            var response = await repositorio.Get<List<ContratoenParcialidades>>($"api/Contrato/ParcialidadesparaOrden/{id}");             
            ListaContratoenParcialidades = response.Response;
        }
        /// <summary>
        /// Starts the add row again for a new pick: quantity back to "1" and the given installment
        /// as the current selection.
        /// </summary>
        private async Task OnSelected(ContratoenParcialidades item)
        {
            Quantity = "1";
            ShowItem = true;
            ContratoenParcialidadesSeleccionado = item;
        }
        /// <summary>
        /// System settings loaded from api/Consola; AddToCart passes them to ajuste to decide
        /// whether each new entry shows prices with taxes.
        /// </summary>
        public List<ConfiguracionAjustes> Ajustes { get; set; }
        public async Task ObtenerAjuste()
        {
            var result = await repositorio.Get<List<ConfiguracionAjustes>>($"api/Consola");
            Ajustes = result.Response;
        }
        /// <summary>
        /// Turns the picked installment into a new cart entry with its own Guid, the typed
        /// quantity, the net and gross prices of the installment and the tax-display flag, then
        /// resets the add row. Nothing is checked for an installment already in the cart, so adding
        /// the same one twice gives two rows.
        /// </summary>
        private async Task AddToCart()
        {
            if (ContratoenParcialidadesSeleccionado == null)
            {
                // With nothing picked the button does nothing, which keeps a null installment out
                // of the cart.
                return;
            }
            if (!int.TryParse(Quantity, out var cantidadValida))
            {
                await mostrarMensajes.MostrarMensajeError("Debes escribir una cantidad válida");
                return;
            }
            /*Creamos la parcialidad*/
            ParcialidadesCarrito parcialidades = new ParcialidadesCarrito
            {
                ParcialidadesCarritoId = Guid.NewGuid(),
                Cantidad = cantidadValida,
                ContratoenParcialidades = ContratoenParcialidadesSeleccionado,               
                ImporteSinImpuestos = ContratoenParcialidadesSeleccionado.Subtotal_ajustado,
                ImporteConImpuestos = ContratoenParcialidadesSeleccionado.PagoEsperadoRedondeado,
                VerImporteConImpuestos = ajuste.ObtenerAjustesGlobalesBoolPrecioConImpuestos(Ajustes)
            };
            // After the entry is added, the quantity goes back to "1" and the selection to null,
            // so the add row shows "-" cells again.
            ProveedorEstado.OrdenParaContrato.CarritoContrato.Parcialidades.Add(parcialidades);
            Quantity = "1";
            ContratoenParcialidadesSeleccionado = null;
            ShowItem = false;
        }
        /// <summary>
        /// Removes the entry the clicked row captured; Remove takes out the first matching element
        /// of the list.
        /// </summary>
        private async Task RemoveItem(ParcialidadesCarrito Item)
        {
            ProveedorEstado.OrdenParaContrato.CarritoContrato.Parcialidades.Remove(Item);
        }
        /// <summary>
        /// For a checkbox, Blazor delivers the checked state as a bool in ChangeEventArgs.Value,
        /// which is cast and stored in the cart flag.
        /// </summary>
        private async Task CheckChanged(ChangeEventArgs ev)
        {
            ProveedorEstado.OrdenParaContrato.CarritoContrato.Ajuste_CuadrarCantidades = (bool)ev.Value!;
        }
        /// <summary>
        /// Copies the draft amount and comment into the cart only when a comment has been typed;
        /// otherwise an error message is shown and the cart keeps its previous adjustment. E.g.
        /// 15.75 with any non-empty comment sets ImporteparaAjustar to 15.75.
        /// </summary>
        private async Task AddToAjuste()
        {
            // Only the exact empty string is refused; a comment made only of spaces is accepted.
            if(ComentariosdeAjuste == "")
            {
                await mostrarMensajes.MostrarMensajeError("Debes de escribir un comentario sobre el ajuste");
            }
            else
            {
                ProveedorEstado.OrdenParaContrato.CarritoContrato.ImporteparaAjustar = ImporteAjustar;
                ProveedorEstado.OrdenParaContrato.CarritoContrato.ComentariosdeAjuste = ComentariosdeAjuste;
            }
            

        }
        /// <summary>
        /// Clears the adjustment in the cart and in the local drafts, so the inputs show 0 and an
        /// empty comment on the next render.
        /// </summary>
        private async Task RemoveAjuste()
        {
            ProveedorEstado.OrdenParaContrato.CarritoContrato.ComentariosdeAjuste = "";
            ProveedorEstado.OrdenParaContrato.CarritoContrato.ImporteparaAjustar = decimal.Zero;
            ImporteAjustar = default;
            ComentariosdeAjuste = "";
        }
        
        /// <summary>
        /// Runs whenever parameters are set, including when the cascading ProveedorEstado arrives;
        /// a new order is made only when none exists, so an order already in ProveedorEstado is
        /// kept.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if(ProveedorEstado.OrdenParaContrato == null)
            {
                await InicializarOrdenparaContrato();
            }
            hasLoaded = true;

        }
        
        private bool ShowItem = false;
        /// <summary>
        /// Starts a fresh draft order: a new order with an empty cart, a new cart id, draft status
        /// and the current local time as creation date. It then empties the customer selection and
        /// both dropdown lists and reloads them, which makes the Select2 components be rebuilt
        /// without a selection.
        /// </summary>
        public async Task InicializarOrdenparaContrato()
        {
            /*Inicializar orden*/
            ProveedorEstado.OrdenParaContrato = new OrdenParaContrato();

            // Cart defaults: an empty entry list, a lifetime of 100 seconds counted from
            // UltimoAcceso, no adjustment amount or comment, and the adjustment switch off.
            ProveedorEstado.OrdenParaContrato.CarritoContrato = new CarritoContrato
            {
                Parcialidades = new List<ParcialidadesCarrito>(),
                TiempoDeVidaEnSegundos = 100,
                UltimoAcceso = DateTime.Now,
                ImporteparaAjustar = decimal.Zero,
                ComentariosdeAjuste  = "",
                Ajuste_CuadrarCantidades = false
            };
            ProveedorEstado.OrdenParaContrato.CarritoContrato.CarritoContratoId = Guid.NewGuid();
            ProveedorEstado.OrdenParaContrato.EsBorrador = true;
            ProveedorEstado.OrdenParaContrato.FechaCreacion = DateTime.Now;

            ClienteSeleccionado = null;
            ListaMetododePago = new List<MetododePago>();
            ListaClientes = new List<Cliente>();
            // The lists are reloaded in order and awaited, so both dropdowns are filled again
            // before the method returns.
            await CargarMetodosdePago();
            await CargarClientes();

        }
        /// <summary>
        /// Saves only when the cart has at least one entry; otherwise an error message is shown and
        /// nothing is sent. The saving itself is done by ProveedorEstado.GuardarOrdenContrato on
        /// the shared order.
        /// </summary>
        public async Task GuardarOrdenContrato()
        {
            if (ProveedorEstado.OrdenParaContrato.CarritoContrato.Parcialidades.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("Debes seleccionar al menos una parcialidad");
                return;
            }
            else
            {
                await ProveedorEstado.GuardarOrdenContrato();
            }
        }

        private bool hasLoaded;
    }
}
