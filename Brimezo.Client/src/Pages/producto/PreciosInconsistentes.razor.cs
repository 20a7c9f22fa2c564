/*
 * A hand-written render tree shows two cards, a header with counts per category and a filterable
 * table, and all of it reads three pieces of state: `reporte`, `filtroCategoria` and the
 * `seleccionados` ID set. `OnInitializedAsync` and the Actualizar button both go through
 * `CargarReporte`, which fetches the report, replaces `reporte` and prunes stale selections. The
 * row and header checkbox handlers add or remove product IDs in `seleccionados`, but only for
 * products that have configuration. `NormalizarSeleccionados` asks for confirmation, posts the
 * selected IDs, clears the selection and reloads the report. `Cargando` is shared by every network
 * call and disables the buttons while one is running.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using System.Globalization;

namespace Brimezo.Client.Pages.producto
{
    /// <summary>
    /// There is no Razor markup for this page, so the role check and the route are declared as
    /// attributes on the class itself.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/productos/precios-inconsistentes")]
    public class PreciosInconsistentes : ComponentBase
    {
        [Inject]
        private IJSRuntime JS { get; set; } = null!;

        [Inject]
        private IMostrarMensaje mostrarMensaje { get; set; } = null!;

        [Inject]
        private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// Stays null until the first successful load, and a failed reload leaves the previous
        /// report in place. The header counts and the whole listing branch on this null check.
        /// </summary>
        private PreciosInconsistentesReporteDTO? reporte;
        /// <summary>
        /// Holds an empty string for "Todas" or the name of a `CategoriaPrecioInconsistente`
        /// member; the select's two-way binding writes it.
        /// </summary>
        private string filtroCategoria = "";
        /// <summary>
        /// Selected product IDs can outlive a filter change, so IDs from categories hidden by the
        /// current filter stay selected and are sent when normalizing.
        /// </summary>
        private HashSet<Guid> seleccionados = new();
        /// <summary>
        /// Set true around each server call; it disables the buttons and, together with a null
        /// `reporte`, triggers the loading text.
        /// </summary>
        private bool Cargando = false;

        /// <summary>
        /// Each card's content is passed as a `RenderFragment` that the child component renders
        /// with its own builder, which is why sequence numbers restart at 0 inside each lambda.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<CardContenido>(0);
                cardBuilder.AddComponentParameter(1, "Class", "card-body");
                cardBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderEncabezado);
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenComponent<Card>(3);
            builder.AddComponentParameter(4, "Class", "card mb-3");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(cardBuilder =>
            {
                cardBuilder.OpenComponent<CardContenido>(0);
                cardBuilder.AddComponentParameter(1, "Class", "card-body");
                cardBuilder.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderListado);
                cardBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderEncabezado(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row justify-content-between align-items-center mb-2");
            builder.AddMarkupContent(2, "<div class=\"col-auto\"><h5 class=\"mb-0\">Precios inconsistentes</h5>\n<small class=\"text-600\">Productos cuyo precio con impuestos no cuadra con su base sin impuestos.</small></div>");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "col-auto");
            builder.OpenComponent<Boton>(5);
            builder.AddComponentParameter(6, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(7, "Class", "btn btn-falcon-default btn-sm");
            // The callback below is bound to this component, so Blazor re-renders once the async
            // handler first yields and again when it finishes; that lets the button show as
            // disabled during the reload.
            builder.AddComponentParameter(8, "Disabled", Cargando);
            builder.AddComponentParameter(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarReporte));
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(botonBuilder =>
            {
                botonBuilder.OpenComponent<Icono>(0);
                botonBuilder.AddComponentParameter(1, "Icon", "fas fa-sync-alt");
                botonBuilder.CloseComponent();
                botonBuilder.AddMarkupContent(2, " Actualizar");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // The summary row is left out entirely until a report exists. The text-danger and
            // text-warning classes mirror `BadgeClase`: A1 and D are manual, the rest can be fixed
            // automatically.
            if (reporte != null)
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "row g-2");
                RenderResumen(builder, reporte.TotalInconsistentes, "fs-1 font-weight-bold", "Total");
                RenderResumen(builder, reporte.ConteoA1, "fs-1 font-weight-bold text-danger", "A1 - manual");
                RenderResumen(builder, reporte.ConteoA2, "fs-1 font-weight-bold text-warning", "A2 - auto");
                RenderResumen(builder, reporte.ConteoB, "fs-1 font-weight-bold text-warning", "B - auto si hay config");
                RenderResumen(builder, reporte.ConteoC, "fs-1 font-weight-bold text-warning", "C - auto");
                RenderResumen(builder, reporte.ConteoD, "fs-1 font-weight-bold text-danger", "D - manual");
                RenderResumen(builder, reporte.ConteoE, "fs-1 font-weight-bold text-warning", "E - auto (base en 0)");
                builder.CloseElement();
            }
        }

        /// <summary>
        /// `valor` is typed as `object` so any count type can be passed; `AddContent` renders it as
        /// text.
        /// </summary>
        private void RenderResumen(RenderTreeBuilder builder, object valor, string claseValor, string etiqueta)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-6 col-md");
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "border rounded p-2 text-center");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", claseValor);
            builder.AddContent(26, valor);
            builder.CloseElement();
            builder.OpenElement(27, "small");
            builder.AddAttribute(28, "class", "text-600");
            builder.AddContent(29, etiqueta);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderListado(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row justify-content-between align-items-center mb-3");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-auto");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "input-group input-group-sm d-flex align-items-center");
            builder.OpenComponent<InputLabel>(6);
            builder.AddComponentParameter(7, "for", "filtroCategoria");
            builder.AddComponentParameter(8, "Class", "mr-2 mb-0");
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(labelBuilder =>
            {
                labelBuilder.AddMarkupContent(0, "Categoría");
            }));
            builder.CloseComponent();
            builder.OpenElement(10, "select");
            builder.AddAttribute(11, "id", "filtroCategoria");
            builder.AddAttribute(12, "class", "form-control form-control-sm");
            // These lines spell out by hand what `@bind` would generate: the formatted current
            // value, a string binder that writes `filtroCategoria`, and `SetUpdatesAttributeName`
            // so the renderer treats the DOM's value as updated by the change event. After a
            // change the component re-renders and `ProductosFiltrados` is recomputed.
            builder.AddAttribute(13, "value", BindConverter.FormatValue(filtroCategoria));
            builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, valor => filtroCategoria = valor, filtroCategoria));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(15, "option");
            // An option whose value is empty binds `filtroCategoria` to "", which
            // `ProductosFiltrados` treats as no filter.
            builder.AddAttribute(16, "value");
            builder.AddContent(17, "Todas");
            builder.CloseElement();
            // The option values must match the enum member names exactly, because
            // `ProductosFiltrados` parses them with `Enum.TryParse`.
            RenderOpcion(builder, "A1", "A1 - accion manual");
            RenderOpcion(builder, "A2", "A2 - normalizable");
            RenderOpcion(builder, "B", "B - normalizable");
            RenderOpcion(builder, "C", "C - normalizable");
            RenderOpcion(builder, "D", "D - accion manual");
            RenderOpcion(builder, "E", "E - normalizable (base en 0)");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-auto");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "mr-3 text-600");
            builder.AddContent(22, "Seleccionados: ");
            builder.OpenElement(23, "b");
            // This counts every selected ID, including ones hidden by the current category filter.
            builder.AddContent(24, seleccionados.Count);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenComponent<Boton>(25);
            builder.AddComponentParameter(26, "ButtonType", ButtonType.Button);
            builder.AddComponentParameter(27, "Class", "btn btn-primary btn-sm");
            // Normalizing is blocked while any request is running and when nothing is selected.
            builder.AddComponentParameter(28, "Disabled", Cargando || seleccionados.Count == 0);
            builder.AddComponentParameter(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NormalizarSeleccionados));
            builder.AddComponentParameter(30, "ChildContent", (RenderFragment)(botonBuilder =>
            {
                botonBuilder.OpenComponent<Icono>(0);
                botonBuilder.AddComponentParameter(1, "Icon", "fas fa-magic");
                botonBuilder.CloseComponent();
                botonBuilder.AddMarkupContent(2, " Normalizar seleccionados");
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Loading text appears only on a load with no previous report; during a refresh the
            // old table stays visible. A null report once loading has finished means the first
            // load failed.
            if (Cargando && reporte == null)
            {
                builder.AddContent(31, "Cargando...");
            }
            else if (reporte == null)
            {
                builder.AddMarkupContent(32, "<div class=\"text-center text-600 py-4\">No se pudo cargar el reporte. Usa Actualizar para reintentar.</div>");
            }
            else if (ProductosFiltrados.Count == 0)
            {
                builder.AddMarkupContent(33, "<div class=\"text-center text-600 py-4\">No hay productos inconsistentes en esta categoría.</div>");
            }
            else
            {
                RenderTabla(builder);
            }
        }

        private void RenderOpcion(RenderTreeBuilder builder, string valor, string texto)
        {
            builder.OpenElement(40, "option");
            builder.AddAttribute(41, "value", valor);
            builder.AddContent(42, texto);
            builder.CloseElement();
        }

        private void RenderTabla(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table table-sm table-hover fs--1 mb-0");
            builder.OpenElement(4, "thead");
            builder.AddAttribute(5, "class", "bg-200 text-900");
            builder.OpenElement(6, "tr");
            builder.OpenElement(7, "th");
            builder.AddAttribute(8, "style", "width:2rem;");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "type", "checkbox");
            // The header checkbox is checked only when the visible list has at least one
            // normalizable product and all of them are selected. It is disabled when there is none
            // to toggle.
            builder.AddAttribute(11, "checked", TodosNormalizablesSeleccionados);
            builder.AddAttribute(12, "disabled", NormalizablesFiltrados.Count == 0);
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, AlternarTodos));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(14, "<th>Nombre</th>\n<th>SKU</th>\n<th class=\"text-center\">Categoría</th>\n<th class=\"text-right\">Base (sin)</th>\n<th class=\"text-right\">Con IVA actual</th>\n<th class=\"text-right\">Esperado</th>\n<th class=\"text-center\">Acción</th>");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(15, "tbody");
            foreach (var item in ProductosFiltrados)
            {
                builder.OpenElement(16, "tr");
                builder.OpenElement(17, "td");
                builder.OpenElement(18, "input");
                builder.AddAttribute(19, "type", "checkbox");
                builder.AddAttribute(20, "checked", seleccionados.Contains(item.ProductoId));
                // Rows without configuration cannot be selected; `AlternarFila` checks the same
                // condition again.
                builder.AddAttribute(21, "disabled", !item.TieneConfiguracion);
                // The lambda captures the current loop item; a `foreach` variable is a fresh
                // variable on each pass, so every row toggles its own product.
                builder.AddAttribute(22, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => AlternarFila(item, e)));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(23, "td");
                builder.AddContent(24, item.Nombre);
                builder.CloseElement();

                builder.OpenElement(25, "td");
                builder.AddContent(26, item.CodigoSKU);
                builder.CloseElement();

                builder.OpenElement(27, "td");
                builder.AddAttribute(28, "class", "text-center");
                builder.OpenElement(29, "span");
                builder.AddAttribute(30, "class", "badge " + BadgeClase(item));
                builder.AddContent(31, item.Categoria);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(32, "td");
                builder.AddAttribute(33, "class", "text-right");
                builder.AddContent(34, FormatoMoneda(item.PrecioSin));
                builder.CloseElement();

                builder.OpenElement(35, "td");
                builder.AddAttribute(36, "class", "text-right");
                builder.AddContent(37, FormatoMoneda(item.PrecioCon));
                builder.CloseElement();

                builder.OpenElement(38, "td");
                builder.AddAttribute(39, "class", "text-right");
                // When the report gives no expected price, a dash is shown.
                builder.AddContent(40, item.PrecioConEsperado.HasValue ? FormatoMoneda(item.PrecioConEsperado.Value) : "-");
                builder.CloseElement();

                builder.OpenElement(41, "td");
                builder.AddAttribute(42, "class", "text-center");
                builder.OpenComponent<Enlace>(43);
                builder.AddComponentParameter(44, "Class", "text-primary");
                // The link is relative, so it resolves against the app's base path.
                builder.AddComponentParameter(45, "Href", $"editar-producto/{item.ProductoId}");
                builder.AddComponentParameter(46, "title", "Editar producto");
                builder.AddComponentParameter(47, "ChildContent", (RenderFragment)(enlaceBuilder =>
                {
                    enlaceBuilder.OpenComponent<Icono>(0);
                    enlaceBuilder.AddComponentParameter(1, "Icon", "fas fa-edit");
                    enlaceBuilder.CloseComponent();
                }));
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        protected override async Task OnInitializedAsync()
        {
            // Blazor renders after the first await in this call yields, so the first render sees
            // `Cargando` true and a null `reporte`.
            await CargarReporte();
        }

        private async Task CargarReporte()
        {
            Cargando = true;
            // Any non-error response replaces the whole report, including the counts and the
            // product list.
            var http = await repositorio.Get<PreciosInconsistentesReporteDTO>($"api/PreciosReporte");
            Cargando = false;

            // On error the server body is shown as the message and `reporte` keeps its previous
            // value, so the page does not go blank.
            if (http.Error)
            {
                var msg = await http.GetBody();
                await mostrarMensaje.MostrarMensajeError(msg);
                return;
            }

            reporte = http.Response;

            // Depura selección de IDs que ya no están en la lista (tras una normalización).
            var idsVigentes = reporte.Productos.Select(x => x.ProductoId).ToHashSet();
            // Only IDs that have left the report are dropped. For example, if 1 of 3 selected IDs
            // was normalized and no longer appears, the other 2 stay selected.
            seleccionados.RemoveWhere(id => !idsVigentes.Contains(id));
        }

        /// <summary>
        /// Recomputed on every access. With no report it returns an empty list; with no filter it
        /// returns the report's own list instance. A filter string that does not parse as a
        /// category also falls back to the full list.
        /// </summary>
        private List<ProductoPrecioInconsistenteDTO> ProductosFiltrados
        {
            get
            {
                if (reporte == null) return new();
                if (string.IsNullOrEmpty(filtroCategoria)) return reporte.Productos;
                if (Enum.TryParse<CategoriaPrecioInconsistente>(filtroCategoria, out var cat))
                    return reporte.Productos.Where(x => x.Categoria == cat).ToList();
                return reporte.Productos;
            }
        }

        /// <summary>Productos normalizables dentro del filtro actual.</summary>
        private List<ProductoPrecioInconsistenteDTO> NormalizablesFiltrados =>
            ProductosFiltrados.Where(x => x.TieneConfiguracion).ToList();

        /// <summary>
        /// Example: 3 normalizable products are visible and 2 of them are selected, so this is
        /// false. With 0 visible it is also false, because `All` would be true on an empty list and
        /// the count check stops that.
        /// </summary>
        private bool TodosNormalizablesSeleccionados =>
            NormalizablesFiltrados.Count > 0 && NormalizablesFiltrados.All(x => seleccionados.Contains(x.ProductoId));

        /// <summary>
        /// `e.Value` is a bool for checkbox change events; any other value is treated as unchecked,
        /// which removes the ID.
        /// </summary>
        private void AlternarFila(ProductoPrecioInconsistenteDTO item, ChangeEventArgs e)
        {
            // A disabled checkbox should not fire, but this guard keeps unconfigured products out
            // of the selection set anyway.
            if (!item.TieneConfiguracion) return;
            bool activo = e.Value is bool valor && valor;
            if (activo) seleccionados.Add(item.ProductoId);
            else seleccionados.Remove(item.ProductoId);
        }

        /// <summary>
        /// Acts only on normalizable products inside the current filter, so selections in other
        /// categories are left as they are. Unchecking the header removes only the visible ones.
        /// </summary>
        private void AlternarTodos(ChangeEventArgs e)
        {
            bool activo = e.Value is bool valor && valor;
            foreach (var item in NormalizablesFiltrados)
            {
                if (activo) seleccionados.Add(item.ProductoId);
                else seleccionados.Remove(item.ProductoId);
            }
        }

        private async Task NormalizarSeleccionados()
        {
            // The button is already disabled when nothing is selected; this return covers a call
            // that comes in anyway.
            if (seleccionados.Count == 0) return;

            // The count covers the whole selection, including products the current filter hides,
            // so the confirmation matches the IDs that are sent.
            string mensaje = $"Se recalculara el precio con impuestos de {seleccionados.Count} producto(s) desde su precio base. ¿Continuar?";
            var confirmado = await JS.Confirm("Confirmar", mensaje, IJSRuntimeExtensionMethods.TipoMensajeSweetAlert.question);
            if (!confirmado) return;

            Cargando = true;
            // The set is copied to a list before the await, so the payload is a fixed snapshot of
            // the IDs.
            var ids = seleccionados.ToList();
            var http = await repositorio.Post<List<Guid>, NormalizarPreciosResultadoDTO>($"api/PreciosReporte/normalizar", ids);
            Cargando = false;

            if (http.Error)
            {
                var msg = await http.GetBody();
                await mostrarMensaje.MostrarMensajeError(msg);
                return;
            }

            // On success the response body is taken as present.
            var resultado = http.Response!;
            // The selection is cleared before the reload, so the pruning in `CargarReporte` finds
            // nothing left to remove. The reload sets `Cargando` again, keeping the buttons
            // disabled until the fresh report arrives.
            seleccionados.Clear();
            await CargarReporte();

            // Example: 5 IDs are sent and the server reports 4 normalized and 1 skipped, giving
            // "Se normalizaron 4 producto(s). (1 omitidos sin configuración)". With 0 skipped the
            // part in brackets is left out.
            string detalleOmitidos = resultado.SaltadosSinConfiguracion > 0 ? $" ({resultado.SaltadosSinConfiguracion} omitidos sin configuración)" : "";
            await mostrarMensaje.MostrarMensajeExitoso($"Se normalizaron {resultado.Normalizados} producto(s).{detalleOmitidos}");
        }

        /// <summary>
        /// Products without configuration always get the danger badge, whatever their category.
        /// Otherwise A1 and D, the manual categories, are danger and the rest are warning.
        /// </summary>
        private string BadgeClase(ProductoPrecioInconsistenteDTO item)
        {
            if (!item.TieneConfiguracion) return "badge-danger";
            return item.Categoria == CategoriaPrecioInconsistente.A1 ||
                   item.Categoria == CategoriaPrecioInconsistente.D
                ? "badge-danger"
                : "badge-warning";
        }

        private string FormatoMoneda(decimal valor)
        {
            // "C2" with the es-MX culture gives a currency string with two decimals; for example
            // 1234.5 becomes "$1,234.50".
            return valor.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        }
    }
}
