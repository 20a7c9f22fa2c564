/*
 * Shows a printable material-exit slip for one delivery. On start it loads the delivery by its
 * route id and turns the cart's articles into print lines, then fetches the scanned tools with a
 * second request. BuildRenderTree then writes the page directly from the shared fields Entrega,
 * Lineas, Herramientas and Volver. Blazor renders once before loading finishes, so a null Entrega
 * means show a spinner. Once the fields are filled, the next render draws the full slip. The
 * action buttons carry a class that hides them on paper.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Proyectos;
using TipoBoton = Brimezo.Client.BrimezoBlazor.Enum.ButtonType;

namespace Brimezo.Client.Pages.proyecto.entregas
{
    /// <summary>
    /// Only users in the admin role can open the page. The guid route constraint means a path whose
    /// last segment is not a GUID never reaches this component.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/salida-material/{EntregaId:guid}")]
    public class SalidaMaterial : ComponentBase
    {

        /// <summary>
        /// Bound from the route segment and used in both API requests, so both reads refer to the
        /// same delivery.
        /// </summary>
        [Parameter] public Guid EntregaId { get; set; }
        [Inject] private IJSRuntime js { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Stays empty when the delivery has no project, and then the back button navigates to an
        /// empty relative address, which resolves to the app's base address.
        /// </summary>
        private string Volver = "";
        /// <summary>
        /// Null until the first request succeeds; the render method uses that null to choose the
        /// spinner over the slip.
        /// </summary>
        private Entrega Entrega;
        /// <summary>
        /// Starts as an empty list so the render loops and the empty check need no null handling
        /// when the cart or its articles are missing.
        /// </summary>
        private List<LineaVale> Lineas { get; set; } = new();
        /// <summary>
        /// Likewise starts empty, and stays empty if the tools request fails or returns nothing.
        /// </summary>
        private List<HerramientaVisitaDTO> Herramientas { get; set; } = new();

        // Nombre del cliente: directo o por Proyecto.Cliente
        private string NombreCliente => Entrega?.Cliente?.Nombre ?? Entrega?.Proyecto?.Cliente?.Nombre ?? "";

        /// <summary>
        /// Runs once per component instance; the first render happens while the first await is
        /// pending, which is why rendering must cope with a null Entrega.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {

            var httpResponse = await repositorio.Get<Entrega>($"api/Entrega/{EntregaId}");
            // On failure the page leaves right away and the tools request is never made, so
            // Entrega stays null.
            if (httpResponse.Error)
            {
                navigationManager.NavigateTo("dash-proyecto");
                return;
            }
            Entrega = httpResponse.Response;

            // Link "Volver" a la página donde estaba el botón de imprimir
            if (Entrega.ProyectoId.HasValue)
                Volver = $"proyecto-visitas/{Entrega.ProyectoId}";


            // Líneas del vale = artículos del carrito (producto + cantidad + especificación).
            // El precio no se imprime en el papel (para la firma del almacén).
            if (Entrega.Carrito?.Articulos != null)
            {
                // Sorting by NumeroDeLinea makes the printed order follow line numbers, so
                // articles numbered 3, 1, 2 print as 1, 2, 3. A missing product gets a placeholder
                // name, and only name, quantity and specification are copied.
                Lineas = Entrega.Carrito.Articulos
                    .OrderBy(a => a.NumeroDeLinea)
                    .Select(a => new LineaVale
                    {
                        NombreProducto = a.Producto?.Nombre ?? "(producto)",
                        Cantidad = a.Cantidad,
                        Especificacion = a.Especificacion
                    })
                    .ToList();
            }

            // Herramientas escaneadas en la subida de fotos (QR) de las visitas de esta entrega
            var herramientasHttp = await repositorio.Get<List<HerramientaVisitaDTO>>($"api/Entrega/{EntregaId}/herramientas");
            // A failed tools request is not fatal; the slip still prints the cart lines with an
            // empty tools section.
            if (!herramientasHttp.Error && herramientasHttp.Response != null)
                Herramientas = herramientasHttp.Response;

        }

        /// <summary>
        /// Sequence numbers are fixed per call site, not counters, so the diff can match nodes
        /// between renders. Inside the loops the same numbers repeat on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Botones de imprimir y volver (no se imprimen)
            builder.OpenElement(0, "div");
            // The d-print-none class keeps both buttons on screen but off the printed page.
            builder.AddAttribute(1, "class", "mb-2 d-print-none");

            builder.OpenComponent<Boton>(2);
            builder.AddComponentParameter(3, "Class", "btn btn-falcon-default btn-sm mr-2");
            builder.AddComponentParameter(4, "ButtonType", TipoBoton.Button);
            builder.AddComponentParameter(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // The print call is fired and not awaited, so the click handler returns at once
                // and any interop error is not observed here.
                _ = js.InvokeVoidAsync("window.print");
            }));
            // The button label is passed as a RenderFragment, which writes its icon and text into
            // the child builder.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(7);
                contenido.AddComponentParameter(8, "Icon", "fas fa-print mr-1");
                contenido.CloseComponent();
                contenido.AddContent(9, "Imprimir");
            }));
            builder.CloseComponent();

            builder.AddMarkupContent(10, "\n    ");

            builder.OpenComponent<Boton>(11);
            builder.AddComponentParameter(12, "Class", "btn btn-link btn-sm");
            builder.AddComponentParameter(13, "ButtonType", TipoBoton.Button);
            builder.AddComponentParameter(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // Uses the Volver value set during loading; see the note on that field for the
                // empty case.
                navigationManager.NavigateTo(Volver);
            }));
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(contenido =>
            {
                contenido.OpenComponent<Icono>(16);
                contenido.AddComponentParameter(17, "Icon", "fas fa-arrow-left mr-1");
                contenido.CloseComponent();
                contenido.AddContent(18, "Volver");
            }));
            builder.CloseComponent();

            builder.CloseElement();

            // Reached while loading, and also after a failed fetch just before navigation. Only
            // the buttons and a spinner are drawn, and nothing below touches the null Entrega.
            if (Entrega == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(19);
                builder.AddComponentParameter(20, "IsLoading", true);
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card");
            builder.OpenElement(23, "div");
            builder.AddAttribute(24, "class", "card-body");
            builder.AddMarkupContent(25, "<h3 class=\"text-center mb-4\">Salida de material</h3>\n\n            ");

            // Encabezado: instalador, cliente, fecha y quien recibe
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "row mb-3");

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-6");
            builder.OpenElement(30, "table");
            builder.AddAttribute(31, "class", "table table-sm table-borderless mb-0");
            builder.OpenElement(32, "tr");
            builder.AddMarkupContent(33, "<th style=\"width:120px;\">Instalador:</th>");
            builder.OpenElement(34, "td");
            // With no employee the cell is blank; otherwise it shows first name and Ap_Paterno
            // joined by a space.
            builder.AddContent(35, Entrega.Empleado != null ? Entrega.Empleado.Nombre + " " + Entrega.Empleado.Ap_Paterno : "");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                        ");
            builder.OpenElement(37, "tr");
            builder.AddMarkupContent(38, "<th>Cliente:</th>");
            builder.OpenElement(39, "td");
            builder.AddContent(40, NombreCliente);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(41, "\n                ");

            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "col-6");
            builder.OpenElement(44, "table");
            builder.AddAttribute(45, "class", "table table-sm table-borderless mb-0");
            builder.OpenElement(46, "tr");
            builder.AddMarkupContent(47, "<th style=\"width:120px;\">Fecha:</th>");
            builder.OpenElement(48, "td");
            // A null FechaInicio adds null content and the cell renders empty. The format prints
            // two-digit day, the full month name in the current culture, and a four-digit year.
            builder.AddContent(49, Entrega.FechaInicio?.ToString("dd MMMM yyyy"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(50, "\n                        ");
            builder.OpenElement(51, "tr");
            builder.AddMarkupContent(52, "<th>Entrega:</th>");
            builder.OpenElement(53, "td");
            // The person receiving the material appears under the "Entrega:" heading.
            builder.AddContent(54, Entrega.NombreRecibe);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            // Sitio de la entrega con enlace al mapa si tiene coordenadas
            if (Entrega.Direccion != null)
            {
                builder.OpenElement(55, "p");
                builder.AddAttribute(56, "class", "fs--1 mb-3");
                builder.AddMarkupContent(57, "<strong>Sitio:</strong> ");
                // Falls back to Calle when the address has no NombreDireccion.
                builder.AddContent(58, Entrega.Direccion.NombreDireccion ?? Entrega.Direccion.Calle);
                // The map link appears only when both coordinates are set, opens in a new tab, and
                // is hidden when printing.
                if (Entrega.Direccion.Latitud.HasValue && Entrega.Direccion.Longitud.HasValue)
                {
                    builder.OpenElement(59, "a");
                    builder.AddAttribute(60, "class", "ml-2 d-print-none");
                    builder.AddAttribute(61, "target", "_blank");
                    builder.AddAttribute(62, "href", $"https://www.google.com/maps?q={Entrega.Direccion.Latitud},{Entrega.Direccion.Longitud}");
                    builder.OpenComponent<Icono>(63);
                    builder.AddComponentParameter(64, "Icon", "fas fa-map-marker-alt mr-1");
                    builder.CloseComponent();
                    builder.AddContent(65, "Ver mapa");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // Tabla de material: herramientas primero, luego artículos del carrito
            builder.OpenElement(66, "table");
            builder.AddAttribute(67, "class", "table table-sm table-bordered");
            // The header is static markup with three columns: check, material and specification.
            builder.AddMarkupContent(68, "<thead class=\"text-center\"><tr><th style=\"width:60px;\">Check</th><th>Material</th><th style=\"width:35%;\">Especificación</th></tr></thead>\n                ");
            builder.OpenElement(69, "tbody");

            // Each tool row has a checked, disabled checkbox, so the screen cannot change it and
            // it prints ticked.
            foreach (var herramienta in Herramientas)
            {
                builder.OpenElement(70, "tr");
                builder.AddMarkupContent(71, "<td class=\"text-center\"><input type=\"checkbox\" checked disabled></td>\n                            ");
                builder.OpenElement(72, "td");
                builder.OpenComponent<Icono>(73);
                builder.AddComponentParameter(74, "Icon", "fas fa-tools mr-1 text-600");
                builder.CloseComponent();
                builder.AddContent(75, herramienta.Nombre);
                builder.AddContent(76, " ");
                // The asset code is shown in parentheses only when present, so a tool without one
                // ends in a lone space.
                builder.AddContent(77, string.IsNullOrEmpty(herramienta.CodigoActivo) ? "" : "(" + herramienta.CodigoActivo + ")");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                            ");
                builder.OpenElement(79, "td");
                builder.AddContent(80, "Herramienta");
                // A tool with a FechaRetorno set gets the word "devuelta" added after
                // "Herramienta" in the specification column.
                builder.AddContent(81, herramienta.FechaRetorno.HasValue ? " — devuelta" : "");
                builder.CloseElement();
                builder.CloseElement();
            }

            foreach (var linea in Lineas)
            {
                builder.OpenElement(82, "tr");
                builder.AddMarkupContent(83, "<td class=\"text-center\"><input type=\"checkbox\" checked disabled></td>\n                            ");
                builder.OpenElement(84, "td");
                builder.AddContent(85, linea.NombreProducto);
                builder.AddContent(86, " ");
                // The quantity is shown only above one, so 3 prints "(x3)" and 1 prints nothing
                // after the name.
                builder.AddContent(87, linea.Cantidad > 1 ? $"(x{linea.Cantidad})" : "");
                builder.CloseElement();
                builder.AddMarkupContent(88, "\n                            ");
                builder.OpenElement(89, "td");
                builder.AddContent(90, linea.Especificacion);
                builder.CloseElement();
                builder.CloseElement();
            }

            // With no tools and no cart lines, one centered placeholder row keeps the table from
            // printing empty.
            if (!Herramientas.Any() && !Lineas.Any())
            {
                builder.AddMarkupContent(91, "<tr><td></td><td class=\"text-center text-600\">Sin material registrado</td><td></td></tr>");
            }

            // Closes tbody and then the table.
            builder.CloseElement();
            builder.CloseElement();

            // Firmas
            builder.AddMarkupContent(92, "\n\n            ");
            // The two blank signature lines are fixed markup with no data, side by side in equal
            // columns.
            builder.AddMarkupContent(93, "<div class=\"row mt-5\"><div class=\"col-6\"><p class=\"mb-0\">__________________________</p>\n                    <p class=\"fs--1\"><strong>Firma de almacén</strong></p></div>\n                <div class=\"col-6\"><p class=\"mb-0\">__________________________</p>\n                    <p class=\"fs--1\"><strong>Firma de instalador</strong></p></div></div>");

            // Closes card-body and then card, matching the two elements opened before the title.
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// A print-only projection of a cart article that leaves out price, filled during loading
        /// and read only by the render loop.
        /// </summary>
        private class LineaVale
        {
            public string NombreProducto { get; set; }
            public int Cantidad { get; set; }
            public string Especificacion { get; set; }
        }
    }
}
