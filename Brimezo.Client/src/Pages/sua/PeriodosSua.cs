/*
 * Builds an admin page by hand with RenderTreeBuilder, listing contribution periods for a chosen
 * employer registration and year, with a modal form to create a new period. OnInitializedAsync
 * loads the employer registrations first, then calls Cargar, which fetches the periods that match
 * the two filters and re-renders. Changing either filter calls Cargar again. Nuevo fills Nuevo_
 * and opens the modal. Crear posts it, asks the server to calculate the new period and opens its
 * detail page. The row menu can recalculate a period, open its detail, or delete an unpaid one and
 * reload the list.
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
using Brimezo.Client.BrimezoBlazor.Componentes.Desplegable;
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
[Route("/periodos-sua")]
public class PeriodosSua : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; }
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    [Inject] private IRepositorio repositorio { get; set; }

    private List<RegistroPatronalDTO> Registros = new();
    private List<PeriodoSuaDTO> Periodos = new();
    /// <summary>
    /// Starts true so the first render shows the spinner until the first Cargar finishes.
    /// </summary>
    private bool Cargando = true;
    /// <summary>
    /// Holds a registration Guid as text. An empty string means every registration, and Cargar then
    /// leaves the registroPatronalId parameter out of the URL.
    /// </summary>
    private string FiltroRegistro = "";
    private int FiltroAnio = DateTime.Today.Year;
    private bool VerModal;
    /// <summary>
    /// Stays null until Nuevo runs. RenderFormulario draws nothing while it is null, so the modal
    /// can always be in the tree.
    /// </summary>
    private GuardarPeriodoDTO Nuevo_;

    private static readonly CultureInfo Mx = new CultureInfo("es-MX");
    /// <summary>
    /// Index 0 is an empty string, so a month number indexes the array directly: Meses[3] is
    /// "Marzo".
    /// </summary>
    private static readonly string[] Meses = { "", "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio", "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre" };
    /// <summary>
    /// Indexed the same way as Meses, from 1 to 6: Bimestres[2] is "Mar-Abr".
    /// </summary>
    private static readonly string[] Bimestres = { "", "Ene-Feb", "Mar-Abr", "May-Jun", "Jul-Ago", "Sep-Oct", "Nov-Dic" };

    /// <summary>
    /// Always emits both the card and the modal. The modal is shown or hidden only through
    /// EsVisible, so changing VerModal and re-rendering toggles it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardCabecera>(0);
            card.AddComponentParameter(1, "Class", "card-header pb-2");
            card.AddComponentParameter(2, "ChildContent", (RenderFragment)RenderCabecera);
            card.CloseComponent();
            card.OpenComponent<CardContenido>(3);
            card.AddComponentParameter(4, "Class", "card-body p-0");
            card.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderContenido);
            card.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ModalContent>(3);
        builder.AddComponentParameter(4, "EsVisible", VerModal);
        builder.AddComponentParameter(5, "Titulo", "Nuevo periodo SUA");
        builder.AddComponentParameter(6, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        // Invoking an EventCallback re-renders this component, so the modal disappears once
        // VerModal is false.
        builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create<bool>(this, () => { VerModal = false; }));
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderFormulario);
        builder.CloseComponent();
    }

    private void RenderCabecera(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        // The helpers use consecutive sequence numbers from the one they are given. RenderTexto
        // takes four (seq to seq+3), which is why these two calls start at 4 and 8.
        RenderTexto(b, 4, Typo.h5, "mb-0", "Periodos SUA");
        RenderTexto(b, 8, Typo.body2, "fs--1 text-500 mb-0",
            "Cálculo de cuotas obrero-patronales: mensual (EyM, IV, RT, Guarderías) y bimestral (Retiro, Cesantía y Vejez, INFONAVIT).");
        b.CloseElement();
        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "col-auto");
        // RenderBoton can use seq to seq+5, so the next button starts six numbers later, at 20.
        RenderBoton(b, 14, "btn btn-falcon-default btn-sm mr-2", "fas fa-building mr-1", "Registros patronales",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/registros-patronales")));
        RenderBoton(b, 20, "btn btn-primary btn-sm", "fas fa-plus mr-1", "Nuevo periodo",
            EventCallback.Factory.Create<MouseEventArgs>(this, Nuevo), Registros.Count == 0);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(26, "div");
        b.AddAttribute(27, "class", "form-row align-items-end mt-2");
        b.OpenElement(28, "div");
        b.AddAttribute(29, "class", "col-6 col-md-4 form-group mb-0");
        RenderEtiqueta(b, 30, "f-reg", "Registro patronal");
        b.OpenElement(33, "select");
        b.AddAttribute(34, "id", "f-reg");
        b.AddAttribute(35, "class", "form-control form-control-sm");
        // This is a hand-written two-way bind. The value is formatted into the select, the binder
        // parses the new value and reloads, and SetUpdatesAttributeName tells the renderer the
        // element changes its own value.
        b.AddAttribute(36, "value", BindConverter.FormatValue(FiltroRegistro));
        b.AddAttribute(37, "onchange", EventCallback.Factory.CreateBinder(this, async (string valor) =>
        {
            FiltroRegistro = valor;
            await Cargar();
        }, FiltroRegistro));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(38, "option");
        b.AddAttribute(39, "value");
        b.AddContent(40, "Todos");
        b.CloseElement();
        RenderOpcionesRegistro(b, 41);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(44, "div");
        b.AddAttribute(45, "class", "col-6 col-md-2 form-group mb-0");
        RenderEtiqueta(b, 46, "f-anio", "Año");
        b.OpenElement(49, "input");
        b.AddAttribute(50, "id", "f-anio");
        b.AddAttribute(51, "type", "number");
        b.AddAttribute(52, "class", "form-control form-control-sm");
        // The invariant culture keeps the year free of digit grouping both when it is shown and
        // when it is parsed back.
        b.AddAttribute(53, "value", BindConverter.FormatValue(FiltroAnio, CultureInfo.InvariantCulture));
        b.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, async (int valor) =>
        {
            FiltroAnio = valor;
            await Cargar();
        }, FiltroAnio, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderContenido(RenderTreeBuilder b)
    {
        // While loading, only the spinner is rendered. The early return skips both the empty
        // message and the table.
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

        if (Periodos.Count == 0)
        {
            b.OpenElement(4, "div");
            b.AddAttribute(5, "class", "text-center py-5");
            RenderIcono(b, 6, "fas fa-calendar-alt fs-4 text-300 mb-3");
            RenderTexto(b, 8, Typo.h5, "mb-2", "Sin periodos");
            // With no registrations, the message asks for one to be captured first, because
            // periods cannot be created without one.
            RenderTexto(b, 12, Typo.body2, "text-500 mb-0", Registros.Count == 0
                ? "Primero captura un registro patronal."
                : "Crea un periodo mensual o bimestral para calcular las cuotas.");
            b.CloseElement();
            return;
        }

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "table-responsive");
        b.OpenElement(18, "table");
        b.AddAttribute(19, "class", "table table-sm table-hover align-middle mb-0");
        // The header never changes, so it is added as one static markup block instead of element
        // by element.
        b.AddMarkupContent(20,
            "<thead class=\"thead-dark\"><tr><th>Periodo</th><th>Registro</th><th class=\"text-center\">Tipo</th>" +
            "<th class=\"text-center\">Días</th><th class=\"text-nowrap\">Límite pago</th><th class=\"text-center\">Emp.</th>" +
            "<th class=\"text-right\">Patrón</th><th class=\"text-right\">Obrero</th><th class=\"text-right\">Total</th>" +
            "<th class=\"text-center\">Estatus</th><th></th></tr></thead>");
        b.OpenElement(21, "tbody");
        foreach (var p in Periodos)
            RenderFila(b, p);
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderFila(RenderTreeBuilder b, PeriodoSuaDTO p)
    {
        b.OpenElement(30, "tr");
        b.AddAttribute(31, "style", "cursor:pointer");
        // The closure captures p, so a click on any cell opens that period's detail.
        b.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(p)));
        RenderCelda(b, 33, "fs--1 font-weight-bold text-nowrap", p.Descripcion);
        RenderCelda(b, 36, "fs--1", p.RegistroPatronalNombre);
        RenderCelda(b, 39, "text-center fs--1", p.Tipo == TipoPeriodoSua.Bimestral ? "Bimestral" : "Mensual");
        RenderCelda(b, 42, "text-center fs--1", p.DiasDelPeriodo);
        // No culture is passed, so the month abbreviation follows the current culture, unlike the
        // amounts, which use es-MX.
        RenderCelda(b, 45, "fs--1 text-nowrap", p.FechaLimitePago.ToString("dd-MMM-yyyy"));
        RenderCelda(b, 48, "text-center fs--1", p.TotalEmpleados);
        // "C2" with the es-MX culture formats the amount as currency with two decimals.
        RenderCelda(b, 51, "text-right fs--1", p.TotalPatron.ToString("C2", Mx));
        RenderCelda(b, 54, "text-right fs--1", p.TotalObrero.ToString("C2", Mx));

        b.OpenElement(57, "td");
        b.AddAttribute(58, "class", "text-right fs--1");
        b.OpenElement(59, "strong");
        b.AddContent(60, p.Total.ToString("C2", Mx));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(61, "td");
        b.AddAttribute(62, "class", "text-center");
        // Every state other than Calculado or Pagado, including Abierto itself, falls to the
        // default chip.
        switch (p.Estado)
        {
            case EstadoPeriodoSua.Calculado:
                RenderChip(b, 63, "badge badge-pill badge-soft-primary fs--2", "Calculado");
                break;
            case EstadoPeriodoSua.Pagado:
                RenderChip(b, 66, "badge badge-pill badge-soft-success fs--2", "Pagado");
                break;
            default:
                RenderChip(b, 69, "badge badge-pill badge-soft-warning fs--2", "Abierto");
                break;
        }
        b.CloseElement();

        b.OpenElement(72, "td");
        b.AddAttribute(73, "class", "text-right");
        // Stops the click from reaching the row's onclick. Without this, using the menu would also
        // navigate to the detail page.
        b.AddEventStopPropagationAttribute(74, "onclick", true);
        b.OpenComponent<Desplegable<string>>(75);
        b.AddComponentParameter(76, "Class", "btn btn-link text-600 btn-sm btn-reveal p-0");
        b.AddComponentParameter(77, "ClassDropdown", "dropdown text-sans-serif");
        b.AddComponentParameter(78, "ClassDropdownMenu", "dropdown-menu dropdown-menu-right border py-0");
        b.AddComponentParameter(79, "InitialTip", (RenderFragment)(c => RenderIcono(c, 0, "fas fa-ellipsis-h fs--1")));
        b.AddComponentParameter(80, "ChildContent", (RenderFragment)(c =>
        {
            RenderEnlace(c, 0, EventCallback.Factory.Create<MouseEventArgs>(this, () => VerDetalle(p)), "Ver detalle");
            // The link runs Calcular for every state. Only its label changes, to "Calcular" when
            // the period is still Abierto.
            RenderEnlace(c, 3, EventCallback.Factory.Create<MouseEventArgs>(this, () => Calcular(p)),
                p.Estado == EstadoPeriodoSua.Abierto ? "Calcular" : "Recalcular");
            // The delete link is not rendered for paid periods, so they cannot be deleted from
            // this page.
            if (p.Estado != EstadoPeriodoSua.Pagado)
                RenderEnlace(c, 6, EventCallback.Factory.Create<MouseEventArgs>(this, () => Eliminar(p)), "Eliminar");
        }));
        b.CloseComponent();
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderFormulario(RenderTreeBuilder b)
    {
        // Guards against the first renders, before Nuevo has created the object the form binds to.
        if (Nuevo_ == null) return;

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col-12 form-group");
        RenderEtiqueta(b, 4, "np-reg", "Registro patronal");
        b.OpenElement(7, "select");
        b.AddAttribute(8, "id", "np-reg");
        b.AddAttribute(9, "class", "form-control form-control-sm");
        // The select's options carry registration Guids as values, so the binder parses the chosen
        // text back into a Guid.
        b.AddAttribute(10, "value", BindConverter.FormatValue(Nuevo_.RegistroPatronalId));
        b.AddAttribute(11, "onchange", EventCallback.Factory.CreateBinder(this, (Guid valor) => { Nuevo_.RegistroPatronalId = valor; }, Nuevo_.RegistroPatronalId));
        b.SetUpdatesAttributeName("value");
        RenderOpcionesRegistro(b, 12);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(15, "div");
        b.AddAttribute(16, "class", "col-sm-4 form-group");
        RenderEtiqueta(b, 17, "np-tipo", "Tipo");
        b.OpenElement(20, "select");
        b.AddAttribute(21, "id", "np-tipo");
        b.AddAttribute(22, "class", "form-control form-control-sm");
        b.AddAttribute(23, "value", BindConverter.FormatValue(Nuevo_.Tipo));
        // After a type change, AjustarMes pulls a month above 6 into the 1 to 6 range of the
        // bimester options.
        b.AddAttribute(24, "onchange", EventCallback.Factory.CreateBinder(this, (TipoPeriodoSua valor) =>
        {
            Nuevo_.Tipo = valor;
            AjustarMes();
        }, Nuevo_.Tipo));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(25, "option");
        b.AddAttribute(26, "value", TipoPeriodoSua.Mensual);
        b.AddContent(27, "Mensual (IMSS)");
        b.CloseElement();
        b.OpenElement(28, "option");
        b.AddAttribute(29, "value", TipoPeriodoSua.Bimestral);
        b.AddContent(30, "Bimestral (RCV/INFONAVIT)");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(31, "div");
        b.AddAttribute(32, "class", "col-sm-4 form-group");
        RenderEtiqueta(b, 33, "np-anio", "Año");
        b.OpenElement(36, "input");
        b.AddAttribute(37, "id", "np-anio");
        b.AddAttribute(38, "type", "number");
        b.AddAttribute(39, "class", "form-control form-control-sm");
        b.AddAttribute(40, "value", BindConverter.FormatValue(Nuevo_.Anio, CultureInfo.InvariantCulture));
        b.AddAttribute(41, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { Nuevo_.Anio = valor; }, Nuevo_.Anio, CultureInfo.InvariantCulture));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(42, "div");
        b.AddAttribute(43, "class", "col-sm-4 form-group");
        // The same field Mes holds a month (1 to 12) or a bimester number (1 to 6), depending on
        // Tipo, and the label follows.
        RenderEtiqueta(b, 44, "np-mes", Nuevo_.Tipo == TipoPeriodoSua.Bimestral ? "Bimestre" : "Mes");
        b.OpenElement(47, "select");
        b.AddAttribute(48, "id", "np-mes");
        b.AddAttribute(49, "class", "form-control form-control-sm");
        b.AddAttribute(50, "value", BindConverter.FormatValue(Nuevo_.Mes));
        b.AddAttribute(51, "onchange", EventCallback.Factory.CreateBinder(this, (int valor) => { Nuevo_.Mes = valor; }, Nuevo_.Mes));
        b.SetUpdatesAttributeName("value");
        if (Nuevo_.Tipo == TipoPeriodoSua.Bimestral)
        {
            // Loop iterations reuse the same sequence numbers, as Blazor expects inside loops. The
            // option text pairs the number with its Bimestres entry, for example "2 — Mar-Abr".
            for (int i = 1; i <= 6; i++)
            {
                b.OpenElement(52, "option");
                b.AddAttribute(53, "value", i);
                b.AddContent(54, $"{i} — {Bimestres[i]}");
                b.CloseElement();
            }
        }
        else
        {
            for (int i = 1; i <= 12; i++)
            {
                b.OpenElement(55, "option");
                b.AddAttribute(56, "value", i);
                b.AddContent(57, Meses[i]);
                b.CloseElement();
            }
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(58, "div");
        b.AddAttribute(59, "class", "text-right");
        RenderBoton(b, 60, "btn btn-primary btn-sm", "fas fa-check mr-1", "Crear",
            EventCallback.Factory.Create<MouseEventArgs>(this, Crear));
        b.CloseElement();
    }

    /// <summary>
    /// Used by both the filter select and the modal form. Each option uses seq to seq+2, so callers
    /// leave room for three numbers.
    /// </summary>
    private void RenderOpcionesRegistro(RenderTreeBuilder b, int seq)
    {
        foreach (var registro in Registros)
        {
            b.OpenElement(seq, "option");
            b.AddAttribute(seq + 1, "value", registro.RegistroPatronalId);
            b.AddContent(seq + 2, $"{registro.Registro} — {registro.RazonSocial}");
            b.CloseElement();
        }
    }

    /// <summary>
    /// contenido is an object, so strings and numbers such as DiasDelPeriodo or TotalEmpleados are
    /// all added as text content.
    /// </summary>
    private static void RenderCelda(RenderTreeBuilder b, int seq, string clase, object contenido)
    {
        b.OpenElement(seq, "td");
        b.AddAttribute(seq + 1, "class", clase);
        b.AddContent(seq + 2, contenido);
        b.CloseElement();
    }

    private static void RenderTexto(RenderTreeBuilder b, int seq, Typo typo, string clase, string texto)
    {
        b.OpenComponent<Texto>(seq);
        b.AddComponentParameter(seq + 1, "Typo", typo);
        b.AddComponentParameter(seq + 2, "Class", clase);
        b.AddComponentParameter(seq + 3, "ChildContent", (RenderFragment)(c => c.AddContent(0, texto)));
        b.CloseComponent();
    }

    private static void RenderIcono(RenderTreeBuilder b, int seq, string icono)
    {
        b.OpenComponent<Icono>(seq);
        b.AddComponentParameter(seq + 1, "Icon", icono);
        b.CloseComponent();
    }

    private static void RenderEtiqueta(RenderTreeBuilder b, int seq, string para, string texto)
    {
        b.OpenComponent<InputLabel>(seq);
        b.AddComponentParameter(seq + 1, "for", para);
        b.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, texto)));
        b.CloseComponent();
    }

    private static void RenderChip(RenderTreeBuilder b, int seq, string clase, string texto)
    {
        b.OpenComponent<Chips>(seq);
        b.AddComponentParameter(seq + 1, "Class", clase);
        b.AddComponentParameter(seq + 2, "Text", texto);
        b.CloseComponent();
    }

    private static void RenderEnlace(RenderTreeBuilder b, int seq, EventCallback<MouseEventArgs> onclick, string texto)
    {
        b.OpenComponent<DesplegableLink>(seq);
        b.AddComponentParameter(seq + 1, "onclick", onclick);
        b.AddComponentParameter(seq + 2, "ChildContent", (RenderFragment)(c => c.AddContent(0, texto)));
        b.CloseComponent();
    }

    /// <summary>
    /// When deshabilitado is null, Disabled is not passed at all and the Boton component keeps its
    /// own default.
    /// </summary>
    private static void RenderBoton(RenderTreeBuilder b, int seq, string clase, string icono, string texto,
        EventCallback<MouseEventArgs> onclick, bool? deshabilitado = null)
    {
        b.OpenComponent<Boton>(seq);
        b.AddComponentParameter(seq + 1, "Class", clase);
        // The type is set to Button, so a click never submits an enclosing form.
        b.AddComponentParameter(seq + 2, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(seq + 3, "onclick", onclick);
        if (deshabilitado.HasValue) b.AddComponentParameter(seq + 4, "Disabled", deshabilitado.Value);
        b.AddComponentParameter(seq + 5, "ChildContent", (RenderFragment)(c =>
        {
            RenderIcono(c, 0, icono);
            c.AddContent(2, texto);
        }));
        b.CloseComponent();
    }

    /// <summary>
    /// The query parameter is applied before the first load, so a link carrying RegistroPatronalId
    /// opens already filtered. Registrations are loaded before Cargar, so the filter options and
    /// the Nuevo button's state are ready when the periods arrive.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        if (!string.IsNullOrEmpty(RegistroPatronalId)) FiltroRegistro = RegistroPatronalId;
        var regResp = await repositorio.Get<List<RegistroPatronalDTO>>("api/Sua/registros-patronales");
        // If the request fails, Registros keeps its empty list and no error message is shown.
        if (!regResp.Error) Registros = regResp.Response ?? new();
        await Cargar();
    }

    /// <summary>
    /// Filled from the query string key with the same name, and already set by the time
    /// OnInitializedAsync runs.
    /// </summary>
    [SupplyParameterFromQuery]
    public string RegistroPatronalId { get; set; }

    /// <summary>
    /// Builds the URL from the current filters. For example, with FiltroRegistro empty only anio is
    /// sent, and with a registration selected "&amp;registroPatronalId=&lt;guid&gt;" is appended.
    /// StateHasChanged is needed because Cargar runs at the end of init and after events, when the
    /// new list must be drawn without waiting for another render trigger.
    /// </summary>
    private async Task Cargar()
    {
        Cargando = true;
        var url = $"api/Sua/periodos?anio={FiltroAnio}";
        if (!string.IsNullOrEmpty(FiltroRegistro)) url += $"&registroPatronalId={FiltroRegistro}";
        var resp = await repositorio.Get<List<PeriodoSuaDTO>>(url);
        // On error, the server body is shown and Periodos keeps the list it had before.
        if (resp.Error) await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
        else Periodos = resp.Response ?? new();
        Cargando = false;
        StateHasChanged();
    }

    /// <summary>
    /// The registration comes from the filter when one is set. Otherwise it is the first loaded
    /// registration, or Guid.Empty when there are none. Guid.Empty is what Crear rejects.
    /// </summary>
    private void Nuevo()
    {
        Nuevo_ = new GuardarPeriodoDTO
        {
            RegistroPatronalId = string.IsNullOrEmpty(FiltroRegistro)
                ? Registros.FirstOrDefault()?.RegistroPatronalId ?? Guid.Empty
                : Guid.Parse(FiltroRegistro),
            Anio = FiltroAnio,
            Mes = DateTime.Today.Month,
            Tipo = TipoPeriodoSua.Mensual
        };
        VerModal = true;
    }

    /// <summary>
    /// Turns a month above 6 into its bimester: 9 becomes (9 + 1) / 2 = 5, 7 becomes 4 and 12
    /// becomes 6, using integer division. Values from 1 to 6 are left as they are.
    /// </summary>
    private void AjustarMes()
    {
        if (Nuevo_.Tipo == TipoPeriodoSua.Bimestral && Nuevo_.Mes > 6)
            Nuevo_.Mes = (Nuevo_.Mes + 1) / 2;
    }

    private async Task Crear()
    {
        // Stops before any request when no registration is chosen, which can only happen when no
        // registrations were loaded.
        if (Nuevo_.RegistroPatronalId == Guid.Empty) { await mostrarMensajes.MostrarMensajeError("Selecciona el registro patronal"); return; }
        // On success, the response is the new period's Guid, which is used for both the
        // calculation call and the navigation.
        var resp = await repositorio.Post<GuardarPeriodoDTO, Guid>("api/Sua/periodos", Nuevo_);
        if (resp.Error) { await mostrarMensajes.MostrarMensajeError(await resp.GetBody()); return; }
        // The modal is closed only after the create call succeeds. On error, it stays open with
        // the entered values.
        VerModal = false;
        // Asks the server to calculate the new period right away, with an empty object as the
        // body. The page then navigates to the detail page whatever this call returns.
        await repositorio.Post<object, PeriodoSuaDetalleDTO>($"api/Sua/periodos/{resp.Response}/calcular", new { });
        navigationManager.NavigateTo($"/periodo-sua/{resp.Response}");
    }

    /// <summary>
    /// Navigates by the period's id, the same detail route used after creating or calculating a
    /// period.
    /// </summary>
    private void VerDetalle(PeriodoSuaDTO p) => navigationManager.NavigateTo($"/periodo-sua/{p.PeriodoSuaId}");

    /// <summary>
    /// Posts the calculate request for an existing period. On success the page moves to its detail.
    /// On error the message is shown and the list stays as it is.
    /// </summary>
    private async Task Calcular(PeriodoSuaDTO p)
    {
        var resp = await repositorio.Post<object, PeriodoSuaDetalleDTO>($"api/Sua/periodos/{p.PeriodoSuaId}/calcular", new { });
        if (resp.Error) { await mostrarMensajes.MostrarMensajeError(await resp.GetBody()); return; }
        navigationManager.NavigateTo($"/periodo-sua/{p.PeriodoSuaId}");
    }

    /// <summary>
    /// Sends the delete request and, on success, reloads the list with the current filters so the
    /// removed row disappears. On error, the server body is shown and the list is left unchanged.
    /// </summary>
    private async Task Eliminar(PeriodoSuaDTO p)
    {
        var resp = await repositorio.Delete($"api/Sua/periodos/{p.PeriodoSuaId}");
        if (resp.Error) { await mostrarMensajes.MostrarMensajeError(await resp.GetBody()); return; }
        await Cargar();
    }
}
