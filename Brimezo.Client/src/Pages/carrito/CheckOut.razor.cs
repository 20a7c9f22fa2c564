/*
 * Renders the checkout page entirely in C# through a RenderTreeBuilder, without a markup template.
 * BuildRenderTree lays out a two-column card: the left holds the order summary, and the right
 * holds shipping addresses (skipped for subscriptions) and the payment section. Every cart figure
 * is read from the cascaded ProveedorEstado during each render, so an ancestor must supply it
 * before the page draws. Two fields carry state between renders: CuponCanjeado switches the coupon
 * row, and RadioValue picks the payment panel; each is changed by a handler that Blazor follows
 * with a re-render. Small static helpers wrap the shop's own components, each claiming a fixed
 * block of sequence numbers, and the confirm button ends the flow by awaiting
 * ProveedorEstado.SaveChangesAsync.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Card.CardDoble;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.InfodeHerramientas;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Lista;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.ConfigProducto;

namespace Brimezo.Client.Pages.carrito
{
    /// <summary>
    /// Registers the component for the /checkout address; because the class derives from
    /// ComponentBase and overrides BuildRenderTree itself, it needs no .razor markup to be
    /// routable.
    /// </summary>
    [Route("/checkout")]
    public class CheckOut : ComponentBase
    {
        /// <summary>
        /// Payment choices. ContenidoPago draws one radio per name, and each name is also that
        /// radio's id, value and label target, so renaming a member changes the strings RadioValue
        /// is compared against.
        /// </summary>
        public enum DiferentesPagos
        {
            paypal,
            tarjeta,
            efectivo
        }
        /// <summary>
        /// True shows the coupon input with its Aplicar button; CanjearCupon sets it to false,
        /// after which TablaResumen shows the applied-coupon row instead. Nothing in this class
        /// sets it back to true.
        /// </summary>
        public bool CuponCanjeado = true; 

        [Inject] private IJSRuntime JS { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Supplied by an ancestor CascadingValue. Every render reads Carrito and EsSuscripcion
        /// from it, so without one the first render throws a NullReferenceException.
        /// </summary>
        [CascadingParameter] private ProveedorEstado ProveedorEstado { get; set; }

        /// <summary>
        /// Fixed en-US number format, so every amount uses the dollar sign, comma thousands and dot
        /// decimals whatever the browser culture. For example, 1234.5m formatted with "C" gives
        /// "$1,234.50".
        /// </summary>
        private static readonly NumberFormatInfo FormatoMoneda = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// Each pair is a CSS class that draws a card logo and the name shown beside it;
        /// ListaDePagos turns each pair into one ListaItem, in array order.
        /// </summary>
        private static readonly (string Clase, string Nombre)[] TarjetasAceptadas =
        {
            ("paymentmethod-visa paymentmethod-large", "Visa"),
            ("paymentmethod-master paymentmethod-large", "Mastercard"),
            ("paymentmethod-amex paymentmethod-large", "American Express")
        };

        /// <summary>
        /// Cash outlets shown under the cash option, in the same class-and-name shape as
        /// TarjetasAceptadas and rendered by the same ListaDePagos. Adding an outlet only needs a
        /// new pair here.
        /// </summary>
        private static readonly (string Clase, string Nombre)[] TiendasEfectivo =
        {
            ("paymentmethod-bancomer", "Bancomer"),
            ("paymentmethod-hsbc", "HSBC"),
            ("paymentmethod-banamex", "Banamex"),
            ("paymentmethod-serfin", "Santander Serfin"),
            ("paymentmethod-banorte", "Banorte"),
            ("paymentmethod-oxxo", "Oxxo"),
            ("paymentmethod-7-eleven", "7 Eleven"),
            ("paymentmethod-telecomm", "Telecomm"),
            ("paymentmethod-extra", "Extra"),
            ("paymentmethod-k", "K"),
            ("paymentmethod-circle_k", "Circle K"),
            ("paymentmethod-farmacias", "Farmacias"),
            ("paymentmethod-casa_ley", "Casa Ley"),
            ("paymentmethod-chedraui", "Chedraui")
        };

        /// <summary>
        /// Handler for the Confirmar &amp; Pagar button. ConfirmarPago wires it through an
        /// EventCallback with this component as receiver, so Blazor re-renders the page once the
        /// awaited save has completed.
        /// </summary>
        public async Task GuardarCarrito()
        {
            await ProveedorEstado.SaveChangesAsync();
        }

        /// <summary>
        /// Handler for the Aplicar button. Flipping the flag to false makes the next render replace
        /// the input row with the applied-coupon row; the EventCallback triggers that render after
        /// this returns.
        /// </summary>
        public async Task CanjearCupon()
        {
            CuponCanjeado= false;           
        }

        /// <summary>
        /// Name of the selected payment option. It starts on the first enum name, so that radio is
        /// checked on first render, and it must equal an enum name exactly for the card or cash
        /// panel to appear.
        /// </summary>
        string RadioValue = "paypal";
        /// <summary>
        /// Receives the radio change event. args.Value is the input's value attribute, which
        /// ContenidoPago sets to the enum name, so picking the second radio stores "tarjeta" and
        /// the re-render then builds DatosTarjeta.
        /// </summary>
        private void RadioSelection(ChangeEventArgs args)
        {
            RadioValue=args.Value.ToString();
        }

        /// <summary>
        /// Builds the outer CardDoble: the left side gets ResumenPedido and the right side an
        /// inline fragment. Inside that fragment, DireccionEnvio and MetodoPago write into the same
        /// builder, which is why they start at 100 and 200, so their frames never share sequence
        /// numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardDoble>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(doble =>
            {
                doble.OpenComponent<CardDobleIzquierda>(2);
                doble.AddComponentParameter(3, "Class", "col-xl-4 order-xl-1 pl-xl-2");
                doble.AddAttribute(4, "ChildContent", (RenderFragment)ResumenPedido);
                doble.CloseComponent();

                doble.OpenComponent<CardDobleDerecha>(5);
                doble.AddComponentParameter(6, "Class", "col-xl-8 pr-xl-2");
                doble.AddAttribute(7, "ChildContent", (RenderFragment)(derecha =>
                {
                    // Subscriptions have no shipping step, so only one-off purchases see the
                    // address card; MetodoPago is drawn either way.
                    if (!ProveedorEstado.EsSuscripcion)
                    {
                        DireccionEnvio(derecha);
                    }
                    MetodoPago(derecha);
                }));
                doble.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Order summary card, passed as a RenderFragment so its sequence numbers start again at 0.
        /// The header holds the title and an edit link to indice-carrito, the body is TablaResumen,
        /// and the footer repeats Carrito.Total.
        /// </summary>
        private void ResumenPedido(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Style", "background-color:#fff;");
            builder.AddComponentParameter(2, "Class", "card mb-3");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(4);
                card.AddComponentParameter(5, "Class", "card-header bg-light btn-reveal-trigger d-flex flex-between-center");
                card.AddAttribute(6, "ChildContent", (RenderFragment)(cabecera =>
                {
                    // AgregarTexto claims 7 to 10, so the link starts at 11 and claims 11 to 14,
                    // leaving 15 as the next free number.
                    AgregarTexto(cabecera, 7, Typo.h5, "mb-0", Plano("Resumen del Pedido"));
                    AgregarEnlace(cabecera, 11, "btn btn-link btn-sm btn-reveal text-600", "indice-carrito", ConIcono("fas fa-pencil-alt"));
                }));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(15);
                card.AddComponentParameter(16, "Class", "card-body");
                card.AddAttribute(17, "ChildContent", (RenderFragment)TablaResumen);
                card.CloseComponent();

                card.OpenComponent<CardAcciones>(18);
                card.AddComponentParameter(19, "Class", "card-footer d-flex justify-content-between bg-100");
                card.AddAttribute(20, "ChildContent", (RenderFragment)(acciones =>
                {
                    // The label is static markup and the amount a separate text frame, so only the
                    // amount's frame changes when the total does; a Total of 2599.9 appears as
                    // "$2,599.90".
                    acciones.AddMarkupContent(21, "<div class=\"font-weight-semi-bold\">Total a pagar</div>\n");
                    acciones.OpenElement(22, "div");
                    acciones.AddAttribute(23, "class", "font-weight-bold");
                    acciones.AddContent(24, ProveedorEstado.Carrito.Total.ToString("C", FormatoMoneda));
                    acciones.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds one table: a row per cart line, then Subtotal, IVA and the coupon row. The
        /// per-line frames reuse numbers 2 to 14 on every pass, which Blazor accepts inside a loop
        /// and diffs by position, since no keys are set.
        /// </summary>
        private void TablaResumen(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "table");
            builder.AddAttribute(1, "class", "table table-borderless fs--1 mb-0");
            // An empty Articulos list renders no line rows, only Subtotal, IVA and the coupon row.
            foreach (ArticuloCarrito articulo in ProveedorEstado.Carrito.Articulos)
            {
                builder.OpenElement(2, "tr");
                builder.AddAttribute(3, "class", "border-bottom");
                builder.OpenElement(4, "th");
                builder.AddAttribute(5, "class", "pl-0 pt-0");
                // Each line shows the product name, " x " and the quantity, with the description
                // beneath in smaller text.
                builder.AddContent(6, articulo.Producto.Nombre);
                builder.AddContent(7, " x ");
                builder.AddContent(8, articulo.Cantidad);
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "text-400 font-weight-normal fs--2");
                builder.AddContent(11, articulo.Producto.Descripcion);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(12, "th");
                builder.AddAttribute(13, "class", "pr-0 text-right pt-0");
                // The line amount is unit price times quantity, computed here rather than read
                // from the cart: a PrecioUnitario of 199.90 with Cantidad 3 shows "$599.70". The
                // cast brings Cantidad to decimal so the product stays in decimal arithmetic.
                builder.AddContent(14, (articulo.PrecioUnitario * (decimal)articulo.Cantidad).ToString("C", FormatoMoneda));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(15, "tr");
            builder.AddAttribute(16, "class", "border-bottom");
            // Subtotal and IVA are read from Carrito as already computed; this method does not add
            // up the line amounts above.
            builder.AddMarkupContent(17, "<th class=\"pl-0\">Subtotal</th>\n");
            builder.OpenElement(18, "th");
            builder.AddAttribute(19, "class", "pr-0 text-right");
            builder.AddContent(20, ProveedorEstado.Carrito.Subtotal.ToString("C", FormatoMoneda));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(21, "tr");
            builder.AddAttribute(22, "class", "border-bottom");
            builder.AddMarkupContent(23, "<th class=\"pl-0\">IVA</th>\n");
            builder.OpenElement(24, "th");
            builder.AddAttribute(25, "class", "pr-0 text-right");
            builder.AddContent(26, ProveedorEstado.Carrito.Impuestos.ToString("C", FormatoMoneda));
            builder.CloseElement();
            builder.CloseElement();

            // CuponCanjeado false means the coupon has been applied, and the row becomes fixed
            // markup showing the code and the discount. While it is true, the row holds a plain
            // text input and a Boton that calls CanjearCupon.
            if (!CuponCanjeado)
            {
                builder.AddMarkupContent(27, "<tr class=\"border-bottom\"><th class=\"pl-0\">Cupón: <span class=\"text-success\">BUENFIN15</span></th>\n<th class=\"pr-0 text-right\">-$550</th></tr>");
            }
            else
            {
                builder.OpenElement(28, "tr");
                builder.AddAttribute(29, "class", "border-bottom");
                builder.AddMarkupContent(30, "<th class=\"pl-0\"><input type=\"text\" class=\"form-control form-control-sm\" placeholder=\"Insertar Cupón\"></th>\n");
                builder.OpenElement(31, "th");
                builder.AddAttribute(32, "class", "pr-0 text-right");
                builder.OpenComponent<Boton>(33);
                builder.AddComponentParameter(34, "Class", "btn btn-sm btn-success");
                // The callback targets this component, so the page re-renders after CanjearCupon
                // and the branch above takes over.
                builder.AddComponentParameter(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CanjearCupon));
                builder.AddAttribute(36, "ChildContent", Plano("Aplicar"));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Shipping address card, written straight into the caller's builder starting at 100, so it
        /// cannot collide with MetodoPago's block at 200. The inner fragments restart at 0 because
        /// the child components render them with their own builders.
        /// </summary>
        private void DireccionEnvio(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(100);
            builder.AddComponentParameter(101, "Class", "card mb-3");
            builder.AddAttribute(102, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(0);
                card.AddComponentParameter(1, "Class", "card-header bg-light");
                card.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(0, "div");
                    cabecera.AddAttribute(1, "class", "row justify-content-between align-items-center");
                    cabecera.OpenElement(2, "div");
                    cabecera.AddAttribute(3, "class", "col-sm-auto");
                    // The title claims 4 to 7, so the second column opens at 8.
                    AgregarTexto(cabecera, 4, Typo.h5, "mb-2 mb-sm-0", Marcado("Tu Dirección de Envío"));
                    cabecera.CloseElement();
                    cabecera.OpenElement(8, "div");
                    cabecera.AddAttribute(9, "class", "col-sm-auto");
                    AgregarEnlace(cabecera, 10, "btn btn-falcon-default btn-sm", "#!", enlace =>
                    {
                        enlace.OpenComponent<Icono>(0);
                        enlace.AddComponentParameter(1, "Icon", "fas fa-plus mr-2");
                        enlace.AddComponentParameter(2, "data-fa-transform", "shrink-2");
                        enlace.CloseComponent();
                        enlace.AddMarkupContent(3, "Añadir Nueva Dirección");
                    });
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(3);
                card.AddComponentParameter(4, "Class", "card-body");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(0, "div");
                    contenido.AddAttribute(1, "class", "row");

                    contenido.OpenElement(2, "div");
                    contenido.AddAttribute(3, "class", "col-md-6 mb-3 mb-md-0");
                    // Two address options side by side; the first is passed true, so it starts
                    // selected.
                    contenido.AddContent(4, OpcionDireccion("address-1", true));
                    contenido.CloseElement();

                    contenido.OpenElement(5, "div");
                    contenido.AddAttribute(6, "class", "col-md-6");
                    contenido.OpenElement(7, "div");
                    contenido.AddAttribute(8, "class", "position-relative");
                    contenido.AddContent(9, OpcionDireccion("address-2", false));
                    contenido.CloseElement();
                    contenido.CloseElement();

                    contenido.CloseElement();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Returns a fragment for one selectable address: a radio whose id is the given id, then a
        /// label pointing at that id, so clicking the address text selects the radio. Both options
        /// share the same name attribute, so the browser keeps only one of the two checked.
        /// </summary>
        private static RenderFragment OpcionDireccion(string id, bool seleccionada) => builder =>
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "custom-control custom-radio radio-select");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "class", "custom-control-input");
            builder.AddAttribute(4, "id", id);
            builder.AddAttribute(5, "type", "radio");
            builder.AddAttribute(6, "name", "clientName");
            // Sets the initial checked state only; this class never reads the selection back.
            builder.AddAttribute(7, "checked", seleccionada);
            builder.CloseElement();
            // The label claims 8 to 11, so the Edit link starts at 12.
            AgregarEtiqueta(builder, 8, "custom-control-label font-weight-bold d-block", id, etiqueta =>
            {
                // The label content is fixed markup, the same in both options.
                etiqueta.AddMarkupContent(0, "\nCarlos Ramírez\n");
                AgregarTexto(etiqueta, 1, Typo.normal, "radio-select-content", contenido =>
                {
                    AgregarTexto(contenido, 0, Typo.normal, null, direccion =>
                    {
                        direccion.AddMarkupContent(0, "\nCalle Ejemplo,<br>#100,<br>Col. Centro\n");
                        AgregarTexto(direccion, 1, Typo.normal, "d-block mb-0 pt-2", Marcado("Ciudad Ejemplo"));
                    });
                });
            });
            AgregarEnlace(builder, 12, "mt-2 fs--1", "#!", Plano("Edit"));
            builder.CloseElement();
        };

        /// <summary>
        /// Payment card starting at 200 in the shared right-column builder, with a header title and
        /// a body filled by ContenidoPago.
        /// </summary>
        private void MetodoPago(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(200);
            builder.AddComponentParameter(201, "Class", "card");
            builder.AddAttribute(202, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(0);
                card.AddComponentParameter(1, "Class", "card-header bg-light");
                card.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera =>
                    AgregarTexto(cabecera, 0, Typo.h5, "mb-0", Marcado("Método de pago"))));
                card.CloseComponent();

                card.OpenComponent<CardContenido>(3);
                card.AddComponentParameter(4, "Class", "card-body");
                card.AddAttribute(5, "ChildContent", (RenderFragment)ContenidoPago);
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out the payment radios, then the panel for the current RadioValue, then a divider
        /// and the protection-and-confirm row. The card fields end up inside the radios' form-row
        /// because DatosTarjeta is emitted before that row closes, while the cash list comes after
        /// it. Number blocks stay apart: radios 2 to 17, card fields 20 to 68, cash list 100 to
        /// 107, the rest from 110.
        /// </summary>
        private void ContenidoPago(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row");
            // Enum.GetNames returns the names in value order, so the radios appear in declaration
            // order with the first option on top.
            foreach (string item in Enum.GetNames(typeof(DiferentesPagos)))
            {
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "col-12");
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "class", "custom-control custom-radio");
                builder.OpenElement(6, "input");
                builder.AddAttribute(7, "class", "custom-control-input radio-collapse");
                builder.AddAttribute(8, "type", "radio");
                builder.AddAttribute(9, "name", "payment-method");
                builder.AddAttribute(10, "id", item);
                builder.AddAttribute(11, "value", item);
                // Each change stores the chosen value and, through the EventCallback, re-renders
                // so the matching panel is built.
                builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, RadioSelection));
                // This check ignores case, but the panel checks below use ==, so RadioValue is
                // expected in the enum's exact casing; values from the radios always have it,
                // since they are the enum names.
                builder.AddAttribute(13, "checked", RadioValue.Equals(item, StringComparison.OrdinalIgnoreCase));
                builder.CloseElement();
                AgregarEtiqueta(builder, 14, "custom-control-label", item, etiqueta =>
                {
                    // Each label shows content only for its own option: an image for the first,
                    // text for the other two. The separate start numbers 0, 5 and 9 keep the three
                    // branches from sharing frames.
                    if (item == "paypal")
                    {
                        etiqueta.OpenComponent<Imagen>(0);
                        etiqueta.AddComponentParameter(1, "Class", "pull-right");
                        etiqueta.AddComponentParameter(2, "Src", "../assets/img/icons/icon-paypal-full.png");
                        etiqueta.AddComponentParameter(3, "height", "20");
                        etiqueta.AddComponentParameter(4, "Alt", "");
                        etiqueta.CloseComponent();
                    }
                    if (item == "tarjeta")
                    {
                        AgregarTexto(etiqueta, 5, Typo.normal, "d-flex align-items-center mb-2 fs-1", Marcado("Tarjeta de crédito"));
                    }
                    if (item == "efectivo")
                    {
                        AgregarTexto(etiqueta, 9, Typo.normal, "d-flex align-items-center mb-2 fs-1", Plano("En efectivo solo en tiendas"));
                    }
                });
                builder.CloseElement();
                builder.CloseElement();
            }
            // The card panel is emitted only while the second option is selected, and before the
            // form-row closes.
            if (RadioValue == "tarjeta")
            {
                DatosTarjeta(builder);
            }
            builder.CloseElement();

            if (RadioValue == "efectivo")
            {
                // The cash panel puts TiendasEfectivo in a Lista; d-none d-sm-block hides it on
                // the smallest screens.
                builder.OpenElement(100, "div");
                builder.AddAttribute(101, "class", "col-12 text-center pt-2 d-none d-sm-block");
                builder.OpenElement(102, "div");
                builder.AddAttribute(103, "class", "rounded p-2 mt-3 bg-100");
                builder.OpenElement(104, "div");
                builder.AddAttribute(105, "class", "ch-box-lite country-box mx");
                builder.OpenComponent<Lista>(106);
                builder.AddAttribute(107, "ChildContent", ListaDePagos(TiendasEfectivo));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenComponent<Divisor>(110);
            builder.AddComponentParameter(111, "Class", "border-dashed my-5");
            builder.CloseComponent();

            // ProteccionComprador and ConfirmarPago both write into this row, at 120 and 160, so
            // their blocks follow each other without overlap.
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "row");
            ProteccionComprador(builder);
            ConfirmarPago(builder);
            builder.CloseElement();
        }

        /// <summary>
        /// Card entry form: the number, expiry and CVV inputs are written as raw markup strings,
        /// next to a box listing TarjetasAceptadas. Its numbers, 20 to 68, fit between the radio
        /// frames and the 100 block in ContenidoPago's builder.
        /// </summary>
        private static void DatosTarjeta(RenderTreeBuilder builder)
        {
            // Shared by the three field labels so they look alike.
            const string claseEtiqueta = "ls text-uppercase text-600 font-weight-semi-bold mb-0";

            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-12 pl-4");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "row");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "col-sm-8");

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "form-row align-items-center");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "form-group");
            // The label passes null as its target, so AgregarEtiqueta leaves out the for
            // parameter.
            AgregarEtiqueta(builder, 32, claseEtiqueta, null, Marcado("Número de Tarjeta"));
            builder.AddMarkupContent(36, "\n<input class=\"form-control\" type=\"text\" placeholder=\"•••• •••• •••• ••••\">");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-row align-items-center");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col-6");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "form-group");
            AgregarEtiqueta(builder, 43, claseEtiqueta, null, Marcado("Fecha de Expiración"));
            builder.AddMarkupContent(47, "\n<input class=\"form-control\" type=\"text\" placeholder=\"mm/yyyy\">");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-6");
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "form-group");
            AgregarEtiqueta(builder, 52, claseEtiqueta, null, etiqueta =>
            {
                etiqueta.AddMarkupContent(0, "\nCVV\n");
                // Tooltip with a link icon as trigger and a short explanation as content; Delay is
                // given as the double value 1000.
                etiqueta.OpenComponent<InfodeHerramientas>(1);
                etiqueta.AddComponentParameter(2, "Delay", 1000d);
                etiqueta.AddAttribute(3, "ChildContent", (RenderFragment)(ayuda =>
                    AgregarEnlace(ayuda, 0, "d-inline-block", "#", ConIcono("fa fa-question-circle ml-2"))));
                etiqueta.AddAttribute(4, "TooltipContent", (RenderFragment)(ayuda =>
                    AgregarTexto(ayuda, 0, Typo.body2, null, Marcado("Valor de verificación de la tarjeta"))));
                etiqueta.CloseComponent();
            });
            // maxlength and pattern limit the CVV to three digits through the browser's own form
            // validation.
            builder.AddMarkupContent(56, "\n<input class=\"form-control\" type=\"text\" placeholder=\"123\" maxlength=\"3\" pattern=\"[0-9]{3}\">");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "col-4 text-center pt-2 d-none d-sm-block");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "rounded mt-3 bg-100");
            builder.AddMarkupContent(61, "<div class=\"text-uppercase fs--2 font-weight-bold\">Aceptamos</div>\n");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "ch-box-lite country-box mx");
            builder.OpenComponent<Lista>(64);
            builder.AddAttribute(65, "ChildContent", ListaDePagos(TarjetasAceptadas));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            AgregarTexto(builder, 66, Typo.normal, "badge badge-pill badge-success fs--2", Plano("Hasta 12 mensualidades"));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Buyer protection block with a shield image and two checkboxes that start checked; its
        /// numbers run 120 to 153 in ContenidoPago's builder. The three closing calls at the end
        /// close the media body, the media and the column, with the vertical line placed inside the
        /// column.
        /// </summary>
        private static void ProteccionComprador(RenderTreeBuilder builder)
        {
            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "class", "col-md-7 col-xl-12 col-xxl-7 px-md-3 mb-xxl-0");
            builder.OpenElement(122, "div");
            builder.AddAttribute(123, "class", "media");
            builder.OpenComponent<Imagen>(124);
            builder.AddComponentParameter(125, "Class", "mr-3");
            builder.AddComponentParameter(126, "Src", "../assets/img/icons/shield.png");
            builder.AddComponentParameter(127, "Alt", "");
            builder.AddComponentParameter(128, "width", "60");
            builder.CloseComponent();

            builder.OpenElement(129, "div");
            builder.AddAttribute(130, "class", "media-body");
            AgregarTexto(builder, 131, Typo.h5, "mb-2", Marcado("Protección al comprador"));

            builder.OpenElement(135, "div");
            builder.AddAttribute(136, "class", "custom-control custom-checkbox");
            builder.AddMarkupContent(137, "<input class=\"custom-control-input\" id=\"protection-option-1\" type=\"checkbox\" checked>\n");
            AgregarEtiqueta(builder, 138, "custom-control-label", "protection-option-1", etiqueta =>
            {
                AgregarTexto(etiqueta, 0, Typo.strong, null, Plano("Reembolso completo"));
                // Added as markup, not text, so the line break shows only at the sizes its classes
                // allow.
                etiqueta.AddMarkupContent(4, "si no <br class=\"d-none d-md-block d-lg-none\">recibe su pedido");
            });
            builder.CloseElement();

            builder.OpenElement(142, "div");
            builder.AddAttribute(143, "class", "custom-control custom-checkbox");
            builder.AddMarkupContent(144, "<input class=\"custom-control-input\" id=\"protection-option-2\" type=\"checkbox\" checked>\n");
            AgregarEtiqueta(builder, 145, "custom-control-label", "protection-option-2", etiqueta =>
            {
                AgregarTexto(etiqueta, 0, Typo.strong, null, Plano("Reembolso total o parcial,"));
                // Plain text is enough here, since this line needs no markup.
                etiqueta.AddContent(4, "si el producto no es como se describe en detalles");
            });
            builder.CloseElement();

            AgregarEnlace(builder, 149, "fs--1 ml-3 pl-2", "#!", enlace =>
            {
                enlace.AddMarkupContent(0, "Aprende más");
                enlace.OpenComponent<Texto>(1);
                enlace.AddComponentParameter(2, "Typo", Typo.normal);
                enlace.AddComponentParameter(3, "Class", "fas fa-caret-right ml-1");
                enlace.AddComponentParameter(4, "data-fa-transform", "down-2");
                enlace.CloseComponent();
            });
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(153, "\n<div class=\"vertical-line d-none d-md-block d-xl-none d-xxl-block\"></div>");
            builder.CloseElement();
        }

        /// <summary>
        /// Confirm column numbered 160 to 178: a divider shown at some breakpoints, the total
        /// again, the Confirmar &amp; Pagar button wired to GuardarCarrito, and the terms notice.
        /// </summary>
        private void ConfirmarPago(RenderTreeBuilder builder)
        {
            builder.OpenElement(160, "div");
            builder.AddAttribute(161, "class", "col-md-5 col-xl-12 col-xxl-5 pl-lg-4 pl-xl-2 pl-xxl-5 text-center text-md-left text-xl-center text-xxl-left");
            builder.OpenComponent<Divisor>(162);
            builder.AddComponentParameter(163, "Class", "border-dashed d-block d-md-none d-xl-block d-xxl-none my-4");
            builder.CloseComponent();

            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "fs-2 font-weight-semi-bold");
            builder.AddContent(166, "Total: ");
            AgregarTexto(builder, 167, Typo.normal, "text-primary", total =>
                total.AddContent(0, ProveedorEstado.Carrito.Total.ToString("C", FormatoMoneda)));
            builder.CloseElement();

            builder.OpenComponent<Boton>(171);
            builder.AddComponentParameter(172, "Class", "btn btn-success mt-3 px-5");
            builder.AddComponentParameter(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarCarrito));
            // Plano encodes the text, so the ampersand shows as written. The terms link below uses
            // Marcado, where &amp; is needed to show the same character.
            builder.AddAttribute(174, "ChildContent", Plano("Confirmar & Pagar"));
            builder.CloseComponent();

            AgregarTexto(builder, 175, Typo.body2, "fs--1 mt-3 mb-0", aviso =>
            {
                aviso.AddContent(0, "Al hacer clic ");
                AgregarTexto(aviso, 1, Typo.strong, null, Marcado("en el botón Confirmar y pagar "));
                aviso.AddContent(5, "acepta los");
                AgregarEnlace(aviso, 6, null, "#!", Marcado("Términos &amp; Condiciones"));
            });
            builder.CloseElement();
        }

        /// <summary>
        /// Builds a fragment that emits one ListaItem per pair, with the class on the item and the
        /// name as plain text; every item reuses numbers 0 to 2. An empty array yields no items.
        /// </summary>
        private static RenderFragment ListaDePagos((string Clase, string Nombre)[] metodos) => builder =>
        {
            foreach (var metodo in metodos)
            {
                builder.OpenComponent<ListaItem>(0);
                builder.AddComponentParameter(1, "Class", metodo.Clase);
                builder.AddAttribute(2, "ChildContent", Plano(metodo.Nombre));
                builder.CloseComponent();
            }
        };

        /// <summary>
        /// The text is HTML-encoded on output, so any tags in it display literally.
        /// </summary>
        private static RenderFragment Plano(string texto) => builder => builder.AddContent(0, texto);

        /// <summary>
        /// Inserts raw markup as given: callers must pass well-formed HTML, and entities such as
        /// &amp;amp; are decoded by the browser.
        /// </summary>
        private static RenderFragment Marcado(string html) => builder => builder.AddMarkupContent(0, html);

        /// <summary>
        /// Fragment holding only an Icono with the given icon classes.
        /// </summary>
        private static RenderFragment ConIcono(string icono) => builder =>
        {
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
        };

        /// <summary>
        /// Wraps content in a Texto component and claims four numbers, secuencia to secuencia+3, so
        /// callers place their next frame at least four higher, as with 7 then 11 in ResumenPedido.
        /// When clase is null, the Class parameter and its number are skipped; this is allowed
        /// because sequence numbers only need to rise, not be contiguous.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
        {
            builder.OpenComponent<Texto>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Typo", typo);
            if (clase != null)
            {
                builder.AddComponentParameter(secuencia + 2, "Class", clase);
            }
            builder.AddAttribute(secuencia + 3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// Same four-number block as AgregarTexto, for an Enlace: +1 for the optional class, +2 for
        /// Href and +3 for the content. A call at 10, as in DireccionEnvio, therefore claims 10 to
        /// 13.
        /// </summary>
        private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string clase, string href, RenderFragment contenido)
        {
            builder.OpenComponent<Enlace>(secuencia);
            if (clase != null)
            {
                builder.AddComponentParameter(secuencia + 1, "Class", clase);
            }
            builder.AddComponentParameter(secuencia + 2, "Href", href);
            builder.AddAttribute(secuencia + 3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// InputLabel with a required class and an optional for target at +2, again claiming four
        /// numbers. A null para serves labels that are not tied to an input id, as in DatosTarjeta.
        /// </summary>
        private static void AgregarEtiqueta(RenderTreeBuilder builder, int secuencia, string clase, string para, RenderFragment contenido)
        {
            builder.OpenComponent<InputLabel>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Class", clase);
            if (para != null)
            {
                builder.AddComponentParameter(secuencia + 2, "for", para);
            }
            builder.AddAttribute(secuencia + 3, "ChildContent", contenido);
            builder.CloseComponent();
        }
    }
}
