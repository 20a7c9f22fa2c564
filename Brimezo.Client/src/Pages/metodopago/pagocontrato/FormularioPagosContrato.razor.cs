/*
 * Renders a page for recording one payment against several pending contract orders, building its
 * markup by hand in BuildRenderTree instead of from Razor markup. On initialization it reads the
 * client id from the cascading ProveedorEstado and loads that client's unpaid orders. After the
 * first render it loads the bank, bank-account, payment-form and currency catalogs. The user picks
 * an order in a Select2 and presses Añadir, which appends a DetallePago to ListaDetallesAPagar
 * unless that order is already there, then types the amount for each row. The deposit card, bound
 * field by field to the shared pago object, appears only once at least one row exists. GuardarPago
 * completes pago, posts it and returns to the orders index.
 */
using Markdig;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Alerta;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Sat;
using System.Globalization;
using System.Linq.Expressions;
using System.Net;
using Brimezo.Client.Pages.carrito;

namespace Brimezo.Client.Pages.metodopago.pagocontrato
{
    /// <summary>
    /// Routable page; it expects a cascading ProveedorEstado whose OrdenParaContrato and its
    /// Cliente are already set, because initialization, the client card and saving all read them
    /// directly.
    /// </summary>
    [Route("/formulario-pagocontrato")]
    public class FormularioPagosContrato : ComponentBase
    {
        /// <summary>
        /// Options for the order-search Select2; replaced as a whole by the server result in
        /// OrdenesSinPago, never edited item by item.
        /// </summary>
        private List<OrdenParaContrato> ListaOrdenesPagoPendiente = new List<OrdenParaContrato>();
        /// <summary>
        /// Supplies the ClienteId used to query unpaid orders and stamped on the payment, the
        /// Cliente shown in the account card, and the ClienteProveedor flag that decides
        /// EfectoDelPago.
        /// </summary>
        [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; }
        /// <summary>
        /// One DetallePago per order the user added, in insertion order, which is also the table
        /// row order; a nonempty list is what makes the deposit card render, and this same list
        /// object becomes pago.DetalledePagos on save.
        /// </summary>
        List<DetallePago> ListaDetallesAPagar = new List<DetallePago>();
        /// <summary>
        /// Set only by CargarOrdenPago when the Select2 changes; while it is null the Añadir button
        /// is not rendered.
        /// </summary>
        OrdenParaContrato OrdenSeleccionada { get; set; }
        /// <summary>
        /// Single payment object that every deposit input writes into directly through its
        /// ValueChanged callback, so its fields always hold what is on screen.
        /// </summary>
        Pago pago = new Pago();
        /// <summary>
        /// Duplicate-order warning; an empty string means no alert is rendered, and
        /// AgregarAListaPagar either sets it or clears it on every add attempt.
        /// </summary>
        public string MsnOrdenyaseleccionada = "";

        /// <summary>
        /// Catalog lists start empty so their Select2 controls have data to bind before
        /// OnAfterRender replaces them with server results.
        /// </summary>
        private List<Bancos> ListaBancos { get; set; } = new List<Bancos>();
        private List<CuentasBancarias> ListaCuentasBancarias { get; set; } = new List<CuentasBancarias>();
        private List<FormadePago> ListaFormadePago { get; set; } = new List<FormadePago>();
        private List<Moneda> ListaMonedas { get; set; } = new List<Moneda>();


