/*
 * Collects a stock adjustment (a header plus product lines) and posts it to the inventory API,
 * drawing the whole form by hand with RenderTreeBuilder instead of markup. OnInitializedAsync
 * loads the containers and products first. Choosing a container enables adding lines. Choosing a
 * product on a line fills in a default cost and, for outgoing tracked products, fetches lot
 * suggestions for that container. The direction taken from _tipo (EsEntrada) decides how the lot
 * cell renders, which lot fields are kept and how each line is mapped into the DTO, so changing
 * the type resets the lot data of every line. Guardar validates everything before posting and
 * navigates away only on success.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Client.Pages.inventario
{
    [Authorize(Roles = "admin")]
    [Route("/formulario-ajuste")]
    public class FormularioAjuste : ComponentBase
    {
        /// <summary>
        /// Services come from dependency injection; the null! initializers only satisfy nullable
        /// analysis until injection runs.
        /// </summary>
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Both lists start empty and stay empty if the initial load fails, so the selects then
        /// offer nothing.
        /// </summary>
        private List<Contenedor> ListaContenedores { get; set; } = new();
        private List<ProductoLiteDTO> ListaProductos { get; set; } = new();
        /// <summary>
        /// Null until the user picks a container; it gates the add-product button, the lines table,
        /// lot suggestions and saving.
        /// </summary>
        private Contenedor? ContenedorSeleccionado { get; set; }

        // Cabecera
        private TipoDeOperacion _tipo = TipoDeOperacion.AjusteMerma;

        /// <summary>
        /// The setter clears lot data only when the direction flips. For example, going from Merma
        /// to Faltante keeps both outgoing, so lines are untouched; going from Merma to Sobrante
        /// flips to incoming, so every line loses its chosen lot and typed code.
        /// </summary>
        private TipoDeOperacion TipoSeleccionado
        {
            get => _tipo;
            set
            {
                // Compared before _tipo is overwritten, because the old direction is needed for
                // the comparison.
                var resetSugerencias = EsEntradaPorTipo(_tipo) != EsEntradaPorTipo(value);
                _tipo = value;
                if (resetSugerencias)
                {
                    // Al alternar entrada/salida los datos de las líneas cambian de significado
                    foreach (var linea in Lineas)
                    {
                        linea.LoteSerialId = null;
                        linea.NuevoCodigo = null;
                        linea.NuevaFechaCaducidad = null;
                        // The refresh is started but not awaited, so the setter returns at once
                        // while the requests run.
                        _ = ActualizarSugerencias(linea);
                    }
                }
            }
        }
        /// <summary>
        /// Only AjusteEntrada and EntradaSinOC add stock; the other three types in the select are
        /// treated as outgoing.
        /// </summary>
        private bool EsEntrada => EsEntradaPorTipo(_tipo);
        private static bool EsEntradaPorTipo(TipoDeOperacion t) =>
            t == TipoDeOperacion.AjusteSobrante || t == TipoDeOperacion.EntradaSinOC;
        /// <summary>
        /// Defaults to the local time when the page instance is created.
        /// </summary>
        private DateTime Fecha { get; set; } = DateTime.Now;
        private string Comentarios { get; set; } = "";

        // Líneas
        private List<LineaForm> Lineas { get; set; } = new();
        /// <summary>
        /// One instance per table row; it holds both the outgoing fields (LoteSerialId,
        /// Sugerencias) and the incoming fields (NuevoCodigo, NuevaFechaCaducidad), and the current
        /// direction decides which of them are used.
        /// </summary>
        private class LineaForm
        {
            /// <summary>
            /// Fixed for the life of the row and used to give each product Select2 its own element
            /// id.
            /// </summary>
            public Guid Id { get; } = Guid.NewGuid();
            public ProductoLiteDTO? Producto { get; set; }
            public decimal Cantidad { get; set; }
            public decimal CostoUnitario { get; set; }
            // Salida o cualquier selección explícita: lote/serie existente
            public Guid? LoteSerialId { get; set; }
            // Entrada de producto rastreable: código + tipo (se toman del producto) + caducidad opcional
            public string? NuevoCodigo { get; set; }
            public DateTime? NuevaFechaCaducidad { get; set; }
            /// <summary>
            /// Replaced, not mutated, by ActualizarSugerencias, so a failed or skipped request
            /// leaves an empty list rather than old lots.
            /// </summary>
            public List<SugerenciaLoteSerial> Sugerencias { get; set; } = new();
        }

        /// <summary>
        /// Created once per page instance, so every save attempt from this page, including a retry
        /// after an error, sends the same key.
        /// </summary>
        private readonly Guid IdempotencyKey = Guid.NewGuid();

        /// <summary>
        /// Two cards in fixed order: the header fields, then the product lines with the save
        /// footer. Sequence numbers are constants so the renderer can diff frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderCardDatos);
            builder.CloseComponent();

            builder.OpenComponent<Card>(3);
            builder.AddAttribute(4, "Class", "card mb-3");
            builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderCardProductos);
            builder.CloseComponent();
        }

        /// <summary>
        /// Small helpers that wrap text and a few shared components as RenderFragments; each
        /// fragment restarts its sequence numbers at 0 because it renders in its own builder scope.
        /// </summary>
        private static RenderFragment Contenido(string texto) => b => b.AddContent(0, texto);

        private static RenderFragment Titulo(string texto) => b =>
        {
            b.OpenComponent<Texto>(0);
            b.AddAttribute(1, "Typo", Typo.h5);
            b.AddAttribute(2, "Class", "mb-0");
            b.AddAttribute(3, "ChildContent", Contenido(texto));
            b.CloseComponent();
        };

        private static RenderFragment Etiqueta(string para, string texto) => b =>
        {
            b.OpenComponent<InputLabel>(0);
            b.AddAttribute(1, "for", para);
            b.AddAttribute(2, "ChildContent", Contenido(texto));
            b.CloseComponent();
        };

        /// <summary>
        /// Passes the enum as the option value; it is rendered as text and matched against
        /// BindConverter.FormatValue(TipoSeleccionado) on the select.
        /// </summary>
        private static RenderFragment Opcion(TipoDeOperacion tipo, string texto) => b =>
        {
            b.OpenElement(0, "option");
            b.AddAttribute(1, "value", tipo);
            b.AddContent(2, texto);
            b.CloseElement();
        };

        private void RenderCardDatos(RenderTreeBuilder b)
        {
            b.OpenComponent<CardCabecera>(0);
            b.AddAttribute(1, "Class", "card-header");
            b.AddAttribute(2, "ChildContent", Titulo("Ajuste de inventario"));
            b.CloseComponent();

            b.OpenComponent<CardContenido>(3);
            b.AddAttribute(4, "Class", "card-body bg-light border-top");
            b.AddAttribute(5, "ChildContent", (RenderFragment)RenderCamposCabecera);
            b.CloseComponent();
        }

        /// <summary>
        /// Lays out one form row holding type, container, date and comments columns. Every element
        /// opened here is closed before the final CloseElement, which closes the row.
        /// </summary>
        private void RenderCamposCabecera(RenderTreeBuilder b)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "form-row");

            // Tipo de ajuste
            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "col-sm-4");
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "form-group");
            b.AddContent(6, Etiqueta("tipo", "Tipo de ajuste"));
            b.OpenElement(7, "select");
            b.AddAttribute(8, "id", "tipo");
            b.AddAttribute(9, "class", "form-control form-control-sm");
            // Two-way binding done by hand: value shows the current type, onchange parses the
            // chosen option back into TipoDeOperacion and runs the TipoSeleccionado setter, and
            // SetUpdatesAttributeName marks value as the attribute that binding updates.
            b.AddAttribute(10, "value", BindConverter.FormatValue(TipoSeleccionado));
            b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder<TipoDeOperacion>(this, valor => TipoSeleccionado = valor, TipoSeleccionado));
            b.SetUpdatesAttributeName("value");
            b.AddContent(12, Opcion(TipoDeOperacion.AjusteMerma, "Merma (salida)"));
            b.AddContent(13, Opcion(TipoDeOperacion.AjusteFaltante, "Faltante (salida)"));
            b.AddContent(14, Opcion(TipoDeOperacion.AjusteSobrante, "Sobrante (entrada)"));
            b.AddContent(15, Opcion(TipoDeOperacion.EntradaSinOC, "Devolución del cliente (entrada)"));
            b.AddContent(16, Opcion(TipoDeOperacion.DevolucionProveedor, "Devolución al proveedor (salida)"));
            b.CloseElement();
            b.OpenElement(17, "small");
            b.AddAttribute(18, "class", "text-500 fs--2");
            // Recomputed on every render, so the hint follows the selected type immediately.
            b.AddContent(19, EsEntrada ? "Suma al stock" : "Resta del stock");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Contenedor
            b.OpenElement(20, "div");
            b.AddAttribute(21, "class", "col-sm-4");
            b.OpenElement(22, "div");
            b.AddAttribute(23, "class", "form-group");
            b.AddContent(24, Etiqueta("contenedor", "Contenedor"));
            b.OpenComponent<Select2<Contenedor>>(25);
            b.AddAttribute(26, "Placeholder", "Seleccionar");
            b.AddAttribute(27, "Id", "select-contenedor-ajuste");
            b.AddAttribute(28, "Data", ListaContenedores);
            // Display text comes from NombreContenedor, which prefixes the warehouse name when
            // there is one.
            b.AddAttribute(29, "TextExpression", new Func<Contenedor, string>(NombreContenedor));
            b.AddAttribute(30, "ValueExpression", (Expression<Func<Contenedor>>)(() => ContenedorSeleccionado!));
            b.AddAttribute(31, "Value", ContenedorSeleccionado);
            // Goes through CambiarContenedor rather than a plain assignment, so existing lines get
            // lot suggestions for the new container.
            b.AddAttribute(32, "ValueChanged", EventCallback.Factory.Create<Contenedor>(this, CambiarContenedor));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();

            // Fecha
            b.OpenElement(33, "div");
            b.AddAttribute(34, "class", "col-sm-2");
            b.OpenElement(35, "div");
            b.AddAttribute(36, "class", "form-group");
            b.AddContent(37, Etiqueta("fecha", "Fecha"));
            b.OpenElement(38, "input");
            b.AddAttribute(39, "id", "fecha");
            b.AddAttribute(40, "type", "datetime-local");
            b.AddAttribute(41, "class", "form-control form-control-sm");
            // Formatted with the invariant culture in the pattern a datetime-local input expects;
            // seconds are dropped, so a value edited and saved loses its seconds.
            b.AddAttribute(42, "value", Fecha.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture));
            // Parsed in ActualizarFecha, which ignores text that fails to parse.
            b.AddAttribute(43, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ActualizarFecha));
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();

            // Comentarios
            b.OpenElement(44, "div");
            b.AddAttribute(45, "class", "col-sm-12");
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "form-group");
            b.AddContent(48, Etiqueta("comentarios", "Motivo / comentarios"));
            b.OpenComponent<CampoTexto<string>>(49);
            b.AddAttribute(50, "id", "comentarios");
            b.AddAttribute(51, "Rows", 2);
            b.AddAttribute(52, "Value", Comentarios);
            b.AddAttribute(53, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => Comentarios = valor));
            b.CloseComponent();
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();
        }

        /// <summary>
        /// Header with the add-product button, the lines table as the body, and a footer with the
        /// save button.
        /// </summary>
        private void RenderCardProductos(RenderTreeBuilder b)
        {
            b.OpenComponent<CardCabecera>(0);
            b.AddAttribute(1, "Class", "card-header");
            b.AddAttribute(2, "ChildContent", (RenderFragment)(h =>
            {
                h.OpenElement(0, "div");
                h.AddAttribute(1, "class", "row align-items-center");
                h.OpenElement(2, "div");
                h.AddAttribute(3, "class", "col");
                h.AddContent(4, Titulo("Productos"));
                h.CloseElement();
                h.OpenElement(5, "div");
                h.AddAttribute(6, "class", "col-auto");
                h.OpenComponent<Boton>(7);
                h.AddAttribute(8, "Class", "btn btn-falcon-default btn-sm");
                h.AddAttribute(9, "ButtonType", ButtonType.Button);
                // Adding lines is blocked until a container is chosen, because lot suggestions
                // need the container id.
                h.AddAttribute(10, "Disabled", ContenedorSeleccionado == null);
                h.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarLinea));
                h.AddAttribute(12, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<Icono>(0);
                    c.AddAttribute(1, "Icon", "fa fa-plus mr-1");
                    c.CloseComponent();
                    c.AddContent(2, "Agregar producto");
                }));
                h.CloseComponent();
                h.CloseElement();
                h.CloseElement();
            }));
            b.CloseComponent();

            b.OpenComponent<CardContenido>(3);
            b.AddAttribute(4, "Class", "card-body p-0");
            b.AddAttribute(5, "ChildContent", (RenderFragment)RenderTablaLineas);
            b.CloseComponent();

            b.OpenComponent<CardAcciones>(6);
            b.AddAttribute(7, "Class", "card-footer border-top text-right");
            b.AddAttribute(8, "ChildContent", (RenderFragment)(a =>
            {
                a.OpenComponent<Boton>(0);
                a.AddAttribute(1, "Class", "btn btn-primary btn-sm");
                a.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
                // Disabled while a save is in flight so a second click can't start another post.
                a.AddAttribute(3, "Disabled", Guardando);
                a.AddAttribute(4, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<Icono>(0);
                    c.AddAttribute(1, "Icon", "fas fa-check fs--2 mr-1");
                    c.CloseComponent();
                    c.AddContent(2, Guardando ? "Guardando..." : "Guardar ajuste");
                }));
                a.CloseComponent();
            }));
            b.CloseComponent();
        }

        /// <summary>
        /// Draws one table row per LineaForm. Each row reuses the same sequence numbers on every
        /// loop pass, and the lot cell switches between four layouts depending on the product and
        /// the direction.
        /// </summary>
        private void RenderTablaLineas(RenderTreeBuilder b)
        {
            // The two early messages use different sequence numbers so the renderer doesn't treat
            // one as an update of the other.
            if (ContenedorSeleccionado == null)
            {
                b.AddMarkupContent(0, "<div class=\"p-3 text-500 fs--1\">Selecciona primero el contenedor.</div>");
                return;
            }
            if (Lineas.Count == 0)
            {
                b.AddMarkupContent(1, "<div class=\"p-3 text-500 fs--1\">Agrega al menos un producto al ajuste.</div>");
                return;
            }

            b.OpenElement(2, "div");
            b.AddAttribute(3, "class", "table-responsive");
            b.OpenElement(4, "table");
            b.AddAttribute(5, "class", "table table-sm table-striped mb-0");
            b.AddMarkupContent(6,
                "<thead class=\"thead-dark\"><tr>" +
                "<th style=\"min-width:200px\">Producto</th>" +
                "<th style=\"width:120px\">Cantidad</th>" +
                "<th style=\"width:140px\">Costo unitario</th>" +
                "<th style=\"min-width:240px\">Lote / serie</th>" +
                "<th class=\"text-right\" style=\"width:60px\"></th>" +
                "</tr></thead>");
            b.OpenElement(7, "tbody");
            foreach (var linea in Lineas)
            {
                b.OpenElement(8, "tr");

                // Producto
                b.OpenElement(9, "td");
                b.OpenComponent<Select2<ProductoLiteDTO>>(10);
                b.AddAttribute(11, "Placeholder", "Seleccionar");
                // Uses the row's Guid so several product selects on the page never share an
                // element id.
                b.AddAttribute(12, "Id", $"prod-{linea.Id}");
                b.AddAttribute(13, "Data", ListaProductos);
                b.AddAttribute(14, "TextExpression", new Func<ProductoLiteDTO, string>(item => item.Nombre));
                b.AddAttribute(15, "ValueExpression", (Expression<Func<ProductoLiteDTO>>)(() => linea.Producto!));
                b.AddAttribute(16, "Value", linea.Producto);
                // Picking a product goes through SeleccionarProducto so the lot and cost are reset
                // or filled in, not just stored.
                b.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<ProductoLiteDTO>(this, p => SeleccionarProducto(linea, p)));
                b.CloseComponent();
                b.CloseElement();

                // Cantidad
                b.OpenElement(18, "td");
                b.OpenComponent<CampoNumero<decimal>>(19);
                b.AddAttribute(20, "Value", linea.Cantidad);
                // Editing the quantity only stores it; suggestions already fetched are not
                // requested again with the new amount.
                b.AddAttribute(21, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => linea.Cantidad = valor));
                b.CloseComponent();
                b.CloseElement();

                // Costo unitario
                b.OpenElement(22, "td");
                b.OpenComponent<CampoNumero<decimal>>(23);
                b.AddAttribute(24, "Value", linea.CostoUnitario);
                b.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => linea.CostoUnitario = valor));
                b.CloseComponent();
                b.CloseElement();

                // Lote / serie
                b.OpenElement(26, "td");
                // Cell layout: no product or an untracked product shows a dash; incoming tracked
                // shows a new code and expiry inputs; outgoing with no suggestions shows a
                // warning; otherwise a select of existing lots.
                if (linea.Producto == null || linea.Producto.TrackingMode == TipoTracking.None)
                {
                    b.AddMarkupContent(27, "<span class=\"text-500 fs--2\">—</span>");
                }
                else if (EsEntrada)
                {
                    b.OpenElement(28, "div");
                    b.AddAttribute(29, "class", "d-flex");
                    b.OpenElement(30, "input");
                    b.AddAttribute(31, "type", "text");
                    b.AddAttribute(32, "class", "form-control form-control-sm mr-1");
                    b.AddAttribute(33, "placeholder", "Nuevo código de lote/serie");
                    b.AddAttribute(34, "value", BindConverter.FormatValue(linea.NuevoCodigo));
                    // Manual string binding for the new lot or serial code, stored as typed; blank
                    // codes are rejected later by Guardar for tracked products.
                    b.AddAttribute(35, "onchange", EventCallback.Factory.CreateBinder(this, (string? valor) => linea.NuevoCodigo = valor, linea.NuevoCodigo));
                    b.SetUpdatesAttributeName("value");
                    b.CloseElement();
                    b.OpenElement(36, "input");
                    b.AddAttribute(37, "type", "date");
                    b.AddAttribute(38, "class", "form-control form-control-sm");
                    // A date input needs the yyyy-MM-dd form; a null expiry renders as an empty
                    // input.
                    b.AddAttribute(39, "value", linea.NuevaFechaCaducidad?.ToString("yyyy-MM-dd"));
                    b.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                    {
                        // Clearing the date sends an empty value, TryParse fails and the expiry
                        // becomes null, so the expiry stays optional.
                        linea.NuevaFechaCaducidad = DateTime.TryParse(e.Value?.ToString(), out var fecha) ? fecha : null;
                    }));
                    b.CloseElement();
                    b.CloseElement();
                }
                else if (linea.Sugerencias.Count == 0)
                {
                    // Reached for outgoing tracked products when the request returned no lots or
                    // hasn't finished; Guardar then blocks saving because no lot can be chosen.
                    b.AddMarkupContent(41, "<span class=\"text-danger fs--2\">Sin lotes disponibles</span>");
                }
                else
                {
                    b.OpenElement(42, "select");
                    b.AddAttribute(43, "class", "form-control form-control-sm");
                    b.AddAttribute(44, "value", BindConverter.FormatValue(linea.LoteSerialId));
                    // Binds the select to a nullable Guid; choosing the placeholder option clears
                    // the chosen lot.
                    b.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor => linea.LoteSerialId = valor, linea.LoteSerialId));
                    b.SetUpdatesAttributeName("value");
                    b.OpenElement(46, "option");
                    b.AddAttribute(47, "value");
                    b.AddContent(48, "Seleccionar...");
                    b.CloseElement();
                    foreach (var sugerencia in linea.Sugerencias)
                    {
                        b.OpenElement(49, "option");
                        b.AddAttribute(50, "value", sugerencia.LoteSerialId);
                        // Each option shows the lot code with its available quantity to two
                        // decimals, for example a lot with 12.5 available reads "(disp: 12.50)" in
                        // a dot-decimal culture.
                        b.AddContent(51, $"{sugerencia.Codigo} (disp: {sugerencia.Disponible.ToString("N2")})");
                        b.CloseElement();
                    }
                    b.CloseElement();
                }
                b.CloseElement();

                // Quitar línea
                b.OpenElement(52, "td");
                b.AddAttribute(53, "class", "text-right");
                b.OpenComponent<Boton>(54);
                b.AddAttribute(55, "Class", "btn btn-falcon-default btn-sm");
                b.AddAttribute(56, "ButtonType", ButtonType.Button);
                // Removes the row object directly; the event callback re-renders the component
                // afterwards, so the row disappears.
                b.AddAttribute(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Lineas.Remove(linea)));
                b.AddAttribute(58, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<Icono>(0);
                    c.AddAttribute(1, "Icon", "fas fa-times");
                    c.CloseComponent();
                }));
                b.CloseComponent();
                b.CloseElement();

                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }

        /// <summary>
        /// Starts both requests before awaiting either, so they run concurrently. A failed or empty
        /// response leaves the matching list empty without any message.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var contenedoresTask = repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");
            var productosTask = repositorio.Get<List<ProductoLiteDTO>>("api/Producto/lite?soloAlmacenables=true");
            await Task.WhenAll(contenedoresTask, productosTask);

            var respContenedores = await contenedoresTask;
            if (!respContenedores.Error && respContenedores.Response is not null)
                ListaContenedores = respContenedores.Response;

            var respProductos = await productosTask;
            if (!respProductos.Error && respProductos.Response is not null)
                ListaProductos = respProductos.Response;
        }

        /// <summary>
        /// Lots and suggestions depend on the container, so every line's lot is cleared and its
        /// suggestions are requested again one at a time, in row order.
        /// </summary>
        private async Task CambiarContenedor(Contenedor c)
        {
            ContenedorSeleccionado = c;
            foreach (var linea in Lineas.ToList())
            {
                linea.LoteSerialId = null;
                await ActualizarSugerencias(linea);
            }
        }

        private void AgregarLinea() => Lineas.Add(new LineaForm());

        /// <summary>
        /// Clears the chosen lot because lots belong to the previous product, then requests
        /// suggestions for the new one.
        /// </summary>
        private async Task SeleccionarProducto(LineaForm linea, ProductoLiteDTO producto)
        {
            linea.Producto = producto;
            linea.LoteSerialId = null;
            // Only fills the cost when it is still zero, so a cost typed before picking the
            // product is kept. For example, 0 becomes the product's Costo, while 7.50 stays 7.50.
            if (producto is not null && linea.CostoUnitario == 0)
                linea.CostoUnitario = producto.Costo;
            await ActualizarSugerencias(linea);
        }

        /// <summary>
        /// Always empties the list first, then returns without a request for incoming types, for a
        /// line lacking a product or container, or for an untracked product.
        /// </summary>
        private async Task ActualizarSugerencias(LineaForm linea)
        {
            linea.Sugerencias = new List<SugerenciaLoteSerial>();
            if (EsEntrada) return; // En entrada el lote se crea nuevo, sin selección

            if (linea.Producto == null || ContenedorSeleccionado == null) return;
            if (linea.Producto.TrackingMode == TipoTracking.None) return;

            // The quantity sent is the line's quantity when positive, otherwise 1, so a fresh line
            // with 0 still gets suggestions. It is formatted with the invariant culture so 2.5
            // goes out as "2.5" whatever the browser culture.
            decimal cantidadParaSugerir = linea.Cantidad > 0 ? linea.Cantidad : 1;
            var productoSolicitado = linea.Producto;
            var url = $"api/Inventario/lotes?productoId={linea.Producto.ProductoId}" +
                      $"&cantidad={cantidadParaSugerir.ToString(CultureInfo.InvariantCulture)}&contenedorId={ContenedorSeleccionado.ContenedorId}";
            var respuesta = await repositorio.Get<List<SugerenciaLoteSerial>>(url);
            if (!ReferenceEquals(linea.Producto, productoSolicitado)) return;
            // On an error the list stays empty, which the table shows as no lots available.
            if (!respuesta.Error && respuesta.Response is not null)
            {
                linea.Sugerencias = respuesta.Response;
                // Auto-selección del primero
                if (linea.Sugerencias.Count > 0 && linea.LoteSerialId == null)
                    linea.LoteSerialId = linea.Sugerencias[0].LoteSerialId;
            }
        }

        private void ActualizarFecha(ChangeEventArgs e)
        {
            // Text that fails to parse is ignored, so the previous date stays.
            if (DateTime.TryParse(e.Value?.ToString(), out var fecha)) Fecha = fecha;
        }

        /// <summary>
        /// With a warehouse named Central and a container A1 this gives "Central / A1"; a blank or
        /// missing warehouse name gives just "A1", and a null container gives an empty string.
        /// </summary>
        private static string NombreContenedor(Contenedor c)
            => c is null ? string.Empty :
               string.IsNullOrWhiteSpace(c.Almacen?.Nombre) ? c.Nombre : $"{c.Almacen!.Nombre} / {c.Nombre}";

        /// <summary>
        /// Drives the disabled state and label of the save button; it is set before the post and
        /// cleared in the finally block.
        /// </summary>
        private bool Guardando = false;

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure with a message: container
        /// chosen, every line has a product, every quantity is above zero, then the per-direction
        /// lot rule. Nothing is posted unless all of them pass.
        /// </summary>
        private async Task Guardar()
        {
            if (ContenedorSeleccionado == null)
            {
                await mostrarMensajes.MostrarMensajeError("Selecciona el contenedor");
                return;
            }
            if (Lineas.Count == 0 || Lineas.Any(x => x.Producto == null))
            {
                await mostrarMensajes.MostrarMensajeError("Agrega productos y selecciónalos en cada línea");
                return;
            }
            // Zero and negative quantities are both rejected; the direction comes from the type,
            // not from the sign of the quantity.
            if (Lineas.Any(x => x.Cantidad <= 0))
            {
                await mostrarMensajes.MostrarMensajeError("Cada cantidad debe ser mayor a cero");
                return;
            }
            if (EsEntrada)
            {
                // Incoming tracked lines need a non-blank new code; the expiry may stay empty.
                if (Lineas.Any(x => x.Producto!.TrackingMode != TipoTracking.None && string.IsNullOrWhiteSpace(x.NuevoCodigo)))
                {
                    await mostrarMensajes.MostrarMensajeError("Los productos con seguimiento requieren un código de lote o serie");
                    return;
                }
            }
            else
            {
                // Outgoing tracked lines need an existing lot chosen; untracked lines pass with no
                // lot.
                if (Lineas.Any(x => x.Producto!.TrackingMode != TipoTracking.None && !x.LoteSerialId.HasValue))
                {
                    await mostrarMensajes.MostrarMensajeError("Selecciona lote/serie para los productos con seguimiento");
                    return;
                }
            }

            Guardando = true;
            // The finally block re-enables the save button on error returns and on exceptions from
            // the post.
            try
            {
                // The DTO takes the direction from _tipo at the moment of saving, so lot fields
                // that don't match the current direction are dropped rather than sent.
                var dto = new CrearAjusteDTO
                {
                    IdempotencyKey = IdempotencyKey,
                    TipoDeOperacion = _tipo,
                    ContenedorId = ContenedorSeleccionado.ContenedorId,
                    Fecha = Fecha,
                    Comentarios = Comentarios,
                    Lineas = Lineas.Select(x => new CrearMovimientoLineaDTO
                    {
                        ProductoId = x.Producto!.ProductoId,
                        Cantidad = x.Cantidad,
                        CostoUnitario = x.CostoUnitario,
                        // En salida se usa el existente; en entrada no se envía
                        LoteSerialId = EsEntrada ? null : x.LoteSerialId,
                        // En entrada + producto rastreable: nuevo lote/serie + código + caducidad
                        NuevoTipoTracking = (EsEntrada && x.Producto!.TrackingMode != TipoTracking.None)
                            ? x.Producto!.TrackingMode
                            : null,
                        NuevoCodigo = EsEntrada ? x.NuevoCodigo : null,
                        NuevaFechaCaducidad = EsEntrada ? x.NuevaFechaCaducidad : null,
                    }).ToList()
                };

                // Posts the adjustment expecting a Guid back; the returned value isn't used here.
                var respuesta = await repositorio.Post<CrearAjusteDTO, Guid>("api/Inventario/ajustes", dto);
                if (respuesta.Error)
                {
                    // On error the response body is shown to the user as the error message.
                    var mensaje = await respuesta.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensaje!);
                    return;
                }

                await mostrarMensajes.MostrarMensajeExitoso("Ajuste guardado");
                // Navigation happens only after a successful post; on error the form keeps its
                // data and the same idempotency key for another try.
                navigationManager.NavigateTo("/indice-movimientos");
            }
            finally
            {
                Guardando = false;
            }
        }
    }
}
