/*
 * Renders an admin form for moving stock from one storage container to another and posts it as a
 * single transfer. The render tree is built by hand: BuildRenderTree nests cards whose content
 * comes from private render methods, and these read the component's fields directly, so each field
 * change appears on the render that follows an event callback. Containers and storable products
 * are loaded once at start-up. Choosing an origin, or a product on a line, asks the server for the
 * lot or serial suggestions available at that origin. Guardar validates the whole form, builds a
 * CrearTraspasoDTO from the lines and, on success, navigates to the movements index.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;
using System.Globalization;
using System.Linq.Expressions;
using Componentes = Brimezo.Client.BrimezoBlazor.Componentes;
using Enums = Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.inventario
{
    /// <summary>
    /// The page is reachable at /formulario-traspaso, and the Authorize attribute limits it to
    /// users in the admin role.
    /// </summary>
    [Route("/formulario-traspaso")]
    [Authorize(Roles = "admin")]
    public class FormularioTraspaso : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Options for both container selects. The list stays empty if the start-up request fails
        /// or returns no body.
        /// </summary>
        private List<Contenedor> ListaContenedores { get; set; } = new();
        /// <summary>
        /// Options for every line's product select, fetched with the storable-only filter.
        /// </summary>
        private List<ProductoLiteDTO> ListaProductos { get; set; } = new();

        /// <summary>
        /// Stays null until the user picks an origin. While it is null, the add-line button is
        /// disabled and the table shows a prompt instead of rows.
        /// </summary>
        private Contenedor? ContenedorOrigen { get; set; }
        private Contenedor? ContenedorDestino { get; set; }

        /// <summary>
        /// Starts at the local time the component was created. The date input shows it only to the
        /// minute.
        /// </summary>
        private DateTime Fecha { get; set; } = DateTime.Now;
        private string? Comentarios { get; set; }
        private List<LineaForm> Lineas { get; set; } = new();

        /// <summary>
        /// Generated once per component instance, so every post from this form instance carries the
        /// same key.
        /// </summary>
        private readonly Guid IdempotencyKey = Guid.NewGuid();
        /// <summary>
        /// True only while Guardar is posting. It disables the save button and swaps its label.
        /// </summary>
        private bool Guardando;

        /// <summary>
        /// Each card's content is passed as its own RenderFragment, which opens a separate region.
        /// That lets helpers such as Titulo restart their sequence numbers at 0 without clashing
        /// with the numbers used here.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Card.Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)DatosGenerales);
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Card.Card>(84);
            builder.AddComponentParameter(85, "Class", "card mb-3");
            builder.AddAttribute(86, "ChildContent", (RenderFragment)Productos);
            builder.CloseComponent();
        }

        private void DatosGenerales(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Card.CardCabecera>(3);
            builder.AddComponentParameter(4, "Class", "card-header");
            builder.AddAttribute(5, "ChildContent", Titulo("Traspaso entre contenedores"));
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Card.CardContenido>(12);
            builder.AddComponentParameter(13, "Class", "card-body bg-light border-top");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)CamposTraspaso);
            builder.CloseComponent();
        }

        private void CamposTraspaso(RenderTreeBuilder builder)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "form-row");

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "col-sm-4");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "form-group");
            builder.AddContent(21, Etiqueta("origen", "Contenedor origen"));
            // The origin select routes through CambiarOrigen so existing lines get fresh lot
            // suggestions. The destination select below only stores the chosen value.
            builder.AddContent(26, SelectorContenedor("select-origen", ContenedorOrigen, () => ContenedorOrigen!,
                EventCallback.Factory.Create<Contenedor>(this, CambiarOrigen)));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "col-sm-4");
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "form-group");
            builder.AddContent(39, Etiqueta("destino", "Contenedor destino"));
            builder.AddContent(44, SelectorContenedor("select-destino", ContenedorDestino, () => ContenedorDestino!,
                EventCallback.Factory.Create<Contenedor>(this, c => { ContenedorDestino = c; })));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-sm-2");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "form-group");
            builder.AddContent(57, Etiqueta("fecha", "Fecha"));
            builder.OpenElement(62, "input");
            builder.AddAttribute(63, "id", "fecha");
            builder.AddAttribute(64, "type", "datetime-local");
            builder.AddAttribute(65, "class", "form-control form-control-sm");
            // A datetime-local input needs the yyyy-MM-ddTHH:mm form. The invariant culture keeps
            // the separators independent of the user's locale.
            builder.AddAttribute(66, "value", Fecha.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            // Bound through onchange rather than a two-way binder, so Fecha changes only when
            // ActualizarFecha can parse the new text.
            builder.AddAttribute(67, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarFecha));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "col-sm-12");
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "form-group");
            builder.AddContent(73, Etiqueta("comentarios", "Comentarios"));
            builder.OpenComponent<Componentes.Input.CampoTexto<string>>(78);
            builder.AddComponentParameter(79, "Id", "comentarios");
            builder.AddComponentParameter(80, "Rows", 2);
            builder.AddComponentParameter(81, "Value", Comentarios);
            // Comentarios stays null until the user types, and it is sent as-is, null included.
            builder.AddComponentParameter(82, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => { Comentarios = valor; }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Builds one container select over the shared ListaContenedores. Origin and destination
        /// can therefore point at the same container, which Guardar rejects by comparing
        /// ContenedorId.
        /// </summary>
        private RenderFragment SelectorContenedor(string id, Contenedor? valor, Expression<Func<Contenedor>> expresion, EventCallback<Contenedor> alCambiar) => builder =>
        {
            builder.OpenComponent<Select2<Contenedor>>(0);
            builder.AddComponentParameter(1, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(2, "Id", id);
            builder.AddComponentParameter(3, "Data", ListaContenedores);
            // Select2 shows each container through NombreContenedor, which combines the warehouse
            // name with the container name.
            builder.AddComponentParameter(4, "TextExpression", new Func<Contenedor, string>(NombreContenedor));
            builder.AddComponentParameter(5, "ValueExpression", expresion);
            builder.AddComponentParameter(6, "Value", valor);
            builder.AddComponentParameter(7, "ValueChanged", alCambiar);
            builder.CloseComponent();
        };

        private void Productos(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Componentes.Card.CardCabecera>(87);
            builder.AddComponentParameter(88, "Class", "card-header");
            builder.AddAttribute(89, "ChildContent", (RenderFragment)CabeceraProductos);
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Card.CardContenido>(112);
            builder.AddComponentParameter(113, "Class", "card-body p-0");
            builder.AddAttribute(114, "ChildContent", (RenderFragment)TablaLineas);
            builder.CloseComponent();

            builder.OpenComponent<Componentes.Card.CardAcciones>(166);
            builder.AddComponentParameter(167, "Class", "card-footer border-top text-right");
            builder.AddAttribute(168, "ChildContent", (RenderFragment)(acciones =>
            {
                acciones.OpenComponent<Componentes.Boton.Boton>(169);
                acciones.AddComponentParameter(170, "Class", "btn btn-primary btn-sm");
                acciones.AddComponentParameter(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                // The button also stays enabled after a failed save, because Guardar clears
                // Guardando in its finally block.
                acciones.AddComponentParameter(172, "Disabled", Guardando);
                acciones.AddAttribute(173, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.AddContent(174, Icono("fas fa-check fs--2 mr-1"));
                    contenido.AddContent(176, Guardando ? "Guardando..." : "Guardar traspaso");
                }));
                acciones.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void CabeceraProductos(RenderTreeBuilder builder)
        {
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "row align-items-center");

            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "col");
            builder.AddContent(94, Titulo("Productos a traspasar"));
            builder.CloseElement();

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "col-auto");
            builder.OpenComponent<Componentes.Boton.Boton>(102);
            builder.AddComponentParameter(103, "Class", "btn btn-falcon-default btn-sm");
            builder.AddComponentParameter(104, "ButtonType", Enums.ButtonType.Button);
            // Lines can be added only once an origin exists, since their suggestions depend on it.
            builder.AddComponentParameter(105, "Disabled", ContenedorOrigen == null);
            builder.AddComponentParameter(106, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarLinea));
            builder.AddAttribute(107, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.AddContent(108, Icono("fa fa-plus mr-1"));
                contenido.AddMarkupContent(110, "Agregar producto");
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        private void TablaLineas(RenderTreeBuilder builder)
        {
            // The origin check comes first, so clearing the origin hides existing lines without
            // discarding them.
            if (ContenedorOrigen == null)
            {
                builder.AddMarkupContent(115, "<div class=\"p-3 text-500 fs--1\">Selecciona primero el contenedor origen.</div>");
                return;
            }
            if (Lineas.Count == 0)
            {
                builder.AddMarkupContent(116, "<div class=\"p-3 text-500 fs--1\">Agrega al menos un producto al traspaso.</div>");
                return;
            }

            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "table-responsive");
            builder.OpenElement(119, "table");
            builder.AddAttribute(120, "class", "table table-sm table-striped mb-0");
            builder.AddMarkupContent(121,
                "<thead class=\"thead-dark\"><tr>" +
                "<th style=\"min-width:200px\">Producto</th>" +
                "<th style=\"width:120px\">Cantidad</th>" +
                "<th style=\"min-width:220px\">Lote / serie</th>" +
                "<th class=\"text-right\" style=\"width:60px\"></th>" +
                "</tr></thead>");
            builder.OpenElement(122, "tbody");
            // All rows reuse the same sequence numbers. Each iteration renders the same shape, and
            // the renderer matches the rows by position.
            foreach (var linea in Lineas)
            {
                builder.OpenElement(123, "tr");

                builder.OpenElement(124, "td");
                builder.OpenComponent<Select2<ProductoLiteDTO>>(125);
                builder.AddComponentParameter(126, "Placeholder", "Seleccionar");
                // The per-line Guid keeps element ids unique and unchanged when another line is
                // removed.
                builder.AddComponentParameter(127, "Id", $"prod-{linea.Id}");
                builder.AddComponentParameter(128, "Data", ListaProductos);
                builder.AddComponentParameter(129, "TextExpression", new Func<ProductoLiteDTO, string>(item => item.Nombre));
                // The expression captures this iteration's linea, so each select binds to its own
                // line and not to the last one in the loop.
                builder.AddComponentParameter(130, "ValueExpression", (Expression<Func<ProductoLiteDTO>>)(() => linea.Producto!));
                builder.AddComponentParameter(131, "Value", linea.Producto);
                builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<ProductoLiteDTO>(this, p => SeleccionarProducto(linea, p)));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(134, "td");
                builder.OpenComponent<Componentes.Input.CampoNumero<decimal>>(135);
                builder.AddComponentParameter(136, "Value", linea.Cantidad);
                // Editing the quantity does not re-request suggestions. Only a product or origin
                // change does, through ActualizarSugerencias.
                builder.AddComponentParameter(137, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => { linea.Cantidad = valor; }));
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(139, "td");
                CeldaLote(builder, linea);
                builder.CloseElement();

                builder.OpenElement(156, "td");
                builder.AddAttribute(157, "class", "text-right");
                builder.OpenComponent<Componentes.Boton.Boton>(158);
                builder.AddComponentParameter(159, "Class", "btn btn-falcon-default btn-sm");
                builder.AddComponentParameter(160, "ButtonType", Enums.ButtonType.Button);
                // Removes the line by reference. The click arrives after rendering, so the list is
                // not modified while the loop above enumerates it.
                builder.AddComponentParameter(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Lineas.Remove(linea); }));
                builder.AddAttribute(162, "ChildContent", Icono("fas fa-times"));
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Fills the lot cell in one of three states. It shows a dash for a missing or untracked
        /// product, a warning when no suggestions came back, and otherwise a select of the
        /// suggested lots.
        /// </summary>
        private void CeldaLote(RenderTreeBuilder builder, LineaForm linea)
        {
            if (linea.Producto == null || linea.Producto.TrackingMode == TipoTracking.None)
            {
                builder.AddMarkupContent(140, "<span class=\"text-500 fs--2\">—</span>");
                return;
            }
            // Suggestions are cleared before each request, so a failed request also lands here and
            // shows the no-lots warning.
            if (linea.Sugerencias.Count == 0)
            {
                builder.AddMarkupContent(141, "<span class=\"text-danger fs--2\">Sin lotes disponibles en este contenedor</span>");
                return;
            }

            builder.OpenElement(142, "select");
            builder.AddAttribute(143, "class", "form-control form-control-sm");
            builder.AddAttribute(144, "value", BindConverter.FormatValue(linea.LoteSerialId));
            // CreateBinder converts the option's string value to Guid?. The empty first option
            // therefore sets LoteSerialId to null, which Guardar later rejects for tracked
            // products.
            builder.AddAttribute(145, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor => { linea.LoteSerialId = valor; }, linea.LoteSerialId));
            // Tells the renderer that onchange updates the value attribute, so the DOM select and
            // LoteSerialId stay in step when diffing.
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(146, "option");
            // An attribute with no value gives the placeholder option an empty value, and that
            // empty value maps to null.
            builder.AddAttribute(147, "value");
            builder.AddContent(148, "Seleccionar...");
            builder.CloseElement();
            foreach (var sugerencia in linea.Sugerencias)
            {
                builder.OpenElement(149, "option");
                builder.AddAttribute(150, "value", sugerencia.LoteSerialId);
                builder.AddContent(151, sugerencia.Codigo);
                builder.AddContent(152, " (disp: ");
                // The available quantity is formatted with two decimals in the current culture, so
                // 3 appears as 3.00 under an English culture.
                builder.AddContent(153, sugerencia.Disponible.ToString("N2"));
                builder.AddContent(154, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Titulo, Etiqueta and Icono are static and capture only their arguments, so they can be
        /// reused inside any render method.
        /// </summary>
        private static RenderFragment Titulo(string texto) => builder =>
        {
            builder.OpenComponent<Componentes.Tipografia.Texto>(0);
            builder.AddComponentParameter(1, "Typo", Enums.Typo.h5);
            builder.AddComponentParameter(2, "Class", "mb-0");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
        };

        private static RenderFragment Etiqueta(string para, string texto) => builder =>
        {
            builder.OpenComponent<Componentes.Input.InputLabel>(0);
            builder.AddComponentParameter(1, "for", para);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(0, texto)));
            builder.CloseComponent();
        };

        private static RenderFragment Icono(string icono) => builder =>
        {
            builder.OpenComponent<Componentes.Icono.Icono>(0);
            builder.AddComponentParameter(1, "Icon", icono);
            builder.CloseComponent();
        };

        protected override async Task OnInitializedAsync()
        {
            // Both requests start before either is awaited, so they run concurrently. The awaits
            // after WhenAll only read results that have already completed.
            var contenedoresTask = repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
            var productosTask = repositorio.Get<List<ProductoLiteDTO>>("api/Producto/lite?soloAlmacenables=true");
            await Task.WhenAll(contenedoresTask, productosTask);
            var contenedoresResp = await contenedoresTask;
            // On an error flag or a null body, the list keeps its empty default and no message is
            // shown.
            if (!contenedoresResp.Error && contenedoresResp.Response != null) ListaContenedores = contenedoresResp.Response;
            var productosResp = await productosTask;
            if (!productosResp.Error && productosResp.Response != null) ListaProductos = productosResp.Response;
        }

        /// <summary>
        /// Lines are refreshed one after another. Each ActualizarSugerencias call reads the new
        /// ContenedorOrigen, so the assignment must come first.
        /// </summary>
        private async Task CambiarOrigen(Contenedor c)
        {
            ContenedorOrigen = c;
            foreach (var linea in Lineas.ToList())
            {
                linea.LoteSerialId = null;
                await ActualizarSugerencias(linea);
            }
        }

        /// <summary>
        /// New lines start with no product, quantity 0 and no suggestions.
        /// </summary>
        private void AgregarLinea() => Lineas.Add(new LineaForm());

        private async Task SeleccionarProducto(LineaForm linea, ProductoLiteDTO producto)
        {
            linea.Producto = producto;
            // The lot is cleared before fetching, so that ActualizarSugerencias preselects the
            // first suggestion for the new product rather than keeping the previous product's lot.
            linea.LoteSerialId = null;
            await ActualizarSugerencias(linea);
        }

        /// <summary>
        /// Pide al endpoint de sugerencias los lotes/series disponibles en el contenedor
        /// de origen para un producto+cantidad. Si no hay uno elegido se preselecciona el primero.
        /// </summary>
        private async Task ActualizarSugerencias(LineaForm linea)
        {
            // Clearing here also covers the early returns. A line without a product, origin or
            // tracking ends up with no suggestions.
            linea.Sugerencias = new();

            if (linea.Producto == null || ContenedorOrigen == null)
                return;

            if (linea.Producto.TrackingMode == TipoTracking.None)
                return;

            // A new line's quantity is 0, so the request sends 1. A line whose quantity is 5
            // before the product is picked sends 5.
            decimal cant = linea.Cantidad > 0 ? linea.Cantidad : 1m;
            var productoSolicitado = linea.Producto;
            var url = $"api/Inventario/lotes?productoId={linea.Producto.ProductoId}&cantidad={cant.ToString(CultureInfo.InvariantCulture)}&contenedorId={ContenedorOrigen.ContenedorId}";

            var response = await repositorio.Get<List<SugerenciaLoteSerial>>(url);
            if (!ReferenceEquals(linea.Producto, productoSolicitado)) return;
            if (!response.Error && response.Response != null)
            {
                linea.Sugerencias = response.Response;
                // Preselects only when no lot is set. With suggestions A and B and a null
                // LoteSerialId, A's id is chosen.
                if (linea.Sugerencias.Count > 0 && linea.LoteSerialId == null)
                    linea.LoteSerialId = linea.Sugerencias[0].LoteSerialId;
            }
        }

        private void ActualizarFecha(ChangeEventArgs e)
        {
            // TryParse uses the current culture and also accepts the input's ISO-style text. An
            // empty or unparsable value leaves Fecha unchanged.
            if (DateTime.TryParse(e.Value?.ToString(), out var f)) Fecha = f;
        }

        private static string NombreContenedor(Contenedor c)
        {
            // Select2 may call this with a null item, so null yields an empty label.
            if (c == null) return string.Empty;
            // A container in a warehouse named Central with the name Estante 1 shows as Central /
            // Estante 1. Without a warehouse name it shows only Estante 1.
            return string.IsNullOrWhiteSpace(c.Almacen?.Nombre) ? c.Nombre : $"{c.Almacen.Nombre} / {c.Nombre}";
        }

        private async Task Guardar()
        {
            // The checks run in order, and each one shows a single message and stops. The user
            // sees only the first problem found.
            if (ContenedorOrigen == null || ContenedorDestino == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona contenedor origen y destino");
                return;
            }
            if (ContenedorOrigen.ContenedorId == ContenedorDestino.ContenedorId)
            {
                await mostrarMensajes.MostrarMensajeError("Los contenedores deben ser distintos");
                return;
            }
            // After this check every line has a product, which is why the later checks and the DTO
            // mapping use the null-forgiving operator on Producto.
            if (Lineas.Count == 0 || Lineas.Any(x => x.Producto == null))
            {
                await mostrarMensajes.MostrarMensajeError("Agrega productos y selecciónalos en cada línea");
                return;
            }
            if (Lineas.Any(x => x.Cantidad <= 0))
            {
                await mostrarMensajes.MostrarMensajeError("Cada cantidad debe ser mayor a cero");
                return;
            }
            // Untracked products may have no lot. Tracked ones need the one chosen or preselected
            // in CeldaLote.
            if (Lineas.Any(x => x.Producto!.TrackingMode != TipoTracking.None && x.LoteSerialId == null))
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona lote/serie para los productos con seguimiento");
                return;
            }

            // Set before the awaited post. The button is therefore disabled on the render that
            // happens while the request is pending.
            Guardando = true;
            try
            {
                var dto = new CrearTraspasoDTO
                {
                    IdempotencyKey = IdempotencyKey,
                    ContenedorOrigenId = ContenedorOrigen.ContenedorId,
                    ContenedorDestinoId = ContenedorDestino.ContenedorId,
                    Fecha = Fecha,
                    Comentarios = Comentarios,
                    Lineas = Lineas.Select(x => new CrearMovimientoLineaDTO
                    {
                        ProductoId = x.Producto!.ProductoId,
                        Cantidad = x.Cantidad,
                        LoteSerialId = x.LoteSerialId
                    }).ToList()
                };

                // The response carries a Guid on success. Its value is not used here.
                var response = await repositorio.Post<CrearTraspasoDTO, Guid>("api/Inventario/traspasos", dto);
                if (response.Error)
                {
                    // On failure the server's response body is shown as the error text, and the
                    // user stays on the form with all entries intact.
                    await mostrarMensajes.MostrarMensajeError(await response.GetBody());
                    return;
                }
                await mostrarMensajes.MostrarMensajeExitoso("Traspaso guardado");
                // Navigation happens only after the success message has been awaited.
                navigationManager.NavigateTo("/indice-movimientos");
            }
            finally
            {
                // Runs on success, on failure and on exceptions, so the button never stays
                // disabled after a save attempt.
                Guardando = false;
            }
        }

        /// <summary>
        /// Holds one editable row. Instances are compared by reference when removed, and each row
        /// is identified in the DOM by Id.
        /// </summary>
        private class LineaForm
        {
            /// <summary>
            /// Assigned once at creation and never changed.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public ProductoLiteDTO? Producto { get; set; }
            public decimal Cantidad { get; set; }
            public Guid? LoteSerialId { get; set; }
            /// <summary>
            /// Replaced as a whole on every refresh, never appended to. It is empty for untracked
            /// products.
            /// </summary>
            public List<SugerenciaLoteSerial> Sugerencias { get; set; } = new();
        }
    }
}
