/*
 * Renders the admin detail page for one payroll social-security contribution period by building
 * the Blazor render tree by hand instead of from Razor markup. When the route id is set, Cargar
 * fetches the period detail into Detalle. BuildRenderTree then draws a spinner, a not-found card,
 * or the header, four summary cards and the per-employee table. Columns switch on whether the
 * period is monthly or bimonthly. Recalcular replaces Detalle with the server's recalculated
 * result. AbrirPago and ConfirmarPago drive a modal whose date and reference fields live in
 * PagoFecha and PagoLinea; after a successful payment the page reloads from the server.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Chips;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Client.Pages.sua;

[Authorize(Roles = "admin")]
[Route("/periodo-sua/{PeriodoSuaId:guid}")]
public class PeriodoSuaDetalle : ComponentBase
{
    [Parameter] public Guid PeriodoSuaId { get; set; }

    [Inject] private NavigationManager navigationManager { get; set; } = default!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = default!;
    [Inject] private IRepositorio repositorio { get; set; } = default!;

    /// <summary>
    /// Shared es-MX culture for every amount and date on the page: "C2" gives a peso-signed value
    /// with two decimals, so 1234.5 shows as "$1,234.50", and "N2" gives "1,234.50" with no symbol
    /// for the dense table cells.
    /// </summary>
    private static readonly CultureInfo Mx = new CultureInfo("es-MX");

    /// <summary>
    /// Null both before the first load finishes and after a failed load; Cargando tells these two
    /// cases apart.
    /// </summary>
    private PeriodoSuaDetalleDTO? Detalle;
    private bool Cargando = true;

    /// <summary>
    /// Controls whether the payment modal is visible; AbrirPago sets it, and ConfirmarPago on
    /// success or the modal's OnClose clears it.
    /// </summary>
    private bool VerPago;
    private DateTime PagoFecha = DateTime.Today;
    private string PagoLinea = "";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each branch uses its own sequence numbers (0–3, 4, 5–13), so the diff treats a switch
        // between spinner, not-found and detail as a replacement rather than a patch.
        if (Cargando)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "p-3");
            builder.OpenComponent<BarraProgresivaCircular>(2);
            builder.AddComponentParameter(3, "IsLoading", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (Detalle == null)
        {
            builder.AddContent(4, Contenedor<Card>("card",
                Contenedor<CardContenido>("card-body text-center py-5",
                    TextoTipo(Typo.h5, null, "Periodo no encontrado"))));
        }
        else
        {
            // Copied into locals so the lambdas below capture this render's values rather than
            // reading the fields later.
            var detalle = Detalle;
            var p = detalle.Periodo;
            bool esBim = p.Tipo == TipoPeriodoSua.Bimestral;

            builder.AddContent(5, Contenedor<Card>("card mb-3",
                Contenedor<CardCabecera>("card-header pb-2", b => Cabecera(b, p, esBim))));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "row mb-3");
            builder.AddContent(8, Indicador("card h-100", "fs--2 text-500 mb-1", "fas fa-industry mr-1 text-primary",
                "Cuota patronal", Typo.h5, "mb-0", p.TotalPatron.ToString("C2", Mx)));
            builder.AddContent(9, Indicador("card h-100", "fs--2 text-500 mb-1", "fas fa-user mr-1 text-info",
                "Cuota obrera (trabajadores)", Typo.h5, "mb-0", p.TotalObrero.ToString("C2", Mx)));
            builder.AddContent(10, Indicador("card h-100 bg-soft-primary", "fs--2 text-600 mb-1", "fas fa-file-invoice-dollar mr-1",
                "Total a enterar", Typo.h4, "mb-0 text-primary", p.Total.ToString("C2", Mx)));
            builder.AddContent(11, Indicador("card h-100", "fs--2 text-500 mb-1", "fas fa-calendar-day mr-1 text-warning",
                "Límite de pago", Typo.h6, "mb-0", p.FechaLimitePago.ToString("dd 'de' MMMM", Mx),
                TextoTipo(Typo.body2, "fs--2 text-500 mb-0", $"{detalle.Cuotas.Count} empleados · {p.DiasDelPeriodo} días")));
            builder.CloseElement();

            // With no computed rows the table is replaced by a prompt that links to the employer
            // registration's employee page, the place to assign employees before recalculating.
            if (detalle.Cuotas.Count == 0)
            {
                builder.AddContent(12, Contenedor<Card>("card", Contenedor<CardContenido>("card-body text-center py-5", b =>
                {
                    b.AddContent(0, IconoFas("fas fa-users-slash fs-4 text-300 mb-3"));
                    b.AddContent(1, TextoTipo(Typo.h5, "mb-2", "Sin empleados calculados"));
                    b.AddContent(2, TextoTipo(Typo.body2, "text-500 mb-3", "Asigna empleados con su SBC a este registro patronal y recalcula."));
                    b.AddContent(3, BotonAccion("btn btn-primary btn-sm",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo($"/sua-empleados/{p.RegistroPatronalId}")),
                        b2 => b2.AddContent(0, "Ir a empleados")));
                })));
            }
            else
            {
                builder.AddContent(13, Contenedor<Card>("card mb-3", b =>
                {
                    b.AddContent(0, Contenedor<CardCabecera>("card-header py-2", TextoTipo(Typo.h6, "mb-0", "Desglose por empleado")));
                    b.AddContent(1, Contenedor<CardContenido>("card-body p-0", b2 => Tabla(b2, detalle, esBim)));
                }));
            }
        }

        // The modal is emitted after every branch, including the spinner and not-found states;
        // only EsVisible decides whether it shows.
        builder.OpenComponent<ModalContent>(14);
        builder.AddComponentParameter(15, "EsVisible", VerPago);
        builder.AddComponentParameter(16, "Titulo", "Marcar periodo como pagado");
        builder.AddComponentParameter(17, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        // Using this as the receiver makes the component re-render after the flag is cleared,
        // which hides the modal.
        builder.AddComponentParameter(18, "OnClose", EventCallback.Factory.Create<bool>(this, () => VerPago = false));
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)FormularioPago);
        builder.CloseComponent();
    }

    /// <summary>
    /// Writes the header row: a back link, the description, a subtitle naming the contribution
    /// branches for the period type, and the action area on the right.
    /// </summary>
    private void Cabecera(RenderTreeBuilder b, PeriodoSuaDTO p, bool esBim)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        b.AddContent(4, BotonAccion("btn btn-link btn-sm p-0 text-600 mb-1",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/periodos-sua")),
            ConIcono("fas fa-arrow-left mr-1", "Periodos")));
        b.AddContent(5, TextoTipo(Typo.h5, "mb-0", p.Descripcion));
        b.AddContent(6, TextoTipo(Typo.body2, "fs--1 text-500 mb-0",
            $"{p.RegistroPatronalNombre} · {(esBim ? "Bimestral — Retiro, Cesantía y Vejez, INFONAVIT" : "Mensual — EyM, Invalidez y Vida, Riesgos de Trabajo, Guarderías")}"));
        b.CloseElement();

        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", "col-auto");
        b.AddContent(9, BotonAccion("btn btn-falcon-default btn-sm mr-2",
            EventCallback.Factory.Create<MouseEventArgs>(this, Recalcular),
            ConIcono("fas fa-sync-alt mr-1", "Recalcular")));
        // An unpaid period gets the pay button, but it is disabled while the state is Borrador, so
        // it is enabled only for states other than Borrador and Pagado. A paid period shows a chip
        // with its payment date instead.
        if (p.Estado != EstadoPeriodoSua.Pagado)
        {
            b.AddContent(10, BotonAccion("btn btn-primary btn-sm",
                EventCallback.Factory.Create<MouseEventArgs>(this, AbrirPago),
                ConIcono("fas fa-check-circle mr-1", "Marcar pagado"),
                p.Estado == EstadoPeriodoSua.Abierto));
        }
        else
        {
            b.OpenComponent<Chips>(11);
            b.AddComponentParameter(12, "Class", "badge badge-pill badge-soft-success fs--1");
            b.AddComponentParameter(13, "Icon", "fas fa-check ml-1");
            b.AddComponentParameter(14, "Text", $"Pagado {p.FechaPago:dd-MMM-yyyy}");
            b.CloseComponent();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// Builds the breakdown table. The header, each row's middle cells and the footer colspan must
    /// stay in step for the two period types: monthly uses 3 + 7 leading columns and bimonthly 3 +
    /// 3, before the three total columns.
    /// </summary>
    private void Tabla(RenderTreeBuilder b, PeriodoSuaDetalleDTO detalle, bool esBim)
    {
        var p = detalle.Periodo;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "table-responsive");
        b.OpenElement(2, "table");
        b.AddAttribute(3, "class", "table table-sm table-hover align-middle mb-0 fs--1");

        b.OpenElement(4, "thead");
        b.AddAttribute(5, "class", "thead-dark");
        b.OpenElement(6, "tr");
        b.AddMarkupContent(7, "<th>Empleado</th><th class=\"text-right\">SDI</th><th class=\"text-center\">Días</th>");
        if (!esBim)
        {
            b.AddMarkupContent(8, "<th class=\"text-right\">Cuota fija</th><th class=\"text-right\">Excedente</th>"
                + "<th class=\"text-right\">P. dinero</th><th class=\"text-right\">GMP</th>"
                + "<th class=\"text-right\">Inv. y Vida</th><th class=\"text-right\">Riesgo T.</th>"
                + "<th class=\"text-right\">Guarderías</th>");
        }
        else
        {
            b.AddMarkupContent(9, "<th class=\"text-right\">Retiro</th><th class=\"text-right\">Cesantía y Vejez</th>"
                + "<th class=\"text-right\">INFONAVIT</th>");
        }
        b.AddMarkupContent(10, "<th class=\"text-right table-primary\">Patrón</th><th class=\"text-right table-info\">Obrero</th>"
            + "<th class=\"text-right\">Total</th>");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(11, "tbody");
        // One row per computed contribution, in the order the server returned them.
        foreach (var c in detalle.Cuotas)
        {
            b.OpenElement(12, "tr");

            b.OpenElement(13, "td");
            b.OpenElement(14, "span");
            b.AddAttribute(15, "class", "font-weight-bold");
            b.AddContent(16, c.NombreEmpleado);
            b.CloseElement();
            b.OpenElement(17, "span");
            b.AddAttribute(18, "class", "fs--2 text-500 d-block");
            b.AddContent(19, c.NumeroSeguroSocial);
            b.CloseElement();
            b.CloseElement();

            Celda(b, "text-right", c.SalarioDiarioIntegrado.ToString("C2", Mx));
            Celda(b, "text-center", c.DiasCotizados.ToString());

            if (!esBim)
            {
                Celda(b, "text-right", c.CuotaFija.ToString("N2", Mx));
                // Monthly cells that have employer and worker shares show their sum. Cuota fija,
                // riesgo de trabajo and guarderías are shown as single values.
                Celda(b, "text-right", (c.ExcedentePatron + c.ExcedenteObrero).ToString("N2", Mx));
                Celda(b, "text-right", (c.PrestacionesDineroPatron + c.PrestacionesDineroObrero).ToString("N2", Mx));
                Celda(b, "text-right", (c.GastosMedicosPatron + c.GastosMedicosObrero).ToString("N2", Mx));
                Celda(b, "text-right", (c.InvalidezVidaPatron + c.InvalidezVidaObrero).ToString("N2", Mx));
                Celda(b, "text-right", c.RiesgoTrabajo.ToString("N2", Mx));
                Celda(b, "text-right", c.Guarderias.ToString("N2", Mx));
            }
            else
            {
                // The bimonthly retiro column shows only the employer amount; cesantía y vejez
                // shows the combined amount with the employer rate beneath it.
                Celda(b, "text-right", c.RetiroPatron.ToString("N2", Mx));
                b.OpenElement(20, "td");
                b.AddAttribute(21, "class", "text-right");
                b.AddContent(22, (c.CesantiaVejezPatron + c.CesantiaVejezObrero).ToString("N2", Mx));
                b.OpenElement(23, "span");
                b.AddAttribute(24, "class", "fs--2 text-500 d-block");
                // "0.###" drops trailing zeros, so 3.150 becomes "3.15"; the fixed literal on the
                // next line is appended to it unchanged.
                b.AddContent(25, c.TasaCesantiaVejezPatron.ToString("0.###"));
                b.AddContent(26, "%+1.125%");
                b.CloseElement();
                b.CloseElement();
                Celda(b, "text-right", c.InfonavitAportacion.ToString("N2", Mx));
            }

            Celda(b, "text-right table-primary", c.TotalPatron.ToString("N2", Mx));
            Celda(b, "text-right table-info font-weight-bold", c.TotalObrero.ToString("N2", Mx));
            Celda(b, "text-right font-weight-bold", c.Total.ToString("N2", Mx));

            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(27, "tfoot");
        b.AddAttribute(28, "class", "border-top");
        b.OpenElement(29, "tr");
        b.AddAttribute(30, "class", "font-weight-bold");
        b.OpenElement(31, "td");
        // Spans the employee, SDI and days columns plus the branch columns, so the three totals
        // line up under Patrón, Obrero and Total: 6 = 3 + 3 for bimonthly, 10 = 3 + 7 for monthly.
        b.AddAttribute(32, "colspan", esBim ? 6 : 10);
        b.AddAttribute(33, "class", "text-right");
        b.AddContent(34, "Totales");
        b.CloseElement();
        // The footer shows the period's own totals from the server rather than summing the rows on
        // the client.
        Celda(b, "text-right table-primary", p.TotalPatron.ToString("N2", Mx));
        Celda(b, "text-right table-info", p.TotalObrero.ToString("N2", Mx));
        Celda(b, "text-right", p.Total.ToString("N2", Mx));
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Modal body: a native date input bound by hand to PagoFecha, an optional capture-line text
    /// field bound to PagoLinea, and the confirm button.
    /// </summary>
    private void FormularioPago(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col-sm-6 form-group");
        b.OpenComponent<InputLabel>(4);
        b.AddComponentParameter(5, "for", "pg-fecha");
        b.AddComponentParameter(6, "ChildContent", (RenderFragment)(b2 => b2.AddContent(0, "Fecha de pago")));
        b.CloseComponent();
        b.OpenElement(7, "input");
        b.AddAttribute(8, "id", "pg-fecha");
        b.AddAttribute(9, "type", "date");
        b.AddAttribute(10, "class", "form-control form-control-sm");
        // Date inputs exchange values as year-month-day text, so the value is formatted and parsed
        // with "yyyy-MM-dd" under the invariant culture, independent of the es-MX display culture.
        b.AddAttribute(11, "value", BindConverter.FormatValue(PagoFecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        b.AddAttribute(12, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime valor) => PagoFecha = valor, PagoFecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        // Marks onchange as the handler that updates "value", so the renderer keeps the DOM value
        // and PagoFecha in sync between renders.
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "col-sm-6 form-group");
        b.OpenComponent<InputLabel>(15);
        b.AddComponentParameter(16, "for", "pg-linea");
        b.AddComponentParameter(17, "ChildContent", (RenderFragment)(b2 => b2.AddContent(0, "Línea de captura")));
        b.CloseComponent();
        b.OpenComponent<CampoTexto<string>>(18);
        b.AddComponentParameter(19, "id", "pg-linea");
        b.AddComponentParameter(20, "placeholder", "Opcional");
        // Left blank, the reference is still sent as an empty string, not null.
        b.AddComponentParameter(21, "Value", PagoLinea);
        b.AddComponentParameter(22, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => PagoLinea = valor));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();

        b.OpenElement(23, "div");
        b.AddAttribute(24, "class", "text-right");
        b.AddContent(25, BotonAccion("btn btn-primary btn-sm",
            EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmarPago),
            ConIcono("fas fa-check mr-1", "Confirmar")));
        b.CloseElement();
    }

    /// <summary>
    /// Returns one summary card in a responsive column: two cards per row on small screens and four
    /// across from the md breakpoint. The label gets an icon, and the value uses the given
    /// typography level and class.
    /// </summary>
    private static RenderFragment Indicador(string claseTarjeta, string claseEtiqueta, string icono, string etiqueta,
        Typo typo, string claseValor, string valor, RenderFragment? extra = null) => b =>
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "col-6 col-md-3 mb-2");
        b.AddContent(2, Contenedor<Card>(claseTarjeta, Contenedor<CardContenido>("card-body py-2", b2 =>
        {
            b2.AddContent(0, TextoTipo(Typo.body2, claseEtiqueta, ConIcono(icono, etiqueta)));
            b2.AddContent(1, TextoTipo(typo, claseValor, valor));
            if (extra != null)
            {
                b2.AddContent(2, extra);
            }
        })));
        b.CloseElement();
    };

    /// <summary>
    /// Writes a cell straight into the caller's builder rather than returning a fragment, so its
    /// frames share the enclosing row's sequence numbers.
    /// </summary>
    private static void Celda(RenderTreeBuilder b, string clase, string texto)
    {
        b.OpenElement(0, "td");
        b.AddAttribute(1, "class", clase);
        b.AddContent(2, texto);
        b.CloseElement();
    }

    /// <summary>
    /// Wraps content in any component that takes Class and ChildContent parameters; used here for
    /// Card and its header and body parts.
    /// </summary>
    private static RenderFragment Contenedor<TComponente>(string clase, RenderFragment contenido)
        where TComponente : IComponent => b =>
    {
        b.OpenComponent<TComponente>(0);
        b.AddComponentParameter(1, "Class", clase);
        b.AddComponentParameter(2, "ChildContent", contenido);
        b.CloseComponent();
    };

    private static RenderFragment TextoTipo(Typo typo, string? clase, string texto) =>
        TextoTipo(typo, clase, b => b.AddContent(0, texto));

    /// <summary>
    /// When clase is null the Class parameter is left out entirely instead of being passed as null.
    /// </summary>
    private static RenderFragment TextoTipo(Typo typo, string? clase, RenderFragment contenido) => b =>
    {
        b.OpenComponent<Texto>(0);
        b.AddComponentParameter(1, "Typo", typo);
        if (clase != null)
        {
            b.AddComponentParameter(2, "Class", clase);
        }
        b.AddComponentParameter(3, "ChildContent", contenido);
        b.CloseComponent();
    };

    private static RenderFragment IconoFas(string icono) => b =>
    {
        b.OpenComponent<Icono>(0);
        b.AddComponentParameter(1, "Icon", icono);
        b.CloseComponent();
    };

    private static RenderFragment ConIcono(string icono, string texto) => b =>
    {
        b.AddContent(0, IconoFas(icono));
        b.AddContent(1, texto);
    };

    /// <summary>
    /// deshabilitado is nullable so that callers who omit it leave the Boton's Disabled parameter
    /// unset; only the pay button passes a value.
    /// </summary>
    private static RenderFragment BotonAccion(string clase, EventCallback<MouseEventArgs> alPulsar,
        RenderFragment contenido, bool? deshabilitado = null) => b =>
    {
        b.OpenComponent<Boton>(0);
        b.AddComponentParameter(1, "Class", clase);
        b.AddComponentParameter(2, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(3, "onclick", alPulsar);
        if (deshabilitado.HasValue)
        {
            b.AddComponentParameter(4, "Disabled", deshabilitado.Value);
        }
        b.AddComponentParameter(5, "ChildContent", contenido);
        b.CloseComponent();
    };

    /// <summary>
    /// Runs on first load and whenever the route's PeriodoSuaId changes, so moving between periods
    /// reloads the detail.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await Cargar();
    }

    private async Task Cargar()
    {
        // Set before the await so the render Blazor performs while the request is pending shows
        // the spinner.
        Cargando = true;
        var r = await repositorio.Get<PeriodoSuaDetalleDTO>($"api/Sua/periodos/{PeriodoSuaId}");
        if (r.Error)
        {
            // On failure the server's body is shown as the error and Detalle is cleared, which
            // leads to the not-found card.
            await mostrarMensajes.MostrarMensajeError(await r.GetBody());
            Detalle = null;
        }
        else
        {
            Detalle = r.Response;
        }
        Cargando = false;
        StateHasChanged();
    }

    private async Task Recalcular()
    {
        // Posts an empty body; the server returns the recalculated detail. On error the existing
        // Detalle is kept, so the page stays as it was.
        var r = await repositorio.Post<object, PeriodoSuaDetalleDTO>(
            $"api/Sua/periodos/{PeriodoSuaId}/calcular", new { });
        if (r.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await r.GetBody());
            return;
        }
        Detalle = r.Response;
        StateHasChanged();
    }

    /// <summary>
    /// Resets the form to today's date and an empty reference each time the modal opens, so values
    /// from an earlier attempt don't carry over.
    /// </summary>
    private void AbrirPago()
    {
        PagoFecha = DateTime.Today;
        PagoLinea = "";
        VerPago = true;
    }

    private async Task ConfirmarPago()
    {
        var dto = new MarcarPagadoPeriodoDTO
        {
            PeriodoSuaId = PeriodoSuaId,
            FechaPago = PagoFecha,
            LineaCaptura = PagoLinea
        };
        // On failure the modal stays open with the entered values. On success it closes and Cargar
        // reloads the period, which brings the new state and payment date into the header.
        var r = await repositorio.Put<MarcarPagadoPeriodoDTO>("api/Sua/periodos/pagar", dto);
        if (r.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await r.GetBody());
            return;
        }
        VerPago = false;
        await Cargar();
    }
}
