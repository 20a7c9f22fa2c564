/*
 * Routed Blazor page that loads one product by its GUID, then that product's monthly sales, and
 * draws everything with hand-written render-tree code. OnParametersSetAsync calls Cargar, which
 * fills model and then chains into CargarVentas; until model is set, BuildRenderTree shows only a
 * spinner. The product-type list is fetched separately after the first render. Picking a type in
 * the Select2 loads that type's categories into a second card, whose dropdowns call Cargar again
 * to refresh the page. The sales card reads the flags that CargarVentas sets, and the export
 * button turns the same ventasPorMes list into a CSV download through JavaScript interop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Shared.DTOs;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Imagen;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Rating;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.Pages.categoria;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.producto
{
    /// <summary>
    /// The guid constraint means only URLs whose last segment parses as a GUID reach this page;
    /// ProductoId is bound from that segment and used in every API path below.
    /// </summary>
    [Route("/detalles-producto/{ProductoId:guid}")]
    public class DetallesProducto : ComponentBase
    {
        [Inject] private IJSRuntime js { get; set; } = null!;
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;
        
        [Parameter] public Guid ProductoId { get; set; }
        [Parameter] public string? NombreProducto { get; set; }
        
        /// <summary>
        /// Starts true so the spinner shown while model is null reports loading; Cargar sets it
        /// false only after a successful product fetch.
        /// </summary>
        private bool Procesando = true;
        private string returnUrl = string.Empty;
        private ProductoDetallesDTO? model;
        /// <summary>
        /// After CargarVentas runs, a 404 or a null body both leave this as an empty list, which
        /// the table shows as "no sales".
        /// </summary>
        private List<ProductoVentasPorMesDTO> ventasPorMes = new();
        /// <summary>
        /// True from the start, so the sales card shows its spinner until the first CargarVentas
        /// call finishes.
        /// </summary>
        private bool cargandoVentas = true;
        /// <summary>
        /// Set for 401 and 403 responses; RenderTablaVentas checks it before the error text, so a
        /// permission failure never shows a server message.
        /// </summary>
        private bool ventasSinPermiso;
        private string ventasMensajeError = string.Empty;

        /// <summary>
        /// Renders up to three cards in a fixed order: details, categories (only while a product
        /// type is selected) and sales. Only the spinner is drawn until model is set, and the
        /// fragments below rely on model being non-null.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (model is null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", Procesando);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<Card>(2);
            builder.AddComponentParameter(3, "Class", "card mb-3");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(0);
                tarjeta.AddComponentParameter(1, "Class", "card-body");
                tarjeta.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderDetalles);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // The categories card appears only after CargarCategorias has stored a selection, and
            // disappears again when the selection is set back to null.
            if (TipodeProductoSeleccionado is not null)
            {
                builder.OpenComponent<Card>(5);
                builder.AddComponentParameter(6, "Style", "background-color:#fff;");
                builder.AddComponentParameter(7, "Class", "card");
                builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderCategorias);
                builder.CloseComponent();
            }

            builder.OpenComponent<Card>(9);
            builder.AddComponentParameter(10, "Class", "card mt-3");
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderVentas);
            builder.CloseComponent();
        }

        /// <summary>
        /// Builds two columns: the picture on the left; on the right the title, date, rating,
        /// description, price, status, tags, type selector and buttons. Each AgregarTexto call
        /// reserves four sequence numbers (n to n+3), so the numbers jump by four, e.g. 11, 15. The
        /// Texto at 19 uses 19–25, so the next call starts at 26.
        /// </summary>
        private void RenderDetalles(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "row");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "col-lg-6 mb-4 mb-lg-0");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "position-relative h-sm-100");
            builder.OpenComponent<Imagen>(6);
            builder.AddComponentParameter(7, "Class", "img-fluid fit-cover w-sm-100 h-sm-100 rounded absolute-sm-centered");
            // The image URL is the fixed prefix, then Img_Producto's string form, then a trailing
            // slash.
            builder.AddComponentParameter(8, "Src", "/api/Imagenes/original/" + model!.Producto.Img_Producto.ToString() + "/");
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "col-lg-6");

            AgregarTexto(builder, 11, Typo.h5, null, titulo =>
            {
                titulo.AddContent(0, model!.Producto.Nombre);
                titulo.AddContent(1, " (");
                // The title is Nombre followed by just the four-digit year in parentheses (empty
                // when the product has no Fecha_publicacion).
                titulo.AddContent(2, model.Producto.Fecha_publicacion?.ToString("yyyy"));
                titulo.AddContent(3, ")");
            });

            // Shows the same publication date in full, or nothing without one. No culture is
            // passed, so the abbreviated month name follows the current culture.
            AgregarTexto(builder, 15, Typo.body1, "fs--1 mb-2 d-block", fecha =>
                fecha.AddContent(0, model!.Producto.Fecha_publicacion?.ToString("dd MMM yyyy")));

            builder.OpenComponent<Texto>(19);
            builder.AddComponentParameter(20, "Typo", Typo.body1);
            builder.AddComponentParameter(21, "Class", "fs--2 mb-3 d-inline-block");
            builder.AddComponentParameter(22, "data-tab-target", "#review");
            builder.AddComponentParameter(23, "data-fancyscroll", true);
            builder.AddComponentParameter(24, "data-offset", "80");
            builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(votos =>
            {
                votos.AddMarkupContent(0, "<text>Promedio: </text> ");
                // "0.#" keeps at most one decimal and drops a trailing zero: 4.0 shows as "4",
                // 3.67 as "3.7".
                votos.AddContent(1, model!.PromedioVotos.ToString("0.#"));
                votos.AddContent(2, " ");
                votos.AddMarkupContent(3, "<text>/5 | Tu voto:</text>\n");
                votos.OpenComponent<Rating>(4);
                votos.AddComponentParameter(5, "MaximoPuntaje", 5);
                // The Rating starts at the user's stored vote and reports each pick through
                // OnVote, which also updates model.VotoUsuario.
                votos.AddComponentParameter(6, "PuntajeSeleccionado", model.VotoUsuario);
                votos.AddComponentParameter(7, "OnVote", EventCallback.Factory.Create<int>(this, OnVote));
                votos.CloseComponent();
            }));
            builder.CloseComponent();

            AgregarTexto(builder, 26, Typo.body1, "fs--1", descripcion =>
                descripcion.AddContent(0, model!.Producto.Descripcion));

            AgregarTexto(builder, 30, Typo.h4, "d-flex align-items-center", precio =>
            {
                AgregarTexto(precio, 0, Typo.normal, "text-warning mr-2", valor =>
                    valor.AddContent(0, model!.Producto.Precio_de_Venta.ToString("C", new CultureInfo("en-US").NumberFormat)));
                precio.AddMarkupContent(4, "\n");
                precio.OpenComponent<Texto>(5);
                precio.AddComponentParameter(6, "Typo", Typo.normal);
                precio.AddComponentParameter(7, "Class", "mr-1 fs--1 text-500");
                precio.CloseComponent();
            });

            // The Estado/Disponible line is rendered only for active products; inactive ones get
            // no status line at all.
            if (model.Producto.Activo)
            {
                AgregarTexto(builder, 34, Typo.body1, "fs--1", estado =>
                {
                    estado.AddContent(0, "Estado");
                    AgregarTexto(estado, 1, Typo.strong, "text-success", disponible =>
                        disponible.AddContent(0, "Disponible"));
                });
            }

            AgregarTexto(builder, 38, Typo.body1, "fs--1 mb-3", etiquetas =>
            {
                etiquetas.AddMarkupContent(0, "\nEtiquetas:\n");
                // Commas go between links but not after the last one, so three categories render
                // as a,b,c with no spaces. Sequence numbers 1 and 2 repeat on every pass, which is
                // how the render-tree diff expects loop output.
                for (var i = 0; i < model!.Categoria.Count; i++)
                {
                    etiquetas.AddContent(1, enlaceCategoria(model.Categoria[i]));
                    if (i < model.Categoria.Count - 1)
                    {
                        etiquetas.AddContent(2, ",");
                    }
                }
            });

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "form-group");
            builder.OpenComponent<InputLabel>(44);
            builder.AddComponentParameter(45, "for", "tipodeproducto");
            builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(0, "Tipo de Producto")));
            builder.CloseComponent();
            // Data stays null until the first-render fetch in OnAfterRender completes. A pick
            // invokes CargarCategorias instead of setting the property directly, so the selection
            // and its categories are loaded together.
            builder.OpenComponent<Select2<TipodeProducto>>(47);
            builder.AddComponentParameter(48, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(49, "Id", "simple-tipodeproducto");
            builder.AddComponentParameter(50, "Data", ListaTipodeProducto);
            builder.AddComponentParameter(51, "TextExpression", new Func<TipodeProducto, string>(item => item.Nombre));
            builder.AddComponentParameter(52, "ValueExpression", (Expression<Func<TipodeProducto?>>)(() => TipodeProductoSeleccionado));
            builder.AddComponentParameter(53, "Value", TipodeProductoSeleccionado);
            builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<TipodeProducto>(this, CargarCategorias));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenComponent<Enlace>(55);
            builder.AddComponentParameter(56, "Class", "btn btn-sm btn-falcon-default mr-2");
            builder.AddComponentParameter(57, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Regresar));
            builder.AddComponentParameter(58, "ChildContent", (RenderFragment)(contenido =>
                AgregarIconoConTexto(contenido, "Class", "fas fa-arrow-left", "shrink-3 down-2", "Regresar", false)));
            builder.CloseComponent();

            builder.AddMarkupContent(59, "\n");

            builder.OpenComponent<Enlace>(60);
            builder.AddComponentParameter(61, "Class", "btn btn-sm btn-info");
            // ConRetornoActual builds the edit link from the relative path
            // editar-producto/{ProductoId}.
            builder.AddComponentParameter(62, "Href", navigationManager.ConRetornoActual("editar-producto/" + model.Producto.ProductoId.ToString()));
            builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(contenido =>
                AgregarIconoConTexto(contenido, "Class", "fas fa-edit", "shrink-3 down-2", "Editar", false)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// The header names the selected type, and the body is a responsive grid with one
        /// DropDownCategoria per entry. Each dropdown gets the current product and a
        /// RefrescarPagina callback bound to Cargar, so a change there reloads the product and its
        /// sales.
        /// </summary>
        private void RenderCategorias(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddComponentParameter(1, "Class", "card-header bg-light");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "row align-items-center");
                cabecera.OpenElement(2, "div");
                cabecera.AddAttribute(3, "class", "col");
                AgregarTexto(cabecera, 4, Typo.h5, "mb-0", titulo =>
                {
                    titulo.AddMarkupContent(0, "Seleccione la categoría & subcategoría de ");
                    titulo.AddContent(1, TipodeProductoSeleccionado!.Nombre);
                });
                cabecera.CloseElement();
                cabecera.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddComponentParameter(4, "Class", "card-body bg-light p-0");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenElement(0, "div");
                contenido.AddAttribute(1, "class", "row no-gutters text-center fs--1");
                // ListaCategorias is null until a type's request returns a body; in that case the
                // grid row renders empty.
                if (ListaCategorias != null)
                {
                    foreach (var item in ListaCategorias)
                    {
                        contenido.OpenElement(2, "div");
                        contenido.AddAttribute(3, "class", "col-6 col-md-4 col-lg-3 col-xxl-2 mb-1");
                        contenido.OpenElement(4, "div");
                        contenido.AddAttribute(5, "class", "bg-white p-3 h-100");
                        contenido.OpenComponent<DropDownCategoria>(6);
                        contenido.AddComponentParameter(7, "Categoria", item.Categoria);
                        contenido.AddComponentParameter(8, "RefrescarPagina", EventCallback.Factory.Create(this, Cargar));
                        contenido.AddComponentParameter(9, "CategoriaId", item.CategoriaId);
                        contenido.AddComponentParameter(10, "Producto", model!.Producto);
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                    }
                }
                contenido.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The header holds the title and the export button; the body delegates to
        /// RenderTablaVentas, so all state checks stay in one place.
        /// </summary>
        private void RenderVentas(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CardCabecera>(0);
            builder.AddComponentParameter(1, "Class", "card-header");
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenElement(0, "div");
                cabecera.AddAttribute(1, "class", "d-flex justify-content-between align-items-center");
                AgregarTexto(cabecera, 2, Typo.h5, "mb-0", titulo => titulo.AddContent(0, "Ventas por mes y cliente"));
                cabecera.AddMarkupContent(6, "\n");
                cabecera.OpenComponent<Boton>(7);
                cabecera.AddComponentParameter(8, "Class", "btn btn-sm btn-falcon-default");
                cabecera.AddComponentParameter(9, "ButtonType", ButtonType.Button);
                cabecera.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExportarVentas));
                cabecera.AddComponentParameter(11, "ChildContent", (RenderFragment)(contenido =>
                    AgregarIconoConTexto(contenido, "Icon", "fas fa-file-export", "shrink-3", "Exportar CSV", true)));
                cabecera.CloseComponent();
                cabecera.CloseElement();
            }));
            builder.CloseComponent();

            builder.OpenComponent<CardContenido>(3);
            builder.AddComponentParameter(4, "Class", "card-body");
            builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderTablaVentas);
            builder.CloseComponent();
        }

        /// <summary>
        /// Checks states in priority order: loading, no permission, error text, no data, and only
        /// then draws the table. Each early branch has its own block of four sequence numbers (2,
        /// 6, 10), and the table starts at 14, so branches never share numbers.
        /// </summary>
        private void RenderTablaVentas(RenderTreeBuilder builder)
        {
            if (cargandoVentas)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", cargandoVentas);
                builder.CloseComponent();
                return;
            }

            if (ventasSinPermiso)
            {
                AgregarTexto(builder, 2, Typo.body2, "text-warning", aviso =>
                    aviso.AddContent(0, "No tienes permisos para consultar las ventas de este producto."));
                return;
            }

            if (!string.IsNullOrWhiteSpace(ventasMensajeError))
            {
                AgregarTexto(builder, 6, Typo.body2, "text-danger", aviso =>
                    aviso.AddContent(0, ventasMensajeError));
                return;
            }

            if (ventasPorMes == null || ventasPorMes.Count == 0)
            {
                AgregarTexto(builder, 10, Typo.body2, "text-500", aviso =>
                    aviso.AddContent(0, "No se han registrado ventas para este producto."));
                return;
            }

            // Draws one block per month, in the order the API returned them: a header with
            // MesEtiqueta and the month totals, then a table with one row per client.
            foreach (var mes in ventasPorMes)
            {
                builder.OpenElement(14, "div");
                builder.AddAttribute(15, "class", "mb-4");

                builder.OpenElement(16, "div");
                builder.AddAttribute(17, "class", "d-flex justify-content-between align-items-center mb-2");
                AgregarTexto(builder, 18, Typo.h6, "mb-0 text-capitalize", titulo =>
                    titulo.AddContent(0, mes.MesEtiqueta));
                AgregarTexto(builder, 22, Typo.body2, "mb-0 font-weight-bold", resumen =>
                {
                    resumen.AddContent(0, mes.TotalCantidad);
                    resumen.AddContent(1, " articulos • ");
                    // TotalMonto uses the same en-US currency format as the price, e.g. 980
                    // becomes "$980.00".
                    resumen.AddContent(2, mes.TotalMonto.ToString("C", new CultureInfo("en-US").NumberFormat));
                });
                builder.CloseElement();

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "table-responsive");
                builder.OpenElement(28, "table");
                builder.AddAttribute(29, "class", "table table-sm table-striped");
                builder.AddMarkupContent(30, "<thead class=\"thead-light\"><tr><th scope=\"col\">Cliente</th><th scope=\"col\" class=\"text-right\">Cantidad</th><th scope=\"col\" class=\"text-right\">Total</th></tr></thead>");
                builder.OpenElement(31, "tbody");
                foreach (var cliente in mes.Clientes)
                {
                    builder.OpenElement(32, "tr");
                    builder.OpenElement(33, "td");
                    builder.AddAttribute(34, "class", "align-middle");
                    builder.AddContent(35, cliente.ClienteNombre);
                    builder.CloseElement();
                    builder.OpenElement(36, "td");
                    builder.AddAttribute(37, "class", "align-middle text-right");
                    builder.AddContent(38, cliente.Cantidad);
                    builder.CloseElement();
                    builder.OpenElement(39, "td");
                    builder.AddAttribute(40, "class", "align-middle text-right");
                    builder.AddContent(41, cliente.Total.ToString("C", new CultureInfo("en-US").NumberFormat));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        /// <summary>
        /// Opens a Texto at secuencia and sets Typo, optional Class and ChildContent at
        /// secuencia+1, +2 and +3. The +2 slot is skipped, not reused, when clase is null, so every
        /// call site must leave four numbers free; a call at 11 occupies 11–14.
        /// </summary>
        private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string? clase, RenderFragment contenido)
        {
            builder.OpenComponent<Texto>(secuencia);
            builder.AddComponentParameter(secuencia + 1, "Typo", typo);
            if (clase != null)
            {
                builder.AddComponentParameter(secuencia + 2, "Class", clase);
            }
            builder.AddComponentParameter(secuencia + 3, "ChildContent", contenido);
            builder.CloseComponent();
        }

        /// <summary>
        /// parametroIcono names the Icono parameter that gets the icon class: "Class" for the
        /// links, "Icon" for the export button. The label's d-none d-sm-inline-block classes hide
        /// it on extra-small screens, leaving only the icon. Fixed sequences 0–7 work because each
        /// call renders into its own fragment.
        /// </summary>
        private static void AgregarIconoConTexto(RenderTreeBuilder builder, string parametroIcono, string icono, string transformacion, string texto, bool separar)
        {
            builder.OpenComponent<Icono>(0);
            builder.AddComponentParameter(1, parametroIcono, icono);
            builder.AddComponentParameter(2, "data-fa-transform", transformacion);
            builder.CloseComponent();
            if (separar)
            {
                builder.AddMarkupContent(3, "\n");
            }
            AgregarTexto(builder, 4, Typo.normal, "d-none d-sm-inline-block ml-1", etiqueta => etiqueta.AddContent(0, texto));
        }

        /// <summary>
        /// Loads when no product is shown yet or the shown one is not the route's (the top bar's
        /// search opens another product on this same page). returnUrl is read from the query
        /// before Cargar runs, so Regresar already has it once the page shows.
        /// </summary>
        protected override async Task OnParametersSetAsync()
        {
            if (model == null || model.Producto.ProductoId != ProductoId)
            {
                returnUrl = navigationManager.ObtenerParametroQuery("returnUrl");
                await Cargar();
            }
        }

        /// <summary>
        /// Passes the query's returnUrl and the fallback path "lista-producto" to NavegarARetorno
        /// unchanged.
        /// </summary>
        private void Regresar()
        {
            navigationManager.NavegarARetorno(returnUrl, "lista-producto");
        }

        /// <summary>
        /// Fetches the product and chains into CargarVentas only on success, so no sales request is
        /// made for a missing product. A 404 navigates to the site root. Any other failure shows
        /// the response body as an error and leaves model unchanged, so on first load the spinner
        /// stays. Also serves as the categories' refresh callback.
        /// </summary>
        private async Task Cargar()
        {
            var httpResponse = await repositorio.Get<ProductoDetallesDTO>($"api/Producto/{ProductoId}");
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    navigationManager.NavigateTo("");
                }
                else
                {
                    var mensajerError = await httpResponse.GetBody();
                    await mostrarMensajes.MostrarMensajeError(mensajerError!);
                }
            }
            else
            {
                model = httpResponse.Response;
                Procesando = false;
                await CargarVentas();
            }
        }

        /// <summary>
        /// Resets all three sales flags before the request, so a reload never shows a stale
        /// permission or error state. Then it maps the outcome: 401 or 403 set ventasSinPermiso,
        /// 404 counts as no sales, and any other failure stores the body as the error text.
        /// StateHasChanged asks for a re-render once the flags are final.
        /// </summary>
        private async Task CargarVentas()
        {
            cargandoVentas = true;
            ventasSinPermiso = false;
            ventasMensajeError = string.Empty;

            var httpResponse = await repositorio.Get<List<ProductoVentasPorMesDTO>>($"api/Producto/{ProductoId}/ventas");
            if (httpResponse.Error)
            {
                if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.Unauthorized ||
                    httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.Forbidden)
                {
                    ventasSinPermiso = true;
                }
                else if (httpResponse.HttpResponseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    ventasPorMes = new List<ProductoVentasPorMesDTO>();
                }
                else
                {
                    ventasMensajeError = await httpResponse.GetBody();
                }
            }
            else
            {
                ventasPorMes = httpResponse.Response ?? new List<ProductoVentasPorMesDTO>();
            }

            cargandoVentas = false;
            StateHasChanged();
        }

        /// <summary>
        /// Builds a CSV with one header row and one line per month and client, sorted by Year then
        /// Month whatever order the screen uses. The text is then handed to JavaScript as base64.
        /// </summary>
        private async Task ExportarVentas()
        {
            // With no data, a message is shown and no file is produced, not even one with just the
            // header row.
            if (ventasPorMes == null || ventasPorMes.Count == 0)
            {
                await mostrarMensajes.MostrarMensajeError("No hay ventas para exportar.");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Mes,Cliente,Cantidad,Total");

            foreach (var mes in ventasPorMes.OrderBy(x => x.Year).ThenBy(x => x.Month))
            {
                foreach (var cliente in mes.Clientes)
                {
                    // The month column is Year, a dash, then Month padded to two digits, so Month
                    // 3 is written as 03.
                    var mesEtiqueta = $"{mes.Year}-{mes.Month:D2}";
                    var clienteNombre = cliente.ClienteNombre;
                    // F2 with the invariant culture always uses a dot and no thousands separator,
                    // so 1234.5 becomes 1234.50 and never clashes with the comma delimiter.
                    // Cantidad is written as-is, without quotes.
                    var total = cliente.Total.ToString("F2", CultureInfo.InvariantCulture);
                    sb.AppendLine($"{CsvEscape(mesEtiqueta)},{CsvEscape(clienteNombre)},{cliente.Cantidad},{total}");
                }
            }

            // The name joins "ventas-", the sanitized product name ("producto" when model or the
            // name is null) and a 14-digit local timestamp in yyyyMMddHHmmss form.
            var fileName = $"ventas-{SanitizeFileName(model?.Producto?.Nombre ?? "producto")}-{DateTime.Now:yyyyMMddHHmmss}.csv";
            // The UTF-8 bytes are base64-encoded so the file content crosses the interop boundary
            // as a plain string.
            var fileBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(sb.ToString()));

            // Passes the file name, the MIME type "text/csv" and the base64 content, in that
            // order, to the JavaScript function mudWindow.downloadFile.
            await js.InvokeVoidAsync("mudWindow.downloadFile", fileName, "text/csv", fileBase64);
        }

        /// <summary>
        /// Quotes every field and doubles embedded quotes, so commas and quotes in names survive:
        /// Ana "A", S.L. becomes "Ana ""A"", S.L.". Null, empty or whitespace-only input becomes an
        /// empty quoted field, so a name made only of spaces loses them.
        /// </summary>
        private static string CsvEscape(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "\"\"";
            }

            var trimmed = value.Replace("\"", "\"\"");
            return $"\"{trimmed}\"";
        }

        /// <summary>
        /// Replaces every character found in Path.GetInvalidFileNameChars with an underscore, then
        /// trims underscores from both ends: "/Mesa/" becomes "_Mesa_", then "Mesa". A blank
        /// result, as for "///", falls back to "producto". Underscores inside the name are kept.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "producto";
            }

            var invalid = Path.GetInvalidFileNameChars();
            var sb = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                sb.Append(Array.IndexOf(invalid, ch) >= 0 ? '_' : ch);
            }

            var safe = sb.ToString().Trim('_');
            return string.IsNullOrWhiteSpace(safe) ? "producto" : safe;
        }

        /// <summary>
        /// Sets the local vote first, so the Rating shows the pick at once. The value stays set
        /// whether or not the POST to api/Votos succeeds; only the message differs.
        /// </summary>
        private async Task OnVote(int votoSeleccionado)
        {
            model!.VotoUsuario = votoSeleccionado;
            VotoProducto voto = new()
            {
                Voto = votoSeleccionado,
                ProductoId = ProductoId
            };

            var httpResponse = await repositorio.Post("api/Votos", voto);
            if (httpResponse.Error)
            {
                await mostrarMensajes.MostrarMensajeError("Su voto no ha sido recibido");
            }
            else
            {
                await mostrarMensajes.MostrarMensajeExitoso("Su voto ha sido recibido");
            }
        }

        /// <summary>
        /// Renders each category as a link to lista-producto with categoriaid in the query string.
        /// It is held as a field so the tag loop in RenderDetalles can pass each Categoria to it.
        /// </summary>
        private RenderFragment<Categoria> enlaceCategoria = (categoria) => builder =>
        {
            builder.OpenElement(0, "a");
            builder.AddAttribute(1, "style", "color:#2c7be5; text-decoration:none;");
            builder.AddAttribute(2, "href", "lista-producto?categoriaid=" + categoria.CategoriaId.ToString());
            builder.AddContent(3, categoria.Nombre);
            builder.CloseElement();
        };

        #region Buscador

        public List<TipodeProducto>? ListaTipodeProducto { get; set; }

        public TipodeProducto? TipodeProductoSeleccionado { get; set; }
        public List<CategoriaTipodeProducto>? ListaCategorias { get; set; }

        /// <summary>
        /// Loads the product types only on the first render, after the page has drawn once, then
        /// calls StateHasChanged so the Select2 receives the list.
        /// </summary>
        protected async override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);

            if (firstRender)
            {
                var respuestaHttp = await repositorio.Get<List<TipodeProducto>>($"api/TipodeProducto");
                ListaTipodeProducto = respuestaHttp.Response;
                StateHasChanged();
            }
        }

        /// <summary>
        /// Stores the selection before the null check, so clearing the selector hides the
        /// categories card. For a real type, the categories for its TipodeProductoId are fetched
        /// and replace ListaCategorias. The page re-renders when this EventCallback completes.
        /// </summary>
        private async Task CargarCategorias(TipodeProducto item)
        {
            TipodeProductoSeleccionado = item;

            if (item is null)
                return;

            var respuestaHttp = await repositorio.Get<List<CategoriaTipodeProducto>>($"api/TipodeProducto/Categoria/{item.TipodeProductoId}");
            ListaCategorias = respuestaHttp.Response;
        }
        #endregion   
    }
}
