/*
 * Renders an admin-only page that loads one summary list of employees' personnel files from the
 * API during initialization, then filters it in memory by a search box and shows it as a card with
 * a header, a search row and a table. The render tree is built by hand: BuildRenderTree lays out
 * the card and hands each section to RenderCabecera, RenderBuscador and RenderListado. Those use
 * small helpers that wrap the Texto, Icono and Enlace components in their own regions. Shared
 * state is Empleados, Busqueda, Cargando and Error; OnInitializedAsync sets them once, and every
 * render reads them. Typing in the search input updates Busqueda, and the event re-renders the
 * component, which recomputes the filter.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using System.Net.Http.Json;

namespace Brimezo.Client.Pages.personas;

[Authorize(Roles = "admin")]
[Route("/expedientes-empleados")]
public class ExpedientesEmpleados : ComponentBase
{
    /// <summary>
    /// Injected properties carry null! because the framework assigns them before OnInitializedAsync
    /// runs.
    /// </summary>
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    /// <summary>
    /// Starts as an empty list, not null, so filtering and counting work before the load finishes
    /// and after a failed load.
    /// </summary>
    private List<EmpleadoExpedienteResumenDTO> Empleados = new();
    private string? Busqueda;
    /// <summary>
    /// True from construction because the first render happens while the request is still awaited;
    /// without it the page would briefly show the "no matches" message instead of the spinner.
    /// </summary>
    private bool Cargando = true;
    /// <summary>
    /// Holds the response body when the request fails; any non-blank value makes RenderListado show
    /// it in place of the table.
    /// </summary>
    private string? Error;

    /// <summary>
    /// Denominator for every progress value and for the "x de 10" label.
    /// </summary>
    private const int TotalTiposRequeridos = 10;

    private List<EmpleadoExpedienteResumenDTO> EmpleadosFiltrados
    {
        // Recomputed on every read, and each render reads it up to three times (count label, empty
        // check, row loop). A blank search returns the Empleados instance itself. Example: " ana "
        // is trimmed to "ana" and matches "Mariana"; "12" matches NumEmpleado 1203 through its
        // string form. Null or blank names are skipped, so those rows can match only by number.
        get
        {
            if (string.IsNullOrWhiteSpace(Busqueda)) return Empleados;
            var texto = Busqueda.Trim();
            return Empleados.Where(x =>
                (!string.IsNullOrWhiteSpace(x.NombreEmpleado) && x.NombreEmpleado.Contains(texto, StringComparison.OrdinalIgnoreCase))
                || x.NumEmpleado.ToString().Contains(texto, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // A single request for the whole list; all searching afterwards happens on the client.
        var respuesta = await repositorio.Get<List<EmpleadoExpedienteResumenDTO>>("api/Empleados/Expedientes");

        if (respuesta.Error)
        {
            // The error body is both kept for the page and shown as a message.
            Error = await respuesta.GetBody();
            await mostrarMensajes.MostrarMensajeError(Error);
        }
        else
            Empleados = respuesta.Response ?? new List<EmpleadoExpedienteResumenDTO>();

        // Cleared in both branches; ComponentBase re-renders after this async method completes,
        // which swaps the spinner for the results.
        Cargando = false;
    }

    /// <summary>
    /// Clamps the completed count at 10 so the bar never goes past 100%. Example: 7 gives 7 * 100 /
    /// 10 = 70; 12 is clamped to 10 and gives 100. With a denominator of 10 each type adds exactly
    /// 10 points, so the rounding only matters if the constant changes.
    /// </summary>
    private static int Porcentaje(EmpleadoExpedienteResumenDTO empleado)
        => (int)Math.Round(Math.Min(empleado.TiposRequeridosCompletos, TotalTiposRequeridos) * 100d / TotalTiposRequeridos);

    /// <summary>
    /// Sequence numbers are fixed constants per call site because the diffing matches frames by
    /// them across renders. A new element needs a number that is unused in its own method or
    /// fragment. Each RenderFragment below starts its own numbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)RenderCabecera);
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(6);
            tarjeta.AddComponentParameter(7, "Class", "card-body bg-light border-top");
            tarjeta.AddAttribute(8, "ChildContent", (RenderFragment)RenderBuscador);
            tarjeta.CloseComponent();

            tarjeta.OpenComponent<CardContenido>(9);
            tarjeta.AddComponentParameter(10, "Class", "card-body p-0");
            tarjeta.AddAttribute(11, "ChildContent", (RenderFragment)RenderListado);
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderCabecera(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row align-items-center");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col");
        // Each helper call opens a region, so its internal numbers restart at 0 and do not collide
        // with this method's.
        AgregarTexto(builder, 4, Typo.h5, "mb-1", t => t.AddContent(0, "Expedientes de empleados"));
        AgregarTexto(builder, 5, Typo.body2, "fs--1 text-500 mb-0",
            t => t.AddMarkupContent(0, "Documentación laboral y avance del expediente por empleado."));
        builder.CloseElement();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "col-auto");
        AgregarEnlace(builder, 8, "btn btn-falcon-default btn-sm", "indice-personas", "fas fa-arrow-left mr-1", "Catálogo");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBuscador(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row align-items-center");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "col-md-6");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "input-group input-group-sm");
        // Static search-icon markup, emitted as raw HTML.
        builder.AddMarkupContent(6, "<div class=\"input-group-prepend\"><span class=\"input-group-text\"><span class=\"fas fa-search\"></span></span></div>");
        builder.OpenElement(7, "input");
        builder.AddAttribute(8, "class", "form-control");
        builder.AddAttribute(9, "type", "search");
        builder.AddAttribute(10, "placeholder", "Buscar por nombre o número...");
        // Manual two-way binding. The value is formatted from Busqueda, the oninput binder writes
        // it back on every keystroke rather than on blur, and SetUpdatesAttributeName tells the
        // renderer that this event updates "value", which keeps the DOM input in sync.
        builder.AddAttribute(11, "value", BindConverter.FormatValue(Busqueda));
        builder.AddAttribute(12, "oninput", EventCallback.Factory.CreateBinder(this, (Action<string?>)(valor => Busqueda = valor), Busqueda));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The count is hidden while loading because the list is still empty then; after a failed
        // load it shows 0.
        if (!Cargando)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "col-md-auto mt-2 mt-md-0");
            AgregarTexto(builder, 15, Typo.body2, "text-500 mb-0", t =>
            {
                t.AddContent(0, EmpleadosFiltrados.Count);
                t.AddContent(1, " empleado(s)");
            });
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderListado(RenderTreeBuilder builder)
    {
        // Checks run in this order: loading, error, empty, table. The error check must come before
        // the empty check, because a failed load leaves Empleados empty and would otherwise show
        // the "no matches" message.
        if (Cargando)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "py-5 text-center");
            builder.OpenComponent<BarraProgresivaCircular>(2);
            builder.AddComponentParameter(3, "IsLoading", true);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        if (!string.IsNullOrWhiteSpace(Error))
        {
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "py-5 text-center");
            AgregarIcono(builder, 6, "fas fa-exclamation-triangle fs-4 text-warning mb-3");
            AgregarTexto(builder, 7, Typo.body2, "text-500 mb-0", t => t.AddContent(0, Error));
            builder.CloseElement();
            return;
        }

        if (EmpleadosFiltrados.Count == 0)
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "py-5 text-center");
            AgregarIcono(builder, 10, "fas fa-folder-open fs-4 text-300 mb-3");
            AgregarTexto(builder, 11, Typo.body2, "text-500 mb-0",
                t => t.AddMarkupContent(0, "No hay empleados que coincidan con la búsqueda."));
            builder.CloseElement();
            return;
        }

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "table-responsive");
        builder.OpenElement(14, "table");
        builder.AddAttribute(15, "class", "table table-sm table-hover mb-0 fs--1");
        builder.AddMarkupContent(16,
            "<thead class=\"thead-light\"><tr><th class=\"pl-3\">Empleado</th>"
            + "<th class=\"text-center\">Archivos</th>"
            + "<th style=\"min-width: 210px;\">Documentos requeridos</th>"
            + "<th class=\"text-right pr-3\"></th></tr></thead>");
        builder.OpenElement(17, "tbody");

        // Rows carry no key, so when the filter changes the renderer matches rows by position;
        // reusing sequence numbers inside the loop is expected.
        foreach (var empleado in EmpleadosFiltrados)
        {
            // Computed once per row and reused for the percent label, bar width, bar colour and
            // aria-valuenow.
            var porcentaje = Porcentaje(empleado);

            builder.OpenElement(18, "tr");

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "class", "align-middle pl-3");
            AgregarTexto(builder, 21, Typo.body2, "font-weight-semi-bold mb-0", t => t.AddContent(0, empleado.NombreEmpleado));
            AgregarTexto(builder, 22, Typo.body2, "fs--2 text-500 mb-0", t =>
            {
                t.AddContent(0, "#");
                t.AddContent(1, empleado.NumEmpleado);
            });
            builder.CloseElement();

            builder.OpenElement(23, "td");
            builder.AddAttribute(24, "class", "align-middle text-center");
            builder.OpenComponent<Chips>(25);
            // The badge is grey when the employee has no files at all.
            builder.AddComponentParameter(26, "Class", "badge badge-pill badge-soft-" + (empleado.TotalDocumentos > 0 ? "info" : "secondary"));
            builder.AddComponentParameter(27, "Text", empleado.TotalDocumentos.ToString());
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "align-middle");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "d-flex justify-content-between fs--2 mb-1");
            builder.OpenElement(32, "span");
            builder.AddContent(33, empleado.TiposRequeridosCompletos);
            builder.AddContent(34, " de ");
            builder.AddContent(35, TotalTiposRequeridos);
            builder.CloseElement();
            builder.OpenElement(36, "span");
            builder.AddContent(37, porcentaje);
            builder.AddContent(38, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "progress");
            builder.AddAttribute(41, "style", "height: 6px;");
            builder.OpenElement(42, "div");
            // Turns green only at exactly 100, which means ten or more required types are
            // complete.
            builder.AddAttribute(43, "class", "progress-bar bg-" + (porcentaje == 100 ? "success" : "primary"));
            builder.AddAttribute(44, "role", "progressbar");
            builder.AddAttribute(45, "style", $"width: {porcentaje}%");
            builder.AddAttribute(46, "aria-valuenow", porcentaje);
            builder.AddAttribute(47, "aria-valuemin", "0");
            builder.AddAttribute(48, "aria-valuemax", "100");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(49, "td");
            builder.AddAttribute(50, "class", "align-middle text-right pr-3");
            // A relative link built from EmpleadoId, the same for every row apart from the id.
            AgregarEnlace(builder, 51, "btn btn-falcon-primary btn-sm", $"empleados/{empleado.EmpleadoId}/documentos",
                "fas fa-folder-open mr-1", "Abrir expediente");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps Texto in a region keyed by the caller's secuencia, so the fixed numbers 0 to 3 inside
    /// can be reused from any call site.
    /// </summary>
    private static void AgregarTexto(RenderTreeBuilder builder, int secuencia, Typo typo, string clase, RenderFragment contenido)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Texto>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        builder.AddComponentParameter(2, "Class", clase);
        builder.AddAttribute(3, "ChildContent", contenido);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AgregarIcono(RenderTreeBuilder builder, int secuencia, string icono)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Icono>(0);
        builder.AddComponentParameter(1, "Icon", icono);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AgregarEnlace(RenderTreeBuilder builder, int secuencia, string clase, string href, string icono, string texto)
    {
        builder.OpenRegion(secuencia);
        builder.OpenComponent<Enlace>(0);
        builder.AddComponentParameter(1, "Class", clase);
        builder.AddComponentParameter(2, "Href", href);
        // The link content is an icon followed by the text; AgregarIcono opens its own region
        // inside this fragment.
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(contenido =>
        {
            AgregarIcono(contenido, 0, icono);
            contenido.AddContent(1, texto);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