        /// <summary>
        /// Lays out the page top to bottom: header card, a two-column card with the client data on
        /// the left and the order search on the right, the orders table, and the deposit card. Each
        /// sequence number is a constant tied to its call site so the renderer's diff can match
        /// frames between renders; numbers only need to increase within one builder, and every
        /// child fragment starts its own numbering.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            AgregarEncabezado(builder);
            builder.AddMarkupContent(19, "\n\n");
            builder.OpenComponent<CardDoble>(20);
            // The lambda receives the builder for CardDoble's child content, so sequence numbers
            // 22 to 117 live in that fragment and do not collide with the outer ones.
            builder.AddComponentParameter(21, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(22);
                doble.AddComponentParameter(23, "ChildContent", (RenderFragment)AgregarDatosCliente);
                doble.CloseComponent();
                doble.AddMarkupContent(115, "\n    ");
                doble.OpenComponent<CardDobleDerecha>(116);
                doble.AddComponentParameter(117, "ChildContent", (RenderFragment)AgregarBusquedaOrden);
                doble.CloseComponent();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(158, "\n\n");
            AgregarOrdenesAPagar(builder);
            // The deposit form and its Guardar button only exist after at least one order has been
            // added; clearing the list is never done here, so once shown it stays.
            if (ListaDetallesAPagar.Count > 0)
            {
                AgregarDatosDeposito(builder);
            }
        }

