/*
 * Shows admins a table of goods receipts fetched once from the server, with a link to the form for
 * a new receipt. BuildRenderTree draws a card whose header holds the title and the link, and whose
 * body shows a spinner until loading ends, then either an empty message or one row per receipt.
 * OnInitializedAsync makes the only request and clears Cargando; the framework re-renders once
 * initialization completes. Invoice totals are always written as US dollars, whatever the browser
 * culture.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using System.Globalization;

namespace Brimezo.Client.Pages.inventario
{
    [Authorize(Roles = "admin")]
    [Route("/indice-recepciones")]
    public class IndiceRecepciones : ComponentBase
    {
        [Inject] private NavigationManager navigationManager { get; set; } = null!;
        [Inject] private IRepositorio repositorio { get; set; } = null!;

        /// <summary>
        /// A fixed en-US number format, so the C format always gives a dollar sign with comma
        /// grouping and two decimals.
        /// </summary>
        private readonly NumberFormatInfo MonedaUs = new CultureInfo("en-US").NumberFormat;
        /// <summary>
        /// True until the single fetch in OnInitializedAsync ends, whether that fetch succeeds or
        /// fails.
        /// </summary>
        private bool Cargando = true;
        private List<RecepcionResumenDTO> Recepciones { get; set; } = new();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            void AgregarCelda(RenderTreeBuilder b, string? clase, object? contenido)
            {
                b.OpenElement(0, "td");
                if (clase != null) b.AddAttribute(1, "class", clase);
                b.AddContent(2, contenido);
                b.CloseElement();
            }

            void Cabecera(RenderTreeBuilder b)
            {
                b.OpenElement(0, "div");
                b.AddAttribute(1, "class", "row align-items-center");

                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "col");
                b.OpenComponent<Texto>(4);
                b.AddComponentParameter(5, "Typo", Typo.h5);
                b.AddComponentParameter(6, "Class", "mb-0");
                b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Recepciones")));
                b.CloseComponent();
                b.CloseElement();

                b.OpenElement(8, "div");
                b.AddAttribute(9, "class", "col-auto");
                b.OpenComponent<Enlace>(10);
                b.AddComponentParameter(11, "Class", "btn btn-primary btn-sm");
                b.AddComponentParameter(12, "Href", "formulario-recepcion");
                b.AddAttribute(13, "ChildContent", (RenderFragment)(c =>
                {
                    c.OpenComponent<Icono>(0);
                    c.AddComponentParameter(1, "Icon", "fa fa-plus mr-1");
                    c.CloseComponent();
                    c.AddContent(2, "Nueva recepción");
                }));
                b.CloseComponent();
                b.CloseElement();

                b.CloseElement();
            }

            void Contenido(RenderTreeBuilder b)
            {
                if (Cargando)
                {
                    b.OpenElement(0, "div");
                    b.AddAttribute(1, "class", "p-3");
                    b.OpenComponent<BarraProgresivaCircular>(2);
                    b.AddComponentParameter(3, "IsLoading", true);
                    b.CloseComponent();
                    b.CloseElement();
                    return;
                }

                // Shown both when the server returns no receipts and when the request fails, since
                // the list then stays empty.
                if (Recepciones.Count == 0)
                {
                    b.AddMarkupContent(4, "<div class=\"p-3 text-500 fs--1\">Aún no hay recepciones registradas.</div>");
                    return;
                }

                b.OpenElement(5, "div");
                b.AddAttribute(6, "class", "table-responsive");
                b.OpenElement(7, "table");
                b.AddAttribute(8, "class", "table table-sm table-striped table-hover mb-0");
                b.AddMarkupContent(9, "<thead class=\"thead-dark\"><tr><th>Folio</th><th>Fecha</th><th>Proveedor</th><th>Factura</th><th class=\"text-right\">Total</th><th class=\"text-right\">Líneas</th><th>Contenedor</th><th></th></tr></thead>");
                b.OpenElement(10, "tbody");
                foreach (var recepcion in Recepciones)
                {
                    b.OpenElement(11, "tr");
                    AgregarCelda(b, null, recepcion.Folio);
                    AgregarCelda(b, null, recepcion.Fecha.ToString("dd/MM/yyyy HH:mm"));
                    // Missing supplier names or invoice numbers show a dash.
                    AgregarCelda(b, null, recepcion.ProveedorNombre ?? "—");
                    AgregarCelda(b, null, recepcion.FacturaFolio ?? "—");
                    // Example: a total of 1234.5 renders as $1,234.50 in every browser locale.
                    AgregarCelda(b, "text-right", recepcion.FacturaTotal.ToString("C", MonedaUs));
                    AgregarCelda(b, "text-right", recepcion.CantidadLineas);
                    // With a warehouse name the cell reads warehouse / container, e.g. Norte / A1.
                    // A null, empty or blank warehouse name shows only the container name.
                    AgregarCelda(b, null, string.IsNullOrWhiteSpace(recepcion.AlmacenNombre)
                        ? recepcion.ContenedorNombre
                        : recepcion.AlmacenNombre + " / " + recepcion.ContenedorNombre);

                    b.OpenElement(12, "td");
                    b.AddAttribute(13, "class", "text-right");
                    // Cancelled receipts stay in the list and are only flagged by this badge.
                    if (recepcion.Cancelada)
                    {
                        b.AddMarkupContent(14, "<span class=\"badge badge-soft-secondary\">Cancelada</span>");
                    }
                    b.CloseElement();
                    b.CloseElement();
                }
                b.CloseElement();
                b.CloseElement();
                b.CloseElement();
            }

            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)Cabecera);
                tarjeta.CloseComponent();
                tarjeta.AddMarkupContent(6, "\n");
                tarjeta.OpenComponent<CardContenido>(7);
                tarjeta.AddComponentParameter(8, "Class", "card-body p-0");
                tarjeta.AddAttribute(9, "ChildContent", (RenderFragment)Contenido);
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // The only request this page makes. There is no reload control, so new receipts appear
            // only after the page is initialized again.
            var response = await repositorio.Get<List<RecepcionResumenDTO>>("api/Inventario/recepciones");
            if (!response.Error && response.Response != null)
                Recepciones = response.Response;
            // No StateHasChanged call is needed here: the framework renders after
            // OnInitializedAsync completes, which replaces the spinner with the result.
            Cargando = false;
        }
    }
}
