/*
 * Shows an admin page where a product is picked from a select list and can be narrowed to one
 * container. For that product it fetches and draws stock per container, weighted cost, lot or
 * serial rows and the movement ledger. OnInitializedAsync fills the two select lists, and every
 * change of product or container runs CargarTodo, which fetches stock, lots and ledger together
 * into the lists that BuildRenderTree reads. The ledger can also be reloaded alone for a date
 * range, and recalculation posts for one product and container and then reloads everything. All
 * markup is built by hand with RenderTreeBuilder, and small static helpers wrap each piece in its
 * own region so their sequence numbers cannot collide with the caller's.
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
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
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
    [Route("/indice-existencias")]
    public class IndiceExistencias : ComponentBase
    {
        /// <summary>
        /// In this class it is used only to report the outcome of a recalculation.
        /// </summary>
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }

        [Inject]
        private IRepositorio repositorio { get; set; }

        /// <summary>
        /// The lists start empty rather than null, so the Sum, Count and render loops work before
        /// any request finishes and after a failed one.
        /// </summary>
        private List<ProductoLiteDTO> ListaProductos { get; set; } = new();
        private List<Contenedor> ListaContenedores { get; set; } = new();
        private List<ExistenciaProductoDTO> Existencias { get; set; } = new();
        private List<LoteSerialResumenDTO> Lotes { get; set; } = new();
        private List<KardexEntryDTO> Kardex { get; set; } = new();

        /// <summary>
        /// Null until a product is chosen. While null, only the filter card is drawn and every load
        /// is skipped.
        /// </summary>
        private ProductoLiteDTO ProductoSeleccionado { get; set; }
        /// <summary>
        /// Null means all containers. A chosen container narrows stock, lots and ledger, and it
        /// enables the recalculate button.
        /// </summary>
        private Contenedor ContenedorFiltro { get; set; }
        /// <summary>
        /// Optional ledger bounds set by the date inputs. They are sent only with the ledger
        /// request, and changing them does not reload anything by itself.
        /// </summary>
        private DateTime? Desde { get; set; }
        private DateTime? Hasta { get; set; }

        /// <summary>
        /// True while a ledger request is in flight, so RenderKardex shows a spinner instead of the
        /// table.
        /// </summary>
        private bool CargandoKardex;

        /// <summary>
        /// Sums the rows left after any container filter, so with a filter it is only that
        /// container's quantity.
        /// </summary>
        private decimal TotalCantidad => Existencias.Sum(x => x.Cantidad);

        /// <summary>
        /// Average cost weighted by quantity. For example, 10 units at 5 and 30 units at 7 give (50
        /// + 210) / 40 = 6.5.
        /// </summary>
        private decimal CostoPromedioPonderado
        {
            get
            {
                var cantidades = Existencias.Sum(x => x.Cantidad);
                // A zero or negative total returns 0 instead of dividing by zero or by a negative
                // quantity.
                if (cantidades <= 0) return 0m;
                return Existencias.Sum(x => x.Cantidad * x.CostoPromedio) / cantidades;
            }
        }

        /// <summary>
        /// LotesTotales counts every row returned, including exhausted ones. LotesActivos counts
        /// only rows with a positive quantity.
        /// </summary>
        private int LotesTotales => Lotes.Count;
        private int LotesActivos => Lotes.Count(x => x.Cantidad > 0);

        /// <summary>
        /// A fixed en-US number format, so the "C" format always renders costs as dollars whatever
        /// the browser culture is; for example, 6.5 becomes $6.50.
        /// </summary>
        private readonly NumberFormatInfo MonedaUs
            = new CultureInfo("en-US").NumberFormat;

        /// <summary>
        /// Always draws the filter card, and draws the summary and the three sections only once a
        /// product is chosen. Sequence numbers are literal constants because the renderer diffs
        /// frames by them.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddAttribute(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera => AgregarTexto(cabecera, 6, Typo.h5, "mb-0", "Existencias por producto")));
                card.CloseComponent();
                card.OpenComponent<CardContenido>(7);
                card.AddAttribute(8, "Class", "card-body bg-light border-top");
                card.AddAttribute(9, "ChildContent", (RenderFragment)RenderFiltros);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            if (ProductoSeleccionado != null)
            {
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "row");
                // The footer counts the stock rows currently shown, so it reflects the container
                // filter.
                AgregarTarjetaResumen(builder, 12, "Total disponible", Typo.h4, TotalCantidad.ToString("N2"), $"en {Existencias.Count} contenedor(es)");
                AgregarTarjetaResumen(builder, 13, "Costo promedio", Typo.h4, CostoPromedioPonderado.ToString("C", MonedaUs), "ponderado por cantidad");
                AgregarTarjetaResumen(builder, 14, "Seguimiento", Typo.h5, ProductoSeleccionado.TrackingMode.ToString(), null);
                AgregarTarjetaResumen(builder, 15, "Lotes / series", Typo.h4, LotesActivos.ToString(), $"{LotesTotales} registrados");
                builder.CloseElement();

                // Each section method numbers its frames from zero, and the region keeps that
                // numbering apart from this method's own.
                builder.OpenRegion(16);
                RenderExistencias(builder);
                builder.CloseRegion();

                // Lots appear only for tracked products with at least one row. For SIN_TRACKING
                // products, CargarLotes leaves the list empty anyway.
                if (ProductoSeleccionado.TrackingMode != TipoTracking.None && Lotes.Count > 0)
                {
                    builder.OpenRegion(17);
                    RenderLotes(builder);
                    builder.CloseRegion();
                }

                builder.OpenRegion(18);
                RenderKardex(builder);
                builder.CloseRegion();
            }
        }

        /// <summary>
        /// Builds the product select, the container select and the two buttons. The selects take an
        /// explicit Value and ValueChanged, so every change goes through a handler that reloads
        /// data.
        /// </summary>
        private void RenderFiltros(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-row align-items-end");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-sm-5");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "form-group");
            builder.OpenComponent<InputLabel>(6);
            builder.AddAttribute(7, "for", "producto");
            builder.AddAttribute(8, "ChildContent", (RenderFragment)(label => label.AddContent(9, "Producto")));
            builder.CloseComponent();
            builder.OpenComponent<Select2<ProductoLiteDTO>>(10);
            builder.AddAttribute(11, "Placeholder", "Seleccionar producto");
            builder.AddAttribute(12, "Id", "select-producto-existencias");
            builder.AddAttribute(13, "Data", ListaProductos);
            builder.AddAttribute(14, "TextExpression", new Func<ProductoLiteDTO, string>(item => item.Nombre));
            builder.AddAttribute(15, "ValueExpression", (Expression<Func<ProductoLiteDTO>>)(() => ProductoSeleccionado));
            builder.AddAttribute(16, "Value", ProductoSeleccionado);
            // Choosing a product goes through SeleccionarProducto, which also clears the container
            // filter.
            builder.AddAttribute(17, "ValueChanged", EventCallback.Factory.Create<ProductoLiteDTO>(this, SeleccionarProducto));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-sm-4");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "form-group");
            builder.OpenComponent<InputLabel>(22);
            builder.AddAttribute(23, "for", "contenedor");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, "Filtrar por contenedor")));
            builder.CloseComponent();
            builder.OpenComponent<Select2<Contenedor>>(26);
            builder.AddAttribute(27, "Placeholder", "Todos");
            builder.AddAttribute(28, "Id", "select-contenedor-existencias");
            builder.AddAttribute(29, "Data", ListaContenedores);
            // Each option label comes from NombreContenedor, which prefixes the warehouse name
            // when there is one.
            builder.AddAttribute(30, "TextExpression", new Func<Contenedor, string>(item => NombreContenedor(item)));
            builder.AddAttribute(31, "ValueExpression", (Expression<Func<Contenedor>>)(() => ContenedorFiltro));
            builder.AddAttribute(32, "Value", ContenedorFiltro);
            builder.AddAttribute(33, "ValueChanged", EventCallback.Factory.Create<Contenedor>(this, CambiarFiltroContenedor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "col-sm-3");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "form-group");
            builder.OpenComponent<Boton>(38);
            builder.AddAttribute(39, "Class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(40, "ButtonType", ButtonType.Button);
            // Disabled until a product is chosen. LimpiarFiltro then resets the container and
            // reloads.
            builder.AddAttribute(41, "Disabled", ProductoSeleccionado == null);
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarFiltro));
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(boton => boton.AddContent(44, "Limpiar contenedor")));
            builder.CloseComponent();
            builder.AddContent(45, " ");
            builder.OpenComponent<Boton>(46);
            builder.AddAttribute(47, "Class", "btn btn-falcon-default btn-sm ml-2");
            builder.AddAttribute(48, "ButtonType", ButtonType.Button);
            // Recalculation needs both a product and a specific container, and Recalcular checks
            // the same condition again.
            builder.AddAttribute(49, "Disabled", ProductoSeleccionado == null || ContenedorFiltro == null);
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recalcular));
            builder.AddAttribute(51, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(52);
                boton.AddAttribute(53, "Icon", "fas fa-sync");
                boton.CloseComponent();
                boton.AddContent(54, " Recalcular");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Shows one row per stock entry, or a notice when the list is empty after the container
        /// filter.
        /// </summary>
        private void RenderExistencias(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddAttribute(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera => AgregarTexto(cabecera, 6, Typo.h5, "mb-0", "Existencias por contenedor")));
                card.CloseComponent();
                card.OpenComponent<CardContenido>(7);
                card.AddAttribute(8, "Class", "card-body p-0");
                card.AddAttribute(9, "ChildContent", (RenderFragment)(contenido =>
                {
                    if (Existencias.Count == 0)
                    {
                        contenido.AddMarkupContent(10, "<div class=\"p-3 text-500 fs--1\">No hay stock registrado para los filtros actuales.</div>");
                        return;
                    }

                    contenido.OpenElement(11, "div");
                    contenido.AddAttribute(12, "class", "table-responsive");
                    contenido.OpenElement(13, "table");
                    contenido.AddAttribute(14, "class", "table table-sm table-striped mb-0");
                    contenido.AddMarkupContent(15, "<thead class=\"thead-dark\"><tr><th>Almacén</th><th>Contenedor</th><th class=\"text-right\">Cantidad</th><th class=\"text-right\">Costo promedio</th><th>Actualizado</th></tr></thead>");
                    contenido.OpenElement(16, "tbody");
                    // Every row reuses sequences 17 to 22. Rows carry no key, so the renderer
                    // matches them by position.
                    foreach (var ex in Existencias)
                    {
                        contenido.OpenElement(17, "tr");
                        AgregarCelda(contenido, 18, null, ex.AlmacenNombre);
                        AgregarCelda(contenido, 19, null, ex.ContenedorNombre);
                        AgregarCelda(contenido, 20, "text-right", ex.Cantidad.ToString("N2"));
                        AgregarCelda(contenido, 21, "text-right", ex.CostoPromedio.ToString("C", MonedaUs));
                        AgregarCelda(contenido, 22, "fs--2 text-500", ex.UltimaActualizacion.ToString("dd/MM/yyyy HH:mm"));
                        contenido.CloseElement();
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
        /// Called only when the product is tracked and Lotes has rows, so there is no empty-state
        /// branch here.
        /// </summary>
        private void RenderLotes(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddAttribute(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera => AgregarTexto(cabecera, 6, Typo.h5, "mb-0", "Lotes / números de serie")));
                card.CloseComponent();
                card.OpenComponent<CardContenido>(7);
                card.AddAttribute(8, "Class", "card-body p-0");
                card.AddAttribute(9, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenElement(10, "div");
                    contenido.AddAttribute(11, "class", "table-responsive");
                    contenido.OpenElement(12, "table");
                    contenido.AddAttribute(13, "class", "table table-sm table-striped mb-0");
                    contenido.AddMarkupContent(14, "<thead class=\"thead-dark\"><tr><th>Tipo</th><th>Código</th><th>Contenedor</th><th class=\"text-right\">Cantidad</th><th class=\"text-right\">Costo</th><th>Ingreso</th><th>Caducidad</th><th>Estado</th></tr></thead>");
                    contenido.OpenElement(15, "tbody");
                    foreach (var l in Lotes)
                    {
                        contenido.OpenElement(16, "tr");
                        // Exhausted lots, with a quantity of zero or below, stay listed but are
                        // dimmed.
                        contenido.AddAttribute(17, "class", l.Cantidad <= 0 ? "text-500" : "");
                        contenido.OpenElement(18, "td");
                        contenido.OpenElement(19, "span");
                        contenido.AddAttribute(20, "class", "badge badge-soft-info");
                        // Tipo is rendered through its text form inside an info badge.
                        contenido.AddContent(21, l.Tipo);
                        contenido.CloseElement();
                        contenido.CloseElement();
                        AgregarCelda(contenido, 22, null, l.Codigo);
                        AgregarCelda(contenido, 23, null, l.ContenedorNombre ?? "—");
                        AgregarCelda(contenido, 24, "text-right", l.Cantidad.ToString("N2"));
                        AgregarCelda(contenido, 25, "text-right", l.CostoUnitario.ToString("C", MonedaUs));
                        AgregarCelda(contenido, 26, "fs--2", l.FechaIngreso.ToString("dd/MM/yyyy"));
                        AgregarCelda(contenido, 27, "fs--2", l.FechaCaducidad?.ToString("dd/MM/yyyy") ?? "—");
                        contenido.OpenElement(28, "td");
                        // Serial status applies only to serial rows. Lot rows get an empty cell so
                        // the columns stay aligned.
                        if (l.Tipo == TipoTracking.Serial)
                        {
                            contenido.OpenElement(29, "span");
                            // EstadoBadge supplies the class suffix; for example, Reservado gives
                            // badge-soft-warning.
                            contenido.AddAttribute(30, "class", "badge badge-soft-" + EstadoBadge(l.EstadoSerial));
                            contenido.AddContent(31, l.EstadoSerial);
                            contenido.CloseElement();
                        }
                        contenido.CloseElement();
                        contenido.CloseElement();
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
        /// The header holds the date range and the search button. The body shows the spinner, the
        /// empty notice or the table, checked in that order.
        /// </summary>
        private void RenderKardex(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddAttribute(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(3);
                card.AddAttribute(4, "Class", "card-header");
                card.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabeceraKardex);
                card.CloseComponent();
                card.OpenComponent<CardContenido>(6);
                card.AddAttribute(7, "Class", "card-body p-0");
                card.AddAttribute(8, "ChildContent", (RenderFragment)(contenido =>
                {
                    // Checked first, so old rows are not shown while a reload runs.
                    if (CargandoKardex)
                    {
                        contenido.OpenElement(9, "div");
                        contenido.AddAttribute(10, "class", "p-3");
                        contenido.OpenComponent<BarraProgresivaCircular>(11);
                        contenido.AddAttribute(12, "IsLoading", (object)true);
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        return;
                    }

                    // Reached only after loading ends. An error response also lands here, because
                    // CargarKardex replaces it with an empty list.
                    if (Kardex.Count == 0)
                    {
                        contenido.AddMarkupContent(13, "<div class=\"p-3 text-500 fs--1\">Sin movimientos para los filtros actuales.</div>");
                        return;
                    }

                    contenido.OpenElement(14, "div");
                    contenido.AddAttribute(15, "class", "table-responsive");
                    contenido.OpenElement(16, "table");
                    contenido.AddAttribute(17, "class", "table table-sm table-striped mb-0");
                    contenido.AddMarkupContent(18, "<thead class=\"thead-dark\"><tr><th>Fecha</th><th>Folio</th><th>Operación</th><th>Origen</th><th>Destino</th><th class=\"text-right\">Cantidad</th><th class=\"text-right\">Costo</th><th>Lote / Serie</th><th>Orden</th></tr></thead>");
                    contenido.OpenElement(19, "tbody");
                    foreach (var k in Kardex)
                    {
                        contenido.OpenElement(20, "tr");
                        // Cancelled movements stay in the list but are dimmed.
                        contenido.AddAttribute(21, "class", k.Cancelada ? "text-500" : "");
                        AgregarCelda(contenido, 22, "fs--2", k.Fecha.ToString("dd/MM/yyyy HH:mm"));
                        AgregarCelda(contenido, 23, null, k.Folio);
                        AgregarCelda(contenido, 24, null, k.TipoDeOperacion);
                        AgregarCelda(contenido, 25, null, k.ContenedorOrigenNombre ?? "—");
                        AgregarCelda(contenido, 26, null, k.ContenedorDestinoNombre ?? "—");
                        // Signo picks both the colour and the prefix. For example, Signo -1 with
                        // Cantidad 3 shows "-3.00" in text-danger, and a zero Signo shows no
                        // colour and no sign. The sign text comes only from Signo, never from
                        // Cantidad.
                        AgregarCelda(contenido, 27, "text-right " + (k.Signo < 0 ? "text-danger" : (k.Signo > 0 ? "text-success" : "")),
                            (k.Signo < 0 ? "-" : (k.Signo > 0 ? "+" : "")) + k.Cantidad.ToString("N2"));
                        AgregarCelda(contenido, 28, "text-right", k.CostoUnitario.ToString("C", MonedaUs));
                        AgregarCelda(contenido, 29, null, k.LoteSerialCodigo ?? "—");
                        // OrdenFolio is nullable, so movements without an order show a dash like
                        // the other empty columns.
                        AgregarCelda(contenido, 30, null, k.OrdenFolio?.ToString() ?? "—");
                        contenido.CloseElement();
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
        /// The date inputs only update Desde and Hasta. The ledger reloads only when the search
        /// button calls CargarKardex, and stock and lots are left untouched.
        /// </summary>
        private void RenderCabeceraKardex(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row align-items-center");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col");
            AgregarTexto(builder, 4, Typo.h5, "mb-0", "Kardex / movimientos");
            builder.CloseElement();

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "col-auto d-flex");

            builder.OpenElement(7, "input");
            builder.AddAttribute(8, "type", "date");
            builder.AddAttribute(9, "class", "form-control form-control-sm mr-1");
            // A date input takes yyyy-MM-dd, so the bound is written in that format. A null bound
            // leaves the field blank.
            builder.AddAttribute(10, "value", Desde?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(11, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                // A cleared or unparsable input gives null, which drops that bound from the next
                // ledger request.
                Desde = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : (DateTime?)null;
            }));
            builder.CloseElement();

            builder.OpenElement(12, "input");
            builder.AddAttribute(13, "type", "date");
            builder.AddAttribute(14, "class", "form-control form-control-sm mr-2");
            builder.AddAttribute(15, "value", Hasta?.ToString("yyyy-MM-dd"));
            builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
            {
                Hasta = DateTime.TryParse(e.Value?.ToString(), out var d) ? d : (DateTime?)null;
            }));
            builder.CloseElement();

            builder.OpenComponent<Boton>(17);
            builder.AddAttribute(18, "Class", "btn btn-falcon-default btn-sm");
            builder.AddAttribute(19, "ButtonType", ButtonType.Button);
            // Runs only the ledger load, using the current product, container and dates.
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarKardex));
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(22);
                boton.AddAttribute(23, "Icon", "fas fa-search");
                boton.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Wraps a Texto component in a region at the caller's sequence. The inner numbers 0 to 4
        /// therefore never clash with the caller's, and one method can call this helper several
        /// times.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, string contenido)
        {
            builder.OpenRegion(secuencia);
            builder.OpenComponent<Texto>(0);
            builder.AddAttribute(1, "Typo", typo);
            builder.AddAttribute(2, "Class", clase);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(texto => texto.AddContent(4, contenido)));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Draws one col-md-3 summary card with a title, a value and an optional footer. A null
        /// footer, as the tracking card passes, leaves out the small element.
        /// </summary>
        private static void AgregarTarjetaResumen(RenderTreeBuilder builder, int secuencia, string titulo, Typo typo, string valor, string pie)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "col-md-3");
            builder.OpenComponent<Card>(2);
            builder.AddAttribute(3, "Class", "card mb-3");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardContenido>(5);
                card.AddAttribute(6, "Class", "card-body");
                card.AddAttribute(7, "ChildContent", (RenderFragment)(contenido =>
                {
                    AgregarTexto(contenido, 8, Typo.normal, "text-600 fs--2 mb-0", titulo);
                    AgregarTexto(contenido, 9, typo, "mb-0", valor);
                    if (pie != null)
                    {
                        contenido.OpenElement(10, "small");
                        contenido.AddAttribute(11, "class", "text-500");
                        contenido.AddContent(12, pie);
                        contenido.CloseElement();
                    }
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Adds one table cell inside its own region. A null class omits the attribute, and the
        /// content is taken as an object so both strings and other values go through AddContent.
        /// </summary>
        private static void AgregarCelda(RenderTreeBuilder builder, int secuencia, string clase, object contenido)
        {
            builder.OpenRegion(secuencia);
            builder.OpenElement(0, "td");
            if (clase != null)
            {
                builder.AddAttribute(1, "class", clase);
            }
            builder.AddContent(2, contenido);
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Starts both requests before awaiting either, so products and containers load in
        /// parallel. A failed or null response leaves that list at its initial empty value, and the
        /// select then offers nothing.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var productosTask = repositorio.Get<List<ProductoLiteDTO>>("api/Producto/lite");
            var contenedoresTask = repositorio.Get<List<Contenedor>>("api/Inventario/contenedores");

            await Task.WhenAll(productosTask, contenedoresTask);

            // Both tasks are already complete here, so these awaits only unwrap the results.
            var productosRes = await productosTask;
            if (!productosRes.Error && productosRes.Response != null)
            {
                ListaProductos = productosRes.Response;
            }

            var contenedoresRes = await contenedoresTask;
            if (!contenedoresRes.Error && contenedoresRes.Response != null)
            {
                ListaContenedores = contenedoresRes.Response;
            }
        }

        /// <summary>
        /// Clears the container filter so each newly chosen product starts with all containers,
        /// then reloads everything. If the select passes null, CargarTodo returns early and the
        /// sections stay hidden.
        /// </summary>
        private async Task SeleccionarProducto(ProductoLiteDTO p)
        {
            ProductoSeleccionado = p;
            ContenedorFiltro = null;
            await CargarTodo();
        }

        /// <summary>
        /// A null container means the reload covers all containers.
        /// </summary>
        private async Task CambiarFiltroContenedor(Contenedor c)
        {
            ContenedorFiltro = c;
            await CargarTodo();
        }

        private async Task LimpiarFiltro()
        {
            ContenedorFiltro = null;
            await CargarTodo();
        }

        /// <summary>
        /// Checks for a product because CargarExistencias and CargarLotes use it without checking.
        /// The three loads run concurrently, and each writes only its own list, so the order in
        /// which they finish does not matter.
        /// </summary>
        private async Task CargarTodo()
        {
            if (ProductoSeleccionado == null) return;
            await Task.WhenAll(CargarExistencias(), CargarLotes(), CargarKardex());
        }

        /// <summary>
        /// Fetches the product's stock in all containers and filters by ContenedorId here. Lots and
        /// ledger, by contrast, send the container to the server.
        /// </summary>
        private async Task CargarExistencias()
        {
            var url = $"api/Inventario/existencias?productoId={ProductoSeleccionado.ProductoId}";
            var res = await repositorio.Get<List<ExistenciaProductoDTO>>(url);
            // Any error or null response empties the table, so rows from the previous product are
            // not kept.
            Existencias = (!res.Error && res.Response != null) ? res.Response : new List<ExistenciaProductoDTO>();

            if (ContenedorFiltro != null)
            {
                Existencias = Existencias.Where(x => x.ContenedorId == ContenedorFiltro.ContenedorId).ToList();
            }
        }

        private async Task CargarLotes()
        {
            // Untracked products skip the request and get an empty list, which also hides the lots
            // section.
            if (ProductoSeleccionado.TrackingMode == TipoTracking.None)
            {
                Lotes = new List<LoteSerialResumenDTO>();
                return;
            }

            var url = $"api/Inventario/lotes-producto?productoId={ProductoSeleccionado.ProductoId}";
            // contenedorId is added only when a container is chosen. Without it, the request
            // covers all containers.
            if (ContenedorFiltro != null) url += $"&contenedorId={ContenedorFiltro.ContenedorId}";

            var res = await repositorio.Get<List<LoteSerialResumenDTO>>(url);
            Lotes = (!res.Error && res.Response != null) ? res.Response : new List<LoteSerialResumenDTO>();
        }

        /// <summary>
        /// Builds the ledger query from the product, the optional container and the optional dates
        /// in yyyy-MM-dd form, and replaces the list with an empty one on any error.
        /// </summary>
        private async Task CargarKardex()
        {
            if (ProductoSeleccionado == null) return;
            // Set before the request, so the spinner can show while the request is awaited.
            CargandoKardex = true;

            try
            {
                var url = $"api/Inventario/kardex?productoId={ProductoSeleccionado.ProductoId}";
                if (ContenedorFiltro != null) url += $"&contenedorId={ContenedorFiltro.ContenedorId}";
                if (Desde.HasValue) url += $"&desde={Desde.Value:yyyy-MM-dd}";
                if (Hasta.HasValue) url += $"&hasta={Hasta.Value:yyyy-MM-dd}";

                var res = await repositorio.Get<List<KardexEntryDTO>>(url);
                Kardex = (!res.Error && res.Response != null) ? res.Response : new List<KardexEntryDTO>();
            }
            finally
            {
                // Reset in finally so the spinner stops even when the request throws.
                CargandoKardex = false;
            }
        }

        /// <summary>
        /// Posts an empty body asking to recalculate the selected product in the selected
        /// container, then reloads all sections.
        /// </summary>
        private async Task Recalcular()
        {
            if (ProductoSeleccionado == null || ContenedorFiltro == null) return;

            var url = $"api/Inventario/recalcular?productoId={ProductoSeleccionado.ProductoId}&contenedorId={ContenedorFiltro.ContenedorId}";
            var res = await repositorio.Post<object, object>(url, new { });

            if (res.Error)
            {
                // On failure, the response body is shown as the error text and nothing is
                // reloaded.
                await mostrarMensajes.MostrarMensajeError(await res.GetBody());
                return;
            }

            await mostrarMensajes.MostrarMensajeExitoso("Stock recalculado");
            // Reloads every section so the tables show the figures after recalculation.
            await CargarTodo();
        }

        /// <summary>
        /// Null gives an empty label. With a warehouse name the label is "warehouse / container",
        /// otherwise just the container name; for example, container A1 in warehouse Centro shows
        /// "Centro / A1".
        /// </summary>
        private static string NombreContenedor(Contenedor c)
        {
            if (c == null) return string.Empty;
            return string.IsNullOrWhiteSpace(c.Almacen?.Nombre) ? c.Nombre : $"{c.Almacen.Nombre} / {c.Nombre}";
        }

        /// <summary>
        /// Maps a serial status to a Bootstrap colour suffix. Any unlisted value falls back to
        /// secondary, as Consumido does.
        /// </summary>
        private static string EstadoBadge(EstadoSerial estado) => estado switch
        {
            EstadoSerial.Disponible => "success",
            EstadoSerial.Reservado => "warning",
            EstadoSerial.Vendido => "secondary",
            EstadoSerial.Bajacontable => "danger",
            _ => "secondary"
        };
    }
}