        /// <summary>
        /// Title card with a decorative corner image hidden on small screens; it uses sequence
        /// numbers 0 to 14 in the root builder, ahead of the 19 and later used by BuildRenderTree.
        /// </summary>
        private void AgregarEncabezado(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardMedia>(3);
                card.AddComponentParameter(4, "Class", "bg-holder d-none d-lg-block bg-card");
                card.AddComponentParameter(5, "Image", "../assets/img/illustrations/corner-4.png");
                card.CloseComponent();
                card.AddMarkupContent(6, "\n    ");
                card.OpenComponent<CardContenido>(7);
                card.AddComponentParameter(8, "Class", "card-body");
                card.AddComponentParameter(9, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(10, "div");
                    contenido.AddAttribute(11, "class", "row");
                    contenido.OpenElement(12, "div");
                    contenido.AddAttribute(13, "class", "col-lg-8");
                    AgregarTexto(contenido, 14, Typo.h5, "mb-0", "Registrar Pago");
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Left half of the two-column card: a header plus name, company name, email and tax id of
        /// the cascading client, each shown as a label and value row.
        /// </summary>
        private void AgregarDatosCliente(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(24);
            builder.AddComponentParameter(25, "Class", "card mb-3");
            builder.AddComponentParameter(26, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<Card>(27);
                card.AddComponentParameter(28, "Class", "card-header");
                card.AddComponentParameter(29, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(30, "div");
                    cabecera.AddAttribute(31, "class", "row align-items-center");
                    cabecera.OpenElement(32, "div");
                    cabecera.AddAttribute(33, "class", "col");
                    AgregarTexto(cabecera, 34, Typo.h5, "mb-0", "Cliente");
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(39, "\n            ");
                card.OpenComponent<CardContenido>(40);
                card.AddComponentParameter(41, "Class", "card-body bg-light border-top");
                card.AddComponentParameter(42, "ChildContent", (RenderFragment)(contenido =>
                {
                    // Read each time the fragment renders, not captured once, so the rows follow
                    // whatever OrdenParaContrato the cascading state holds at that render.
                    var cliente = ProveedorEstado.OrdenParaContrato.Cliente;
                    contenido.OpenElement(43, "div");
                    contenido.AddAttribute(44, "class", "row");
                    contenido.OpenElement(45, "div");
                    contenido.AddAttribute(46, "class", "col-lg col-xxl-5");
                    AgregarTexto(contenido, 47, Typo.h6, "font-weight-semi-bold ls mb-3 text-uppercase", "Información de la cuenta");
                    contenido.AddMarkupContent(52, "\n                        ");
                    // AgregarFilaDato takes the value column as a RenderFragment, so this row
                    // passes plain text while the Email row passes a link and the Rfc row passes
                    // styled text.
                    AgregarFilaDato(contenido, 53, "Nombre", fila => fila.AddContent(0, cliente.Nombre));
                    contenido.AddMarkupContent(66, "\n                        ");
                    AgregarFilaDato(contenido, 67, "Razón Social", fila => fila.AddContent(0, cliente.Razon_social));
                    contenido.AddMarkupContent(80, "\n                        ");
                    AgregarFilaDato(contenido, 81, "Email", fila =>
                    {
                        fila.OpenComponent<Enlace>(0);
                        fila.AddComponentParameter(1, "Href", "mailto:" + cliente.Email);
                        fila.AddComponentParameter(2, "ChildContent", (RenderFragment)(enlace => enlace.AddContent(0, cliente.Email)));
                        fila.CloseComponent();
                    });
                    contenido.AddMarkupContent(97, "\n                        ");
                    AgregarFilaDato(contenido, 98, "Rfc", fila => AgregarTexto(fila, 0, Typo.body2, "font-italic text-400 mb-1", cliente.Rfc));
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Right half of the two-column card: a Select2 of pending orders labelled by folio, the
        /// duplicate warning when present, and an Añadir button once an order is chosen.
        /// </summary>
        private void AgregarBusquedaOrden(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(118);
            builder.AddComponentParameter(119, "Class", "card h-100");
            builder.AddComponentParameter(120, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(121);
                card.AddComponentParameter(122, "Class", "card-header");
                card.AddComponentParameter(123, "ChildContent", (RenderFragment)(cabecera => AgregarTexto(cabecera, 124, Typo.h5, "mb-0", "Buscar Orden sin Pago")));
                card.CloseComponent();
                card.AddMarkupContent(129, "\n            ");
                card.OpenComponent<CardContenido>(130);
                card.AddComponentParameter(131, "Class", "bg-light card-body");
                card.AddComponentParameter(132, "ChildContent", (RenderFragment)(contenido =>
                {
                    // Each option is labelled with the order folio as text; picking one calls
                    // CargarOrdenPago, and because that callback is bound to this component, the
                    // page re-renders and reveals the button.
                    AgregarSelect2(contenido, 133, "orden-pendiente-pago", ListaOrdenesPagoPendiente,
                        item => item.FolioOrdenParaContrato.ToString(),
                        OrdenSeleccionada,
                        EventCallback.Factory.Create<OrdenParaContrato>(this, CargarOrdenPago),
                        () => OrdenSeleccionada);
                    contenido.AddMarkupContent(141, "\n                <br>\n                ");
                    contenido.OpenElement(142, "div");
                    contenido.AddAttribute(143, "class", "d-flex justify-content-between fs--1 mb-1");
                    // The wrapping flex div always renders; only the alert inside it depends on
                    // the message being nonempty.
                    if (MsnOrdenyaseleccionada != "")
                    {
                        contenido.OpenComponent<Alerta>(144);
                        contenido.AddComponentParameter(145, "Class", "alert alert-danger");
                        contenido.AddComponentParameter(146, "ChildContent", (RenderFragment)(alerta => alerta.AddContent(147, MsnOrdenyaseleccionada)));
                        contenido.CloseComponent();
                    }
                    contenido.CloseElement();
                    contenido.AddMarkupContent(148, "\n                ");
                    contenido.OpenComponent<Divisor>(149);
                    contenido.CloseComponent();
                    // The button appears only after the Select2 has produced a selection, so
                    // AgregarAListaPagar always receives an order.
                    if (OrdenSeleccionada != null)
                    {
                        contenido.OpenComponent<Boton>(150);
                        contenido.AddComponentParameter(151, "Class", "btn btn-primary btn-block");
                        contenido.AddComponentParameter(152, "ButtonType", ButtonType.Button);
                        // The lambda reads OrdenSeleccionada when clicked, not when rendered, so
                        // it adds whatever order is selected at click time.
                        contenido.AddComponentParameter(153, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AgregarAListaPagar(OrdenSeleccionada)));
                        contenido.AddComponentParameter(154, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Icono>(155);
                            boton.AddComponentParameter(156, "Icon", "fa fa-plus mr-2");
                            boton.CloseComponent();
                            boton.AddContent(157, "Añadir");
                        }));
                        contenido.CloseComponent();
                    }
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Orders table, always rendered with its header; its body has one row per DetallePago,
        /// showing folio, client name, outstanding debt and an editable amount to pay.
        /// </summary>
        private void AgregarOrdenesAPagar(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(159);
            builder.AddComponentParameter(160, "Class", "card mb-3");
            builder.AddComponentParameter(161, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(162);
                card.AddComponentParameter(163, "Class", "card-header");
                card.AddComponentParameter(164, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(165, "div");
                    cabecera.AddAttribute(166, "class", "row justify-content-between");
                    cabecera.OpenElement(167, "div");
                    cabecera.AddAttribute(168, "class", "col-md-auto");
                    AgregarTexto(cabecera, 169, Typo.h5, "mb-3 mb-md-0", "Ordenes a Pagar:");
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(174, "\n    ");
                card.OpenComponent<CardContenido>(175);
                card.AddComponentParameter(176, "Class", "card-body");
                card.AddComponentParameter(177, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(178, "div");
                    contenido.AddAttribute(179, "class", "table-responsive");
                    contenido.OpenElement(180, "table");
                    contenido.AddAttribute(181, "class", "table table-hover table-striped text-center");
                    // Static header markup emitted as one frame, so the diff never has to compare
                    // its cells.
                    contenido.AddMarkupContent(182, "<thead class=\"thead-dark\"><tr><th scope=\"col\">Folio Orden</th>\n                        <th scope=\"col\">Cliente</th>\n                        <th scope=\"col\">Adeudo Orden</th>\n                        <th scope=\"col\">Importe a Pagar</th></tr></thead>\n                ");
                    contenido.OpenElement(183, "tbody");
                    if (ListaDetallesAPagar.Count > 0)
                    {
                        // Every row reuses sequence numbers 184 to 196 and has no key, so the diff
                        // matches rows by position; rows are only ever appended, which keeps
                        // existing rows in place.
                        foreach (var detalle in ListaDetallesAPagar)
                        {
                            contenido.OpenElement(184, "tr");
                            contenido.OpenElement(185, "td");
                            contenido.AddContent(186, detalle.OrdenParaContrato.FolioOrdenParaContrato);
                            contenido.CloseElement();
                            contenido.AddMarkupContent(187, "\n                                ");
                            contenido.OpenElement(188, "td");
                            contenido.AddContent(189, detalle.OrdenParaContrato.Cliente.Nombre);
                            contenido.CloseElement();
                            contenido.AddMarkupContent(190, "\n                                ");
                            contenido.OpenElement(191, "td");
                            // Formatted with en-US currency rules whatever the browser culture,
                            // e.g. 1234.5 renders as $1,234.50.
                            contenido.AddContent(192, detalle.OrdenParaContrato.AdeudoPendiente.ToString("C", new CultureInfo("en-US").NumberFormat));
                            contenido.CloseElement();
                            contenido.AddMarkupContent(193, "\n                                ");
                            contenido.OpenElement(194, "td");
                            // Each row's input writes straight into its own DetallePago because
                            // the foreach variable is a fresh capture per iteration; the amount
                            // typed here is sent as part of the list on save.
                            contenido.OpenComponent<CampoNumero<decimal>>(195);
                            contenido.AddComponentParameter(196, "Value", detalle.ImportePagado);
                            contenido.AddComponentParameter(197, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => detalle.ImportePagado = valor));
                            contenido.CloseComponent();
                            contenido.CloseElement();
                            contenido.CloseElement();
                        }
                    }
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Deposit card: date, bank, bank account, payment form, payment modality, currency and
        /// comments, each bound to a property of pago, with a footer Guardar button that runs
        /// GuardarPago.
        /// </summary>
        private void AgregarDatosDeposito(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(198);
            builder.AddComponentParameter(199, "Class", "card mb-3");
            builder.AddComponentParameter(200, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(201);
                card.AddComponentParameter(202, "Class", "card-header");
                card.AddComponentParameter(203, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(204, "div");
                    cabecera.AddAttribute(205, "class", "row align-items-center");
                    cabecera.OpenElement(206, "div");
                    cabecera.AddAttribute(207, "class", "col");
                    AgregarTexto(cabecera, 208, Typo.h5, "mb-0", "Datos del Depósito");
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(213, "\n        ");
                card.OpenComponent<CardContenido>(214);
                card.AddComponentParameter(215, "Class", "card-body bg-light border-top");
                card.AddComponentParameter(216, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(217, "div");
                    contenido.AddAttribute(218, "class", "form-row");

                    contenido.OpenElement(219, "div");
                    contenido.AddAttribute(220, "class", "col-sm-3");
                    contenido.OpenElement(221, "div");
                    contenido.AddAttribute(222, "class", "form-group");
                    AgregarEtiqueta(contenido, 223, "fechapago", "Fecha de Pago");
                    contenido.AddMarkupContent(227, "\n                        ");
                    // Nullable date input; it shows DateTime.Now on first display because
                    // OnInitializedAsync sets pago.FechaPago before the first render.
                    contenido.OpenComponent<InputFecha<DateTime?>>(228);
                    contenido.AddComponentParameter(229, "Value", pago.FechaPago);
                    contenido.AddComponentParameter(230, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, valor => pago.FechaPago = valor));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.AddMarkupContent(231, "\n                ");

                    contenido.OpenElement(232, "div");
                    contenido.AddAttribute(233, "class", "col-sm-3");
                    AgregarEtiqueta(contenido, 234, "banco", "Bancos");
                    contenido.AddMarkupContent(238, "\n                    ");
                    // Selecting a bank stores the whole Bancos object in pago.Bancos, not just an
                    // id; the options are labelled by Nombre.
                    AgregarSelect2(contenido, 239, "simple-banco", ListaBancos,
                        item => item.Nombre,
                        pago.Bancos,
                        EventCallback.Factory.Create<Bancos>(this, item => pago.Bancos = item),
                        () => pago.Bancos);
                    contenido.CloseElement();
                    contenido.AddMarkupContent(247, "\n                ");

                    contenido.OpenElement(248, "div");
                    contenido.AddAttribute(249, "class", "col-sm-3");
                    AgregarEtiqueta(contenido, 250, "cuenta-bancaria", "Cuenta Bancarías");
                    contenido.AddMarkupContent(254, "\n                    ");
                    // Same pattern for bank accounts: labelled by Nombre, the chosen
                    // CuentasBancarias object stored on pago.
                    AgregarSelect2(contenido, 255, "simple-cuentacontable", ListaCuentasBancarias,
                        item => item.Nombre,
                        pago.CuentasBancarias,
                        EventCallback.Factory.Create<CuentasBancarias>(this, item => pago.CuentasBancarias = item),
                        () => pago.CuentasBancarias);
                    contenido.CloseElement();
                    contenido.AddMarkupContent(263, "\n                ");

                    contenido.OpenElement(264, "div");
                    contenido.AddAttribute(265, "class", "col-sm-3");
                    AgregarEtiqueta(contenido, 266, "forma-pago", "Forma de Pago");
                    contenido.AddMarkupContent(270, "\n                    ");
                    // Payment forms are labelled by their ClaveFormaPago code rather than a
                    // description.
                    AgregarSelect2(contenido, 271, "simple-formapago", ListaFormadePago,
                        item => item.ClaveFormaPago,
                        pago.FormadePago,
                        EventCallback.Factory.Create<FormadePago>(this, item => pago.FormadePago = item),
                        () => pago.FormadePago);
                    contenido.CloseElement();
                    contenido.AddMarkupContent(279, "\n                ");

                    contenido.OpenElement(280, "div");
                    contenido.AddAttribute(281, "class", "col-sm-4");
                    AgregarEtiqueta(contenido, 282, "modalidad-pago", "Modalidad de Pago");
                    contenido.AddMarkupContent(286, "\n                    ");
                    // Plain select bound by hand: the current enum value is written with
                    // BindConverter, the onchange binder parses the chosen option string back into
                    // ModalidaddePago and assigns it, and SetUpdatesAttributeName tells the
                    // renderer the browser changes "value" itself so the diff keeps that attribute
                    // in sync.
                    contenido.OpenElement(287, "select");
                    contenido.AddAttribute(288, "class", "form-control form-control-sm");
                    contenido.AddAttribute(289, "value", BindConverter.FormatValue(pago.ModalidaddePago));
                    contenido.AddAttribute(290, "onchange", EventCallback.Factory.CreateBinder<ModalidaddePago>(this, valor => pago.ModalidaddePago = valor, pago.ModalidaddePago));
                    contenido.SetUpdatesAttributeName("value");
                    // Placeholder option listed first, ahead of the enum members.
                    contenido.OpenElement(291, "option");
                    contenido.AddAttribute(292, "value", "0");
                    contenido.AddContent(293, "Seleccione una Categoría");
                    contenido.CloseElement();
                    // One option per member of ModalidaddePago; both the value attribute and the
                    // text come from the member's ToString, i.e. its name, which is what the
                    // binder parses back.
                    foreach (var categoria in Enum.GetValues(typeof(ModalidaddePago)))
                    {
                        contenido.OpenElement(294, "option");
                        contenido.AddAttribute(295, "value", categoria);
                        contenido.AddContent(296, categoria);
                        contenido.CloseElement();
                    }
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.AddMarkupContent(297, "\n                ");

                    contenido.OpenElement(298, "div");
                    contenido.AddAttribute(299, "class", "col-sm-4");
                    AgregarEtiqueta(contenido, 300, "tipo-cambio", "Tipo de Cambio");
                    contenido.AddMarkupContent(304, "\n                    ");
                    // Although labelled Tipo de Cambio, this picks a Moneda, shown by NombreMoneda
                    // and stored whole in pago.Moneda.
                    AgregarSelect2(contenido, 305, "simple-tipodecambio", ListaMonedas,
                        item => item.NombreMoneda,
                        pago.Moneda,
                        EventCallback.Factory.Create<Moneda>(this, item => pago.Moneda = item),
                        () => pago.Moneda);
                    contenido.CloseElement();
                    contenido.AddMarkupContent(313, "\n                ");

                    contenido.OpenElement(314, "div");
                    contenido.AddAttribute(315, "class", "col-sm-4");
                    contenido.OpenElement(316, "div");
                    contenido.AddAttribute(317, "class", "form-group");
                    AgregarEtiqueta(contenido, 318, "comentarios", "Comentarios");
                    contenido.AddMarkupContent(322, "\n                        ");
                    // Two-row text input for free comments, written back to pago.Comentarios on
                    // each change.
                    contenido.OpenComponent<CampoTexto<string>>(323);
                    contenido.AddComponentParameter(324, "id", "comentarios");
                    contenido.AddComponentParameter(325, "Filas", 2);
                    contenido.AddComponentParameter(326, "Value", pago.Comentarios);
                    contenido.AddComponentParameter(327, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => pago.Comentarios = valor));
                    contenido.CloseComponent();
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.CloseElement();
                }));
                card.CloseComponent();
                card.AddMarkupContent(328, "\n        ");
                card.OpenComponent<CardAcciones>(329);
                card.AddComponentParameter(330, "Class", "card-footer border-top text-right");
                card.AddComponentParameter(331, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenComponent<Boton>(332);
                    acciones.AddComponentParameter(333, "Class", "btn btn-falcon-default btn-sm mr-2");
                    // Saving runs from this button only; nothing disables it, so every click posts
                    // pago again.
                    acciones.AddComponentParameter(334, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarPago));
                    acciones.AddComponentParameter(335, "ChildContent", (RenderFragment)(boton =>
                    {
                        boton.OpenComponent<Icono>(336);
                        boton.AddComponentParameter(337, "Icon", "fas fa-check fs--2 mr-1");
                        boton.CloseComponent();
                        boton.AddContent(338, "Guardar");
                    }));
                    acciones.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Renders a Texto component with a typography style, CSS class and literal text. Wrapping
        /// it in a region keyed by the caller's sequence number lets the inner frames always use 0
        /// to 3 without clashing with the caller's numbering, which is why all these helpers can be
        /// called from any fragment.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddComponentParameter(1, "Typo", typo);
            builder.AddComponentParameter(2, "Class", clase);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders one label and value row: the label as semi-bold body text in a narrow column,
        /// and the caller's RenderFragment in the remaining column; the nested AgregarTexto gets
        /// number 4 inside this region.
        /// </summary>
        private static void AgregarFilaDato(RenderTreeBuilder builder, int secuencia, string etiqueta, RenderFragment valor)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-5 col-sm-4");
            AgregarTexto(builder, 4, Typo.body2, "font-weight-semi-bold mb-1", etiqueta);
            builder.CloseElement();
            builder.AddMarkupContent(5, "\n                            ");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "col");
            builder.AddContent(8, valor);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders an InputLabel whose "for" parameter carries the id of the control it labels,
        /// with the given text as content.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string para, string texto)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<InputLabel>(0);
            builder.AddComponentParameter(1, "for", para);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, texto)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Renders a Select2 over any reference type: Data supplies the options, TextExpression
        /// turns each item into its label, Value is the current selection, ValueChanged receives
        /// the newly picked item, and ValueExpression names the bound member following Blazor's
        /// two-way binding convention. All selects share the "Seleccionar" placeholder, and the
        /// region keeps the component's 0 to 7 numbering local.
        /// </summary>
        private static void AgregarSelect2<TItem>(RenderTreeBuilder builder, int secuencia, string id, List<TItem> datos,
            Func<TItem, string> texto, TItem valor, EventCallback<TItem> alCambiar, Expression<Func<TItem>> expresion)
            where TItem : class
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Select2<TItem>>(0);
            builder.AddComponentParameter(1, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(2, "Id", id);
            builder.AddComponentParameter(3, "Data", datos);
            builder.AddComponentParameter(4, "TextExpression", texto);
            builder.AddComponentParameter(5, "Value", valor);
            builder.AddComponentParameter(6, "ValueChanged", alCambiar);
            builder.AddComponentParameter(7, "ValueExpression", expresion);
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Runs before the first render: sets the default payment date to the local current time,
        /// then loads the unpaid orders for the cascading client.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            pago.FechaPago = DateTime.Now;
            await OrdenesSinPago(ProveedorEstado.OrdenParaContrato.ClienteId);
        }
        /// <summary>
        /// Fetches the client's unpaid orders. A 404 sends the user back to the contract orders
        /// index; any other error shows the response body through the message service and leaves
        /// the list empty; success replaces the Select2 data and asks for a re-render so it
        /// appears.
        /// </summary>
        private async Task OrdenesSinPago(Guid ClienteId)
        {
            var responseHttp = await repositorio.Get<List<OrdenParaContrato>>($"api/Contrato/OrdenesSinPago/{ClienteId}");

            if (responseHttp.Error)
            {
                if (responseHttp.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenescontrato");
                }
                else
                {
                    var mensajeError = await responseHttp.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                ListaOrdenesPagoPendiente = responseHttp.Response;
                StateHasChanged();
            }


        }
        /// <summary>
        /// Only records the selection; the re-render that shows the Añadir button comes from the
        /// EventCallback, created with this component as receiver.
        /// </summary>
        private async Task CargarOrdenPago(OrdenParaContrato ordenSeleccionada)
        {
            OrdenSeleccionada = ordenSeleccionada;
        }
        /// <summary>
        /// Adds the order as a new DetallePago unless one with the same OrdenParaContratoId is
        /// already listed. With orders A and B listed, adding B leaves the list unchanged and sets
        /// the warning; adding C appends a third row and clears the warning. The amount to pay is
        /// not set here; the user types it in the table afterwards.
        /// </summary>
        async Task AgregarAListaPagar(OrdenParaContrato ordenAgregar)
        {
            bool existe = false;

            // Scans the whole list; existe ends true if any row carries the same order id.
            foreach (var item in ListaDetallesAPagar)
            {
                if (ordenAgregar.OrdenParaContratoId == item.OrdenParaContratoId)
                {
                    existe = true;
                }
            }
            if (existe == false)
            {
                DetallePago detallePago = new DetallePago();
                detallePago.OrdenParaContratoId = ordenAgregar.OrdenParaContratoId;
                detallePago.OrdenParaContrato = ordenAgregar;
                ListaDetallesAPagar.Add(detallePago);

                MsnOrdenyaseleccionada = "";
            }
            
            else
            {

                MsnOrdenyaseleccionada = "Ya hay una orden seleccionada con ese folio";
            }




        }
        
        /// <summary>
        /// On the first render only, loads the four deposit catalogs one after another in a fixed
        /// order: banks, bank accounts, payment forms, currencies. Each list is assigned from the
        /// response and followed by a re-render, so each Select2 fills as soon as its own request
        /// completes rather than after all four.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                var nuevoHttp = await repositorio.Get<List<Bancos>>("api/Bancos");
                ListaBancos = nuevoHttp.Response;
                StateHasChanged();

                var nuevoHttp2 = await repositorio.Get<List<CuentasBancarias>>("api/CuentasBancarias/ListaCuentasBancarias");
                ListaCuentasBancarias = nuevoHttp2.Response;
                StateHasChanged();


                var nuevoHttpfp = await repositorio.Get<List<FormadePago>>("api/Sat/Formadepago");
                ListaFormadePago = nuevoHttpfp.Response;
                StateHasChanged();

                var nuevoHttpM = await repositorio.Get<List<Moneda>>("api/Sat/Moneda");
                ListaMonedas = nuevoHttpM.Response;
                StateHasChanged();
            }
        }
        /// <summary>
        /// Completes and posts the payment. The payment effect comes from whether the cascading
        /// entity is a client or a supplier, the listed details and the client id are attached, and
        /// the result is posted. A 404 returns to the orders index; any other error shows the
        /// response body and keeps the page and its data for another try; success shows a
        /// confirmation and then navigates to the index.
        /// </summary>
        private async Task GuardarPago()
        {
           

            // A Cliente records the payment as Ingreso; every other ClienteProveedor value records
            // it as Egreso.
            if (ProveedorEstado.OrdenParaContrato.Cliente.ClienteProveedor == ClienteProveedor.Cliente)
            {
                pago.EfectoDelPago = EfectoDelPago.debe;
            }
            else
            {
                pago.EfectoDelPago = EfectoDelPago.haber;
            }
            // Assigns the same list the table edits, so the amounts typed per row travel with the
            // payment without copying.
            pago.DetalledePagos = ListaDetallesAPagar;
            

            pago.ClienteId = ProveedorEstado.OrdenParaContrato.ClienteId;
            // All deposit fields go out exactly as bound; nothing here checks that a bank,
            // account, form or currency was chosen.
            var httpResponse = await repositorio.Post<Pago>("api/Pagos", pago);
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo($"/indice-ordenescontrato");
                }
                else
                {
                    var mensajeError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajeError);
                }
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso($"Pago Guardado");
                navigationManager.NavigateTo($"/indice-ordenescontrato");
            }

        }


        [Inject] private IJSRuntime JS { get; set; }
        /// <summary>
        /// Used to return to the contract orders index after a 404 or after a successful save.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; }
        /// <summary>
        /// Shows the server's error body on failures and the confirmation after a successful save.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        /// <summary>
        /// Performs every HTTP call on this page; its responses expose Error, HttpResponseMessage,
        /// Response and GetBody, which the load and save methods branch on.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }
    }
}
