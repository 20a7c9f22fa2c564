/*
 * Renders an administrator page listing each company's bank accounts, with forms to create or edit
 * an account and a dialog to change its status. CargarEmpresas loads the full company-and-account
 * list once on initialization and again after every successful save. Every counter, currency
 * position and table is recomputed on each render from that list and three filter strings. The
 * editor modal is filled by AbrirNueva or AbrirEditar, which build Formulario and then fetch
 * per-company catalogs; Guardar sends it. The status dialog is opened by AbrirCambioEstado and
 * sent by ConfirmarCambioEstado. The render tree is built by hand, and helpers wrap their output
 * in regions so each can use its own fixed sequence numbers.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentasbancarias;

/// <summary>
/// Only users in the admin role can reach this component; the three Route attributes map three
/// different URLs to the same page.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/indice-cuentasbancarias")]
[Route("/cuentas-bancarias-empresas")]
[Route("/indice-bancos")]
public class IndiceCuentasBancarias : ComponentBase
{
    /// <summary>
    /// Shows error and success messages; every failed repository call passes its response body here
    /// instead of throwing.
    /// </summary>
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
    /// <summary>
    /// Performs every HTTP call against the api/CuentasBancarias/administracion endpoints; each
    /// response is checked through Error, Response and GetBody.
    /// </summary>
    [Inject] private IRepositorio repositorio { get; set; }

    /// <summary>
    /// Starts true so the first render, which runs before OnInitializedAsync completes, shows the
    /// spinner instead of zeroed counters; CargarEmpresas raises it again on every reload.
    /// </summary>
    private bool Cargando = true;
    /// <summary>
    /// True while CargarCatalogos waits. RenderEditor then shows only a spinner, and the editor's
    /// confirm button stays disabled so a form without catalogs cannot be submitted.
    /// </summary>
    private bool CargandoCatalogos;
    /// <summary>
    /// True while Guardar waits on the server; it disables both editor footer buttons and changes
    /// the confirm label to "Guardando...".
    /// </summary>
    private bool Guardando;
    /// <summary>
    /// Plays the same role as Guardando for the status dialog, disabling its buttons while the
    /// status POST is pending.
    /// </summary>
    private bool GuardandoEstado;
    /// <summary>
    /// Passed as EsVisible to the editor modal; the modal is always in the tree, and this flag only
    /// decides whether it shows.
    /// </summary>
    private bool MostrarEditor;
    /// <summary>
    /// Passed as EsVisible to the status dialog; AbrirCambioEstado sets it and CerrarCambioEstado
    /// clears it.
    /// </summary>
    private bool MostrarCambioEstado;

    /// <summary>
    /// The whole dataset shown by the page. CargarEmpresas replaces it and never leaves a company's
    /// Cuentas null, so later code calls Count and Any on Cuentas without checks.
    /// </summary>
    private List<CuentaBancariaEmpresaDTO> Empresas { get; set; } = new();
    /// <summary>
    /// Editor state that the bound inputs write into directly. AbrirNueva, AbrirEditar and
    /// CerrarEditor each replace it with a new instance, so no value carries over between openings.
    /// </summary>
    private GuardarCuentaBancariaDTO Formulario = new();
    /// <summary>
    /// Banks, currencies and ledger accounts for the company being edited. It is emptied when the
    /// editor closes, so the next company never briefly shows the previous company's options.
    /// </summary>
    private CuentaBancariaCatalogosDTO Catalogos = new();
    /// <summary>
    /// The target state chosen by the row button. It drives the dialog title, the value posted and
    /// the success message.
    /// </summary>
    private EstadoCuentaBancaria NuevoEstado;
    /// <summary>
    /// The company whose account is being created or edited; only its name is displayed, and
    /// CerrarEditor sets it back to null.
    /// </summary>
    private CuentaBancariaEmpresaDTO EmpresaEditor;
    /// <summary>
    /// The company and account targeted by the status dialog; both are null whenever the dialog is
    /// closed.
    /// </summary>
    private CuentaBancariaEmpresaDTO EmpresaCambioEstado;
    private CuentaBancariaResumenDTO CuentaCambioEstado;
    /// <summary>
    /// Empty means all companies; otherwise it holds the selected option's value and is compared as
    /// a string with InquilinoId.ToString().
    /// </summary>
    private string FiltroEmpresa = string.Empty;
    /// <summary>
    /// Empty means every state. Any text that Enum.TryParse cannot read as an EstadoCuentaBancaria
    /// also leaves the state unfiltered.
    /// </summary>
    private string FiltroEstado = string.Empty;
    /// <summary>
    /// Free-text search, updated on every keystroke. CuentasVisibles trims it before matching.
    /// </summary>
    private string Busqueda = string.Empty;
    /// <summary>
    /// Reason text for a status change; it is cleared each time the dialog opens or closes, so an
    /// old reason is never resent.
    /// </summary>
    private string ComentarioCambioEstado = string.Empty;

    /// <summary>
    /// Column headers in the same order as the cells emitted by RenderFilaCuenta. A null class
    /// yields no class attribute, because Blazor omits attributes whose value is null.
    /// </summary>
    private static readonly (string Texto, string Clase)[] EncabezadosTabla =
    {
        ("Cuenta", null),
        ("Banco y moneda", null),
        ("Posición", "text-right"),
        ("Propósito", null),
        ("Cuenta contable", null),
        ("Estado", null),
        ("Última conciliación", null),
        ("Acciones", "text-right")
    };

    /// <summary>
    /// A form carrying an account id is an edit. This picks the editor title, and Guardar applies
    /// the same test to choose between PUT and POST.
    /// </summary>
    private bool Editando => Formulario.CuentasBancariasId.HasValue;
    /// <summary>
    /// Applies only the company filter. The status filter and the search do not affect the counters
    /// and currency positions, so those keep describing every account of the selected companies
    /// while the tables below are narrowed.
    /// </summary>
    private IEnumerable<CuentaBancariaResumenDTO> CuentasParaIndicadores =>
        Empresas.Where(x => string.IsNullOrWhiteSpace(FiltroEmpresa) || x.InquilinoId.ToString() == FiltroEmpresa)
            .SelectMany(x => x.Cuentas);
    /// <summary>
    /// Counts are taken over CuentasParaIndicadores, which is re-enumerated on every access, so
    /// each render recomputes them from the current filter.
    /// </summary>
    private int CuentasActivas => CuentasParaIndicadores.Count(x => x.Estado == EstadoCuentaBancaria.Activa);
    private int CuentasCongeladas => CuentasParaIndicadores.Count(x => x.Estado == EstadoCuentaBancaria.Congelada);
    private int CuentasCerradas => CuentasParaIndicadores.Count(x => x.Estado == EstadoCuentaBancaria.Cerrada);
    /// <summary>
    /// Closed accounts are left out of the pending total, while frozen accounts still contribute.
    /// For example, active 3 plus frozen 2 plus closed 5 gives 5.
    /// </summary>
    private int MovimientosPendientes => CuentasParaIndicadores.Where(x => x.Estado != EstadoCuentaBancaria.Cerrada)
        .Sum(x => x.MovimientosPendientes);
    /// <summary>
    /// An account is overdue when it is active, takes part in reconciliation, and has either no
    /// reconciliation date or a date more than 30 days old. If today is the 31st, a cut on the 1st
    /// is exactly 30 days back and is not overdue, while one on the 30th of the previous month is.
    /// </summary>
    private int CuentasAtrasadas => CuentasParaIndicadores.Count(x =>
        x.Estado == EstadoCuentaBancaria.Activa
        && x.ConciliarConBanco
        && (!x.FechaUltimaConciliacion.HasValue || x.FechaUltimaConciliacion.Value.Date < DateTime.Today.AddDays(-30)));
    /// <summary>
    /// Groups only active accounts by currency code, with blank codes grouped as "Sin moneda", and
    /// orders the groups by code. For example, two active MXN accounts with balances 100.50 and 200
    /// produce one MXN position with Saldo 300.50 and Cuentas 2. A new list is built on every
    /// access.
    /// </summary>
    private List<PosicionMoneda> PosicionesPorMoneda => CuentasParaIndicadores
        .Where(x => x.Estado == EstadoCuentaBancaria.Activa)
        .GroupBy(x => string.IsNullOrWhiteSpace(x.Moneda) ? "Sin moneda" : x.Moneda)
        .OrderBy(x => x.Key)
        .Select(x => new PosicionMoneda
        {
            Moneda = x.Key,
            Saldo = x.Sum(c => c.SaldoCalculado),
            Cuentas = x.Count(),
            Pendientes = x.Sum(c => c.MovimientosPendientes)
        })
        .ToList();

    /// <summary>
    /// One card of the currency strip: the summed computed balance, the number of active accounts
    /// and their pending movements for a single currency.
    /// </summary>
    private sealed class PosicionMoneda
    {
        public string Moneda { get; set; }
        public decimal Saldo { get; set; }
        public int Cuentas { get; set; }
        public int Pendientes { get; set; }
    }

    /// <summary>
    /// The fallback title only appears for a state value outside the three named ones.
    /// </summary>
    private string TituloCambioEstado => NuevoEstado switch
    {
        EstadoCuentaBancaria.Activa => "Reactivar cuenta bancaria",
        EstadoCuentaBancaria.Congelada => "Congelar cuenta bancaria",
        EstadoCuentaBancaria.Cerrada => "Cerrar cuenta bancaria",
        _ => "Cambiar estado"
    };
    /// <summary>
    /// Decides which company the header "Nueva cuenta" button targets; when this is null, the
    /// button is not rendered at all.
    /// </summary>
    private CuentaBancariaEmpresaDTO EmpresaSeleccionada
    {
        get
        {
            // An empty or non-Guid filter means "all companies". A target is then implied only
            // when exactly one company exists, so a single-company user still gets the button.
            if (!Guid.TryParse(FiltroEmpresa, out var id))
            {
                return Empresas.Count == 1 ? Empresas[0] : null;
            }

            // A Guid that matches no loaded company yields null, which hides the button.
            return Empresas.FirstOrDefault(x => x.InquilinoId == id);
        }
    }

    /// <summary>
    /// A company is listed if any of its accounts pass the status and search filters, or if it has
    /// no accounts at all and neither filter is set. For example, a company with zero accounts
    /// disappears as soon as anything is typed in the search box.
    /// </summary>
    private IEnumerable<CuentaBancariaEmpresaDTO> EmpresasVisibles => Empresas
        .Where(x => string.IsNullOrWhiteSpace(FiltroEmpresa) || x.InquilinoId.ToString() == FiltroEmpresa)
        .Where(x => CuentasVisibles(x).Any()
            || (!x.Cuentas.Any() && string.IsNullOrWhiteSpace(Busqueda) && string.IsNullOrWhiteSpace(FiltroEstado)));

    /// <summary>
    /// The page builds its tree by hand. Both modals are always emitted after the main card, and
    /// their EsVisible flags decide whether they show.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)RenderTarjetaPrincipal);
        builder.CloseComponent();

        builder.OpenComponent<ModalContent>(3);
        builder.AddComponentParameter(4, "EsVisible", MostrarEditor);
        // The editor title follows Editando, so the same modal serves both creating and editing.
        builder.AddComponentParameter(5, "Titulo", Editando ? "Editar cuenta bancaria" : "Nueva cuenta bancaria");
        builder.AddComponentParameter(6, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        // Closing the modal from its own chrome takes the same path as Cancel, discarding
        // Formulario and Catalogos.
        builder.AddComponentParameter(7, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarEditor));
        builder.AddAttribute(8, "ChildContent", (RenderFragment)RenderEditor);
        // In the editor footer, Cancel is disabled only while saving, and confirm is also disabled
        // while catalogs load. Both flags are read when the footer renders, so they follow each
        // state change.
        builder.AddAttribute(9, "ModalPie", (RenderFragment)(pie => RenderPie(pie, Guardando, CerrarEditor,
            Guardando || CargandoCatalogos, Guardar, Guardando ? "Guardando..." : "Guardar cuenta")));
        builder.CloseComponent();

        builder.OpenComponent<ModalContent>(10);
        builder.AddComponentParameter(11, "EsVisible", MostrarCambioEstado);
        builder.AddComponentParameter(12, "Titulo", TituloCambioEstado);
        builder.AddComponentParameter(13, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        builder.AddComponentParameter(14, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarCambioEstado));
        builder.AddAttribute(15, "ChildContent", (RenderFragment)RenderCambioEstado);
        // The status footer disables both buttons with the same flag, because this dialog loads no
        // catalogs.
        builder.AddAttribute(16, "ModalPie", (RenderFragment)(pie => RenderPie(pie, GuardandoEstado, CerrarCambioEstado,
            GuardandoEstado, ConfirmarCambioEstado, GuardandoEstado ? "Guardando..." : "Confirmar")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Splits the main card into header and body; each part renders from its own method so it gets
    /// its own sequence numbering.
    /// </summary>
    private void RenderTarjetaPrincipal(RenderTreeBuilder b)
    {
        b.OpenComponent<CardCabecera>(0);
        b.AddComponentParameter(1, "Class", "card-header");
        b.AddAttribute(2, "ChildContent", (RenderFragment)RenderEncabezado);
        b.CloseComponent();
        b.OpenComponent<CardContenido>(3);
        b.AddComponentParameter(4, "Class", "card-body");
        b.AddAttribute(5, "ChildContent", (RenderFragment)RenderCuerpo);
        b.CloseComponent();
    }

    /// <summary>
    /// Title, subtitle, the reconciliation link and, when a target company can be resolved, the
    /// "Nueva cuenta" button.
    /// </summary>
    private void RenderEncabezado(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        b.OpenComponent<Texto>(4);
        b.AddComponentParameter(5, "Typo", Typo.h5);
        b.AddComponentParameter(6, "Class", "mb-1");
        b.AddAttribute(7, "ChildContent", TextoFragmento("Cuentas bancarias por empresa"));
        b.CloseComponent();
        b.OpenComponent<Texto>(8);
        b.AddComponentParameter(9, "Typo", Typo.small);
        b.AddComponentParameter(10, "Class", "text-500 mb-0");
        b.AddAttribute(11, "ChildContent",
            TextoFragmento("Consulta la posición bancaria, pendientes de conciliación y configuración de cada empresa."));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(12, "div");
        b.AddAttribute(13, "class", "col-auto");
        b.OpenComponent<Enlace>(14);
        b.AddComponentParameter(15, "Class", "btn btn-falcon-default btn-sm mr-2");
        // A relative href, resolved against the app's base address rather than against this page's
        // route.
        b.AddComponentParameter(16, "Href", "bancos/conciliacion");
        b.AddAttribute(17, "ChildContent", IconoConTexto("fas fa-balance-scale mr-1", "Conciliar"));
        b.CloseComponent();
        if (EmpresaSeleccionada is not null)
        {
            b.OpenComponent<Boton>(18);
            b.AddComponentParameter(19, "Class", "btn btn-primary btn-sm");
            b.AddComponentParameter(20, "ButtonType", ButtonType.Button);
            // The lambda reads EmpresaSeleccionada again when clicked, so it targets whatever
            // company the filter points to at that moment.
            b.AddComponentParameter(21, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirNueva(EmpresaSeleccionada)));
            b.AddAttribute(22, "ChildContent", IconoConTexto("fas fa-plus mr-1", "Nueva cuenta"));
            b.CloseComponent();
        }
        b.CloseElement();

        b.CloseElement();
    }

    /// <summary>
    /// The body of the main card: the counters, currency cards, filters and one card per visible
    /// company. While loading, only the spinner is shown.
    /// </summary>
    private void RenderCuerpo(RenderTreeBuilder b)
    {
        if (Cargando)
        {
            RenderCargando(b, 0);
            return;
        }

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "row mb-3");
        // The company count uses the full list and ignores every filter, unlike the other
        // counters.
        RenderIndicador(b, 4, "Empresas", Empresas.Count, "h4 mb-0");
        RenderIndicador(b, 5, "Cuentas activas", CuentasActivas, "h4 mb-0 text-success");
        // Colors signal state: the pending and overdue counters turn warning or danger only when
        // they are above zero, and otherwise show success.
        RenderIndicador(b, 6, "Movimientos pendientes", MovimientosPendientes,
            "h4 mb-0 " + (MovimientosPendientes > 0 ? "text-warning" : "text-success"));
        RenderIndicador(b, 7, "Conciliación atrasada", CuentasAtrasadas,
            "h4 mb-0 " + (CuentasAtrasadas > 0 ? "text-danger" : "text-success"), "Más de 30 días o sin corte");
        RenderIndicador(b, 8, "Congeladas", CuentasCongeladas,
            "h4 mb-0 " + (CuentasCongeladas > 0 ? "text-warning" : "text-500"));
        RenderIndicador(b, 9, "Cerradas", CuentasCerradas, "h4 mb-0 text-500");
        b.CloseElement();

        // Read once into a local because each access to PosicionesPorMoneda regroups all accounts,
        // and the list is used both for the Any check and for the loop.
        var posiciones = PosicionesPorMoneda;
        if (posiciones.Any())
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "row mb-3");
            foreach (var posicion in posiciones)
            {
                RenderPosicion(b, 12, posicion);
            }
            b.CloseElement();
        }

        RenderFiltros(b, 13);

        // The empty message covers both the case with no companies loaded and the case where the
        // filters exclude every company.
        if (!EmpresasVisibles.Any())
        {
            b.AddMarkupContent(14,
                "<div class=\"border rounded text-center p-4 text-500\">No hay cuentas que coincidan con los filtros.</div>");
            return;
        }

        foreach (var empresa in EmpresasVisibles)
        {
            // Materialized once so the table and its empty-state check in RenderTablaCuentas work
            // on the same snapshot of filtered accounts.
            var cuentas = CuentasVisibles(empresa).ToList();
            b.OpenComponent<Card>(15);
            b.AddComponentParameter(16, "Class", "card border mb-3");
            b.AddAttribute(17, "ChildContent", RenderEmpresa(empresa, cuentas));
            b.CloseComponent();
        }
    }

    /// <summary>
    /// One counter tile. It is wrapped in a region so every call can reuse sequence numbers 0 to 12
    /// even though the caller places tiles at different positions.
    /// </summary>
    private static void RenderIndicador(RenderTreeBuilder b, int secuencia, string titulo, int valor, string clase,
        string nota = null)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "col-sm-6 col-xl-2 mb-2");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "border rounded p-3 h-100");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "text-500 fs--2 text-uppercase");
        b.AddContent(6, titulo);
        b.CloseElement();
        b.OpenElement(7, "div");
        b.AddAttribute(8, "class", clase);
        b.AddContent(9, valor);
        b.CloseElement();
        // Only the overdue tile passes a note; the other tiles omit that line.
        if (nota is not null)
        {
            b.OpenElement(10, "div");
            b.AddAttribute(11, "class", "text-500 fs--2");
            b.AddContent(12, nota);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// One currency card. It is wrapped in a region, so the loop in RenderCuerpo can give every
    /// card the same outer sequence number.
    /// </summary>
    private static void RenderPosicion(RenderTreeBuilder b, int secuencia, PosicionMoneda posicion)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "col-md-6 col-xl-4 mb-2");
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "card border h-100");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "card-body py-3");
        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "row align-items-center");

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "col");
        b.OpenElement(10, "div");
        b.AddAttribute(11, "class", "text-500 fs--2 text-uppercase");
        b.AddContent(12, "Posición bancaria " + posicion.Moneda);
        b.CloseElement();
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "h4 mb-1");
        // Formats with two decimals and group separators from the current culture; for example,
        // 1234.5 prints as 1,234.50 where a comma groups thousands.
        b.AddContent(15, posicion.Saldo.ToString("N2") + " ");
        b.OpenElement(16, "span");
        b.AddAttribute(17, "class", "fs--1 text-500");
        b.AddContent(18, posicion.Moneda);
        b.CloseElement();
        b.CloseElement();
        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "text-500 fs--2");
        b.AddContent(21, posicion.Cuentas + " cuenta(s) activa(s)");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(22, "div");
        b.AddAttribute(23, "class", "col-auto text-right");
        b.OpenElement(24, "span");
        // The badge is a warning when any movement is pending in that currency, and a success
        // otherwise.
        b.AddAttribute(25, "class", "badge " + (posicion.Pendientes > 0 ? "badge-soft-warning" : "badge-soft-success"));
        b.AddContent(26, posicion.Pendientes + " pendiente(s)");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void RenderFiltros(RenderTreeBuilder b, int secuencia)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "form-row align-items-end mb-3");

        RenderCampo(b, 2, "col-md-4", "form-group mb-md-0", "Empresa", c =>
        {
            c.OpenElement(0, "select");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "value", BindConverter.FormatValue(FiltroEmpresa));
            c.AddAttribute(3, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => FiltroEmpresa = valor, FiltroEmpresa));
            c.SetUpdatesAttributeName("value");
            c.OpenElement(4, "option");
            // A valueless option yields an empty string, which every filter reads as "all
            // companies".
            c.AddAttribute(5, "value");
            c.AddContent(6, "Todas mis empresas");
            c.CloseElement();
            foreach (var empresa in Empresas)
            {
                c.OpenElement(7, "option");
                c.AddAttribute(8, "value", (object)empresa.InquilinoId);
                // The number in parentheses is the company's total account count, not the filtered
                // count.
                c.AddContent(9, $"{empresa.Empresa} ({empresa.Cuentas.Count})");
                c.CloseElement();
            }
            c.CloseElement();
        });

        RenderCampo(b, 3, "col-md-3", "form-group mb-md-0", "Estado", c =>
        {
            c.OpenElement(0, "select");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "value", BindConverter.FormatValue(FiltroEstado));
            c.AddAttribute(3, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => FiltroEstado = valor, FiltroEstado));
            c.SetUpdatesAttributeName("value");
            c.OpenElement(4, "option");
            c.AddAttribute(5, "value");
            c.AddContent(6, "Todos");
            c.CloseElement();
            // Only these three states are offered. CuentasVisibles parses the chosen value back
            // with Enum.TryParse, which accepts either the name or the number.
            foreach (var (estado, texto) in new[]
                     {
                         (EstadoCuentaBancaria.Activa, "Activas"),
                         (EstadoCuentaBancaria.Congelada, "Congeladas"),
                         (EstadoCuentaBancaria.Cerrada, "Cerradas")
                     })
            {
                c.OpenElement(7, "option");
                c.AddAttribute(8, "value", (object)estado);
                c.AddContent(9, texto);
                c.CloseElement();
            }
            c.CloseElement();
        });

        RenderCampo(b, 4, "col-md-5", "form-group mb-0", "Buscar cuenta", c =>
        {
            c.OpenElement(0, "div");
            c.AddAttribute(1, "class", "input-group input-group-sm");
            c.OpenElement(2, "div");
            c.AddAttribute(3, "class", "input-group-prepend");
            c.OpenElement(4, "span");
            c.AddAttribute(5, "class", "input-group-text");
            c.OpenComponent<Icono>(6);
            c.AddComponentParameter(7, "Icon", "fas fa-search");
            c.CloseComponent();
            c.CloseElement();
            c.CloseElement();
            c.OpenElement(8, "input");
            c.AddAttribute(9, "class", "form-control");
            c.AddAttribute(10, "type", "search");
            c.AddAttribute(11, "placeholder", "Nombre, banco, número, moneda o cuenta contable");
            c.AddAttribute(12, "value", BindConverter.FormatValue(Busqueda));
            // Uses oninput rather than onchange, so the tables narrow on every keystroke instead
            // of when the box loses focus.
            c.AddAttribute(13, "oninput",
                EventCallback.Factory.CreateBinder(this, (string valor) => Busqueda = valor, Busqueda));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
            c.CloseElement();
        });

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Returns a fragment that closes over this company and its already-filtered accounts, so the
    /// card renders exactly the list computed in RenderCuerpo.
    /// </summary>
    private RenderFragment RenderEmpresa(CuentaBancariaEmpresaDTO empresa, List<CuentaBancariaResumenDTO> cuentas) => b =>
    {
        b.OpenComponent<CardCabecera>(0);
        b.AddComponentParameter(1, "Class", "card-header bg-light");
        b.AddAttribute(2, "ChildContent", (RenderFragment)(cabecera => RenderCabeceraEmpresa(cabecera, empresa)));
        b.CloseComponent();
        b.OpenComponent<CardContenido>(3);
        b.AddComponentParameter(4, "Class", "card-body p-0");
        b.AddAttribute(5, "ChildContent", (RenderFragment)(contenido => RenderTablaCuentas(contenido, empresa, cuentas)));
        b.CloseComponent();
    };

    /// <summary>
    /// Company name, a badge when the company is flagged as current, the total number of registered
    /// accounts, and an "Agregar" button that opens the editor for this company.
    /// </summary>
    private void RenderCabeceraEmpresa(RenderTreeBuilder b, CuentaBancariaEmpresaDTO empresa)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        b.OpenElement(4, "div");
        b.AddAttribute(5, "class", "d-flex align-items-center");
        b.OpenComponent<Icono>(6);
        b.AddComponentParameter(7, "Icon", "fas fa-building text-500 mr-2");
        b.CloseComponent();
        b.OpenComponent<Texto>(8);
        b.AddComponentParameter(9, "Typo", Typo.h6);
        b.AddComponentParameter(10, "Class", "mb-0");
        b.AddAttribute(11, "ChildContent", TextoFragmento(empresa.Empresa));
        b.CloseComponent();
        if (empresa.EsEmpresaActual)
        {
            b.AddMarkupContent(12, "<span class=\"badge badge-soft-primary ml-2\">Empresa activa</span>");
        }
        b.CloseElement();
        b.OpenElement(13, "div");
        b.AddAttribute(14, "class", "text-500 fs--2 mt-1");
        b.AddContent(15, empresa.Cuentas.Count + " cuenta(s) registrada(s)");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(16, "div");
        b.AddAttribute(17, "class", "col-auto");
        b.OpenComponent<Boton>(18);
        b.AddComponentParameter(19, "Class", "btn btn-falcon-default btn-sm");
        b.AddComponentParameter(20, "ButtonType", ButtonType.Button);
        // Unlike the header button, this one always knows its company, so it is shown even when
        // the company filter is empty.
        b.AddComponentParameter(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirNueva(empresa)));
        b.AddAttribute(22, "ChildContent", IconoConTexto("fas fa-plus mr-1", "Agregar"));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderTablaCuentas(RenderTreeBuilder b, CuentaBancariaEmpresaDTO empresa,
        List<CuentaBancariaResumenDTO> cuentas)
    {
        // An empty list has two meanings: the filters hid every account, or the company has none.
        // The total in empresa.Cuentas tells them apart.
        if (!cuentas.Any())
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "class", "p-3 text-500 fs--1");
            b.AddContent(2, empresa.Cuentas.Any()
                ? "Ninguna cuenta de esta empresa coincide con los filtros."
                : "Esta empresa aún no tiene cuentas bancarias. Usa Agregar para registrar la primera.");
            b.CloseElement();
            return;
        }

        b.OpenElement(3, "div");
        b.AddAttribute(4, "class", "table-responsive");
        b.OpenElement(5, "table");
        b.AddAttribute(6, "class", "table table-sm table-hover mb-0");

        b.OpenElement(7, "thead");
        b.AddAttribute(8, "class", "bg-200 text-900");
        b.OpenElement(9, "tr");
        // Every header cell reuses sequence numbers 10 to 12; repeating numbers inside a loop is
        // how Blazor expects list output to be written.
        foreach (var (texto, clase) in EncabezadosTabla)
        {
            b.OpenElement(10, "th");
            b.AddAttribute(11, "class", clase);
            b.AddContent(12, texto);
            b.CloseElement();
        }
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(13, "tbody");
        // Each row is wrapped in its own region at sequence 14 so that all rows share one number
        // in this loop.
        foreach (var cuenta in cuentas)
        {
            RenderFilaCuenta(b, 14, empresa, cuenta);
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// One account row, with cells matching EncabezadosTabla. The action buttons shown depend on
    /// the account's state.
    /// </summary>
    private void RenderFilaCuenta(RenderTreeBuilder b, int secuencia, CuentaBancariaEmpresaDTO empresa,
        CuentaBancariaResumenDTO cuenta)
    {
        // A relative link to the account detail, used by both the account name and the eye button.
        var detalle = $"cuenta-bancaria/{cuenta.CuentasBancariasId}";

        b.OpenRegion(secuencia);
        b.OpenElement(0, "tr");
        // Closed rows are dimmed; other rows get no class attribute.
        b.AddAttribute(1, "class", cuenta.Estado == EstadoCuentaBancaria.Cerrada ? "text-500" : null);

        b.OpenElement(2, "td");
        b.AddAttribute(3, "class", "align-middle");
        b.OpenElement(4, "a");
        b.AddAttribute(5, "href", detalle);
        b.OpenElement(6, "strong");
        b.AddContent(7, cuenta.Nombre);
        b.CloseElement();
        b.CloseElement();
        if (cuenta.EsPredeterminada)
        {
            b.AddMarkupContent(8, "<span class=\"badge badge-soft-info ml-1\">Predeterminada</span>");
        }
        b.OpenElement(9, "div");
        b.AddAttribute(10, "class", "text-500 fs--2");
        // Shows only the tail of the account number through Ocultar, followed by the readable type
        // name.
        b.AddContent(11, Ocultar(cuenta.NumeroCuenta) + " · " + NombreTipo(cuenta.TipoCuenta));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(12, "td");
        b.AddAttribute(13, "class", "align-middle");
        // Missing bank and currency names fall back to placeholders, so the cell never renders an
        // empty badge.
        b.AddContent(14, (cuenta.Banco ?? "Sin banco") + " ");
        b.OpenElement(15, "span");
        b.AddAttribute(16, "class", "badge badge-soft-secondary ml-1");
        b.AddContent(17, cuenta.Moneda ?? "—");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(18, "td");
        b.AddAttribute(19, "class", "align-middle text-right");
        b.OpenElement(20, "strong");
        b.AddContent(21, cuenta.SaldoCalculado.ToString("N2"));
        b.CloseElement();
        b.AddContent(22, " ");
        b.OpenElement(23, "span");
        b.AddAttribute(24, "class", "text-500 fs--2");
        b.AddContent(25, cuenta.Moneda ?? string.Empty);
        b.CloseElement();
        // A difference against the bank statement appears only when its absolute value exceeds
        // 0.01: a difference of 0.01 is hidden, while -0.02 shows as "Diferencia -0.02".
        if (cuenta.DiferenciaSaldoEstadoCuenta.HasValue && Math.Abs(cuenta.DiferenciaSaldoEstadoCuenta.Value) > 0.01m)
        {
            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "text-danger fs--2");
            b.AddContent(28, "Diferencia " + cuenta.DiferenciaSaldoEstadoCuenta.Value.ToString("N2"));
            b.CloseElement();
        }
        b.CloseElement();

        b.OpenElement(29, "td");
        b.AddAttribute(30, "class", "align-middle");
        b.AddContent(31, NombreProposito(cuenta.Proposito));
        b.CloseElement();

        b.OpenElement(32, "td");
        b.AddAttribute(33, "class", "align-middle");
        if (cuenta.NumeroCuentaContable.HasValue)
        {
            b.OpenElement(34, "span");
            // The "0.####" format drops trailing zeros and keeps up to four decimals, so 1102.0100
            // prints as 1102.01 and 105 prints as 105.
            b.AddContent(35, cuenta.NumeroCuentaContable.Value.ToString("0.####") + " · ");
            b.CloseElement();
        }
        b.AddContent(36, cuenta.CuentaContable ?? "Sin configurar");
        b.CloseElement();

        b.OpenElement(37, "td");
        b.AddAttribute(38, "class", "align-middle");
        b.OpenElement(39, "span");
        b.AddAttribute(40, "class", ClaseEstado(cuenta.Estado));
        b.AddContent(41, NombreEstado(cuenta.Estado));
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(42, "td");
        b.AddAttribute(43, "class", "align-middle");
        // With a reconciliation date the cell shows it plus its age; without one it shows a
        // warning text in place of both lines.
        if (cuenta.FechaUltimaConciliacion.HasValue)
        {
            b.OpenElement(44, "div");
            b.AddContent(45, cuenta.FechaUltimaConciliacion.Value.ToString("dd/MM/yyyy"));
            b.CloseElement();
            b.OpenElement(46, "div");
            b.AddAttribute(47, "class", "text-500 fs--2");
            b.AddContent(48, TextoAntiguedad(cuenta.FechaUltimaConciliacion));
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(49, "<span class=\"text-warning\">Sin corte conciliado</span>");
        }
        // A pending-movements badge appears when movements are pending. "Sin pendientes" appears
        // only for accounts that have movements, so an account with no movements shows neither
        // badge.
        if (cuenta.MovimientosPendientes > 0)
        {
            b.OpenElement(50, "div");
            b.OpenElement(51, "span");
            b.AddAttribute(52, "class", "badge badge-soft-warning");
            b.AddContent(53, cuenta.MovimientosPendientes + " movimiento(s)");
            b.CloseElement();
            b.CloseElement();
        }
        else if (cuenta.TotalMovimientos > 0)
        {
            b.AddMarkupContent(54, "<div><span class=\"badge badge-soft-success\">Sin pendientes</span></div>");
        }
        b.CloseElement();

        b.OpenElement(55, "td");
        b.AddAttribute(56, "class", "align-middle text-right white-space-nowrap");
        b.OpenComponent<Enlace>(57);
        b.AddComponentParameter(58, "Class", "btn btn-falcon-default btn-sm mr-1");
        b.AddComponentParameter(59, "Href", detalle);
        b.AddComponentParameter(60, "title", "Ver detalle");
        b.AddAttribute(61, "ChildContent", IconoConTexto("fas fa-eye"));
        b.CloseComponent();
        // Closed accounts cannot be edited. Active accounts offer Congelar, while frozen and
        // closed accounts offer Reactivar. Cerrar is offered to every account that is not yet
        // closed.
        if (cuenta.Estado != EstadoCuentaBancaria.Cerrada)
        {
            RenderBotonAccion(b, 62, "btn btn-falcon-default btn-sm mr-1", "Editar", "fas fa-edit",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirEditar(empresa, cuenta)));
        }
        if (cuenta.Estado == EstadoCuentaBancaria.Activa)
        {
            RenderBotonAccion(b, 63, "btn btn-falcon-warning btn-sm mr-1", "Congelar", "fas fa-pause",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => AbrirCambioEstado(empresa, cuenta, EstadoCuentaBancaria.Congelada)));
        }
        else
        {
            RenderBotonAccion(b, 64, "btn btn-falcon-success btn-sm mr-1", "Reactivar", "fas fa-play",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => AbrirCambioEstado(empresa, cuenta, EstadoCuentaBancaria.Activa)));
        }
        if (cuenta.Estado != EstadoCuentaBancaria.Cerrada)
        {
            RenderBotonAccion(b, 65, "btn btn-falcon-danger btn-sm", "Cerrar", "fas fa-lock",
                EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => AbrirCambioEstado(empresa, cuenta, EstadoCuentaBancaria.Cerrada)));
        }
        b.CloseElement();

        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// An icon-only button with a tooltip. It is wrapped in a region, so the three action buttons
    /// can share the same inner numbering.
    /// </summary>
    private static void RenderBotonAccion(RenderTreeBuilder b, int secuencia, string clase, string titulo, string icono,
        EventCallback<MouseEventArgs> alPulsar)
    {
        b.OpenRegion(secuencia);
        b.OpenComponent<Boton>(0);
        b.AddComponentParameter(1, "Class", clase);
        b.AddComponentParameter(2, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(3, "onclick", alPulsar);
        b.AddComponentParameter(4, "title", titulo);
        b.AddAttribute(5, "ChildContent", IconoConTexto(icono));
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// The editor body. Every field writes straight into Formulario, and nothing is checked until
    /// Guardar runs.
    /// </summary>
    private void RenderEditor(RenderTreeBuilder b)
    {
        // The form is withheld until catalogs arrive, because the three catalog selects would
        // otherwise list no options.
        if (CargandoCatalogos)
        {
            RenderCargando(b, 0);
            return;
        }

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "alert alert-info py-2");
        b.OpenComponent<Icono>(4);
        b.AddComponentParameter(5, "Icon", "fas fa-building mr-1");
        b.CloseComponent();
        b.OpenElement(6, "strong");
        // Null-conditional, since CerrarEditor clears EmpresaEditor while the modal may still
        // render once more.
        b.AddContent(7, EmpresaEditor?.Empresa);
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(8, "div");
        b.AddAttribute(9, "class", "form-row");

        RenderCampo(b, 10, "col-md-6", "form-group", "Nombre de la cuenta *", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "maxlength", "100");
            c.AddAttribute(3, "placeholder", "Ej. Banorte operación MXN");
            c.AddAttribute(4, "value", BindConverter.FormatValue(Formulario.Nombre));
            // The text inputs bind on change, so a value is written to Formulario when the field
            // loses focus rather than on each key.
            c.AddAttribute(5, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => Formulario.Nombre = valor, Formulario.Nombre));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        RenderCampo(b, 11, "col-md-3", "form-group", "Tipo de cuenta *", c =>
            RenderSelectorEnum(c, Formulario.TipoCuenta, valor => Formulario.TipoCuenta = valor, NombreTipo));

        RenderCampo(b, 12, "col-md-3", "form-group", "Propósito *", c =>
            RenderSelectorEnum(c, Formulario.Proposito, valor => Formulario.Proposito = valor, NombreProposito));

        RenderCampo(b, 13, "col-md-6", "form-group", "Número de cuenta *", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "maxlength", "50");
            c.AddAttribute(3, "autocomplete", "off");
            c.AddAttribute(4, "value", BindConverter.FormatValue(Formulario.NumeroCuenta));
            c.AddAttribute(5, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => Formulario.NumeroCuenta = valor,
                    Formulario.NumeroCuenta));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        RenderCampo(b, 14, "col-md-6", "form-group", "CLABE", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            // The length, inputmode and placeholder are browser hints only; nothing on this page
            // checks that the value is all digits.
            c.AddAttribute(2, "maxlength", "18");
            c.AddAttribute(3, "inputmode", "numeric");
            c.AddAttribute(4, "autocomplete", "off");
            c.AddAttribute(5, "placeholder", "18 dígitos");
            c.AddAttribute(6, "value", BindConverter.FormatValue(Formulario.Clabe));
            c.AddAttribute(7, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => Formulario.Clabe = valor, Formulario.Clabe));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        RenderCampo(b, 15, "col-md-4", "form-group", "Banco *", c =>
            RenderSelectorGuid(c, Formulario.BancosId, valor => Formulario.BancosId = valor,
                Catalogos.Bancos, x => x.BancosId, x => x.Nombre));

        RenderCampo(b, 16, "col-md-4", "form-group", "Moneda *", c =>
            RenderSelectorGuid(c, Formulario.MonedaId, valor => Formulario.MonedaId = valor,
                Catalogos.Monedas, x => x.MonedaId, x => x.NombreMoneda));

        RenderCampo(b, 17, "col-md-4", "form-group", "Cuenta contable *", c =>
            RenderSelectorGuid(c, Formulario.CuentasContablesId, valor => Formulario.CuentasContablesId = valor,
                Catalogos.CuentasContables, x => x.CuentasContablesId,
                x => x.Numero.ToString("0.####") + " · " + x.Nombre));

        RenderCampo(b, 18, "col-md-4", "form-group", "Saldo inicial", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "type", "number");
            c.AddAttribute(3, "step", "0.01");
            // A number input always uses '.' as its decimal separator, so the value is formatted
            // and parsed with the invariant culture and not the user's culture.
            c.AddAttribute(4, "value", BindConverter.FormatValue(Formulario.SaldoInicial, CultureInfo.InvariantCulture));
            c.AddAttribute(5, "onchange",
                EventCallback.Factory.CreateBinder(this, (decimal valor) => Formulario.SaldoInicial = valor,
                    Formulario.SaldoInicial, CultureInfo.InvariantCulture));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        RenderCampo(b, 19, "col-md-4", "form-group", "Fecha del saldo inicial", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "type", "date");
            // A date input reads and writes ISO yyyy-MM-dd, so that pattern and the invariant
            // culture are needed on both sides; a cleared input sets the date to null.
            c.AddAttribute(3, "value",
                BindConverter.FormatValue(Formulario.FechaSaldoInicial, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            c.AddAttribute(4, "onchange",
                EventCallback.Factory.CreateBinder(this, (DateTime? valor) => Formulario.FechaSaldoInicial = valor,
                    Formulario.FechaSaldoInicial, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        RenderCampo(b, 20, "col-md-4", "form-group", "Comentario de auditoría", c =>
        {
            c.OpenElement(0, "input");
            c.AddAttribute(1, "class", "form-control form-control-sm");
            c.AddAttribute(2, "maxlength", "500");
            c.AddAttribute(3, "placeholder", "Motivo del alta o cambio");
            c.AddAttribute(4, "value", BindConverter.FormatValue(Formulario.Comentario));
            c.AddAttribute(5, "onchange",
                EventCallback.Factory.CreateBinder(this, (string valor) => Formulario.Comentario = valor,
                    Formulario.Comentario));
            c.SetUpdatesAttributeName("value");
            c.CloseElement();
        });

        b.CloseElement();

        b.OpenElement(21, "div");
        b.AddAttribute(22, "class", "border rounded p-3");
        // The three checkboxes each need a distinct id, because the label's for attribute points
        // at it.
        RenderCasilla(b, 23, "cuentaPredeterminada", "Cuenta predeterminada para esta empresa y moneda",
            Formulario.EsPredeterminada, valor => Formulario.EsPredeterminada = valor);
        RenderCasilla(b, 24, "conciliarBanco", "Usar en conciliación bancaria",
            Formulario.ConciliarConBanco, valor => Formulario.ConciliarConBanco = valor);
        RenderCasilla(b, 25, "chequeAutomatico", "Cheque automático",
            Formulario.ChequeAutomatico, valor => Formulario.ChequeAutomatico = valor);
        // The cheque-numbering fields appear only while ChequeAutomatico is checked; unchecking
        // hides them without clearing their values in Formulario.
        if (Formulario.ChequeAutomatico)
        {
            b.OpenElement(26, "div");
            b.AddAttribute(27, "class", "form-row align-items-end");
            b.OpenElement(28, "div");
            b.AddAttribute(29, "class", "col-md-6");
            RenderCasilla(b, 30, "siguienteCheque", "Incrementar siguiente cheque",
                Formulario.SiguienteChequeAutomatico, valor => Formulario.SiguienteChequeAutomatico = valor);
            b.CloseElement();
            b.OpenElement(31, "div");
            b.AddAttribute(32, "class", "col-md-6");
            b.OpenComponent<InputLabel>(33);
            b.AddAttribute(34, "ChildContent", TextoFragmento("Número de cheque actual"));
            b.CloseComponent();
            b.OpenElement(35, "input");
            b.AddAttribute(36, "class", "form-control form-control-sm");
            b.AddAttribute(37, "type", "number");
            b.AddAttribute(38, "min", "0");
            // The min attribute is only a browser hint; a value that cannot be parsed as an int is
            // not assigned to Formulario.
            b.AddAttribute(39, "value", BindConverter.FormatValue(Formulario.NumeroCheque, CultureInfo.InvariantCulture));
            b.AddAttribute(40, "onchange",
                EventCallback.Factory.CreateBinder(this, (int valor) => Formulario.NumeroCheque = valor,
                    Formulario.NumeroCheque, CultureInfo.InvariantCulture));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
            b.CloseElement();
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// The body of the status dialog: the account and company names, and a required reason that is
    /// posted with the new state.
    /// </summary>
    private void RenderCambioEstado(RenderTreeBuilder b)
    {
        // CerrarCambioEstado clears the account, so a closed dialog renders an empty body instead
        // of failing on null.
        if (CuentaCambioEstado is null)
        {
            return;
        }

        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "alert alert-warning py-2");
        b.OpenElement(2, "strong");
        b.AddContent(3, CuentaCambioEstado.Nombre);
        b.CloseElement();
        b.AddContent(4, " · ");
        b.AddContent(5, EmpresaCambioEstado?.Empresa);
        b.CloseElement();

        b.OpenElement(6, "div");
        b.AddAttribute(7, "class", "form-group");
        b.OpenComponent<InputLabel>(8);
        b.AddAttribute(9, "ChildContent", TextoFragmento("Motivo del cambio *"));
        b.CloseComponent();
        b.OpenElement(10, "textarea");
        b.AddAttribute(11, "class", "form-control");
        b.AddAttribute(12, "rows", "3");
        b.AddAttribute(13, "maxlength", "500");
        b.AddAttribute(14, "value", BindConverter.FormatValue(ComentarioCambioEstado));
        // Bound on change, so the reason reaches ComentarioCambioEstado when the textarea loses
        // focus.
        b.AddAttribute(15, "onchange",
            EventCallback.Factory.CreateBinder(this, (string valor) => ComentarioCambioEstado = valor,
                ComentarioCambioEstado));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.OpenElement(16, "small");
        b.AddAttribute(17, "class", "form-text text-muted");
        b.AddContent(18, "El comentario quedará en la bitácora de la cuenta.");
        b.CloseElement();
        b.CloseElement();
    }

    /// <summary>
    /// Shared footer for both modals: a Cancel button and a confirm button, each with its own
    /// disabled flag, plus the confirm label passed by the caller.
    /// </summary>
    private void RenderPie(RenderTreeBuilder b, bool deshabilitarCancelar, Action cancelar,
        bool deshabilitarConfirmar, Func<Task> confirmar, string textoConfirmar)
    {
        b.OpenComponent<Boton>(0);
        b.AddComponentParameter(1, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(2, "Class", "btn btn-sm btn-secondary");
        b.AddComponentParameter(3, "Disabled", deshabilitarCancelar);
        // EventCallback.Factory accepts the plain Action and the Func<Task> alike, and re-renders
        // the component after either one completes.
        b.AddComponentParameter(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, cancelar));
        b.AddAttribute(5, "ChildContent", TextoFragmento("Cancelar"));
        b.CloseComponent();
        b.AddContent(6, " ");
        b.OpenComponent<Boton>(7);
        b.AddComponentParameter(8, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(9, "Class", "btn btn-sm btn-primary");
        b.AddComponentParameter(10, "Disabled", deshabilitarConfirmar);
        b.AddComponentParameter(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, confirmar));
        b.AddAttribute(12, "ChildContent", IconoConTexto("fas fa-check mr-1", textoConfirmar));
        b.CloseComponent();
    }

    /// <summary>
    /// Wraps any control with a column div, a group div and a label. The control fragment runs
    /// inside its own nested region, so every lambda can start its numbering at 0.
    /// </summary>
    private static void RenderCampo(RenderTreeBuilder b, int secuencia, string columna, string claseGrupo,
        string etiqueta, RenderFragment control)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", columna);
        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", claseGrupo);
        b.OpenComponent<InputLabel>(4);
        b.AddAttribute(5, "ChildContent", TextoFragmento(etiqueta));
        b.CloseComponent();
        b.OpenRegion(6);
        control(b);
        b.CloseRegion();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A checkbox bound to a bool through the checked attribute. Callers pass the current value and
    /// a setter into Formulario.
    /// </summary>
    private void RenderCasilla(RenderTreeBuilder b, int secuencia, string id, string etiqueta, bool valor,
        Action<bool> asignar)
    {
        b.OpenRegion(secuencia);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "custom-control custom-checkbox mb-2");
        b.OpenElement(2, "input");
        b.AddAttribute(3, "id", id);
        b.AddAttribute(4, "class", "custom-control-input");
        b.AddAttribute(5, "type", "checkbox");
        b.AddAttribute(6, "checked", BindConverter.FormatValue(valor));
        b.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.OpenElement(8, "label");
        b.AddAttribute(9, "class", "custom-control-label");
        b.AddAttribute(10, "for", id);
        b.AddContent(11, etiqueta);
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// A select over every value of an enum, in declared order. The binder parses the chosen option
    /// back into TEnum before calling the setter.
    /// </summary>
    private void RenderSelectorEnum<TEnum>(RenderTreeBuilder b, TEnum valor, Action<TEnum> asignar,
        Func<TEnum, string> nombre) where TEnum : struct, Enum
    {
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", "form-control form-control-sm");
        b.AddAttribute(2, "value", BindConverter.FormatValue(valor));
        b.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder(this, asignar, valor));
        b.SetUpdatesAttributeName("value");
        foreach (var opcion in Enum.GetValues<TEnum>())
        {
            b.OpenElement(4, "option");
            b.AddAttribute(5, "value", (object)opcion);
            b.AddContent(6, nombre(opcion));
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// A select over catalog items keyed by Guid. The leading Guid.Empty option stands for "nothing
    /// chosen" and matches the default value of a new form.
    /// </summary>
    private void RenderSelectorGuid<T>(RenderTreeBuilder b, Guid valor, Action<Guid> asignar, IEnumerable<T> opciones,
        Func<T, object> id, Func<T, string> texto)
    {
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", "form-control form-control-sm");
        b.AddAttribute(2, "value", BindConverter.FormatValue<Guid>(valor));
        b.AddAttribute(3, "onchange", EventCallback.Factory.CreateBinder<Guid>(this, asignar, valor));
        b.SetUpdatesAttributeName("value");
        b.OpenElement(4, "option");
        b.AddAttribute(5, "value", (object)Guid.Empty);
        b.AddContent(6, "Seleccionar...");
        b.CloseElement();
        foreach (var opcion in opciones)
        {
            b.OpenElement(7, "option");
            // The key selector returns object, so callers can pass the Guid property directly; the
            // option value is its string form, which the Guid binder reads back.
            b.AddAttribute(8, "value", id(opcion));
            b.AddContent(9, texto(opcion));
            b.CloseElement();
        }
        b.CloseElement();
    }

    /// <summary>
    /// Loading spinner in a region, so both RenderCuerpo and RenderEditor can place it at sequence
    /// 0 and return early.
    /// </summary>
    private static void RenderCargando(RenderTreeBuilder b, int secuencia)
    {
        b.OpenRegion(secuencia);
        b.OpenComponent<BarraProgresivaCircular>(0);
        b.AddComponentParameter(1, "IsLoading", true);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Wraps a plain string as ChildContent for components that expect a fragment.
    /// </summary>
    private static RenderFragment TextoFragmento(string texto) => b => b.AddContent(0, texto);

    /// <summary>
    /// An icon followed by optional text; without text the result is icon-only, as the row action
    /// buttons use it.
    /// </summary>
    private static RenderFragment IconoConTexto(string icono, string texto = null) => b =>
    {
        b.OpenComponent<Icono>(0);
        b.AddComponentParameter(1, "Icon", icono);
        b.CloseComponent();
        if (texto is not null)
        {
            b.AddContent(2, texto);
        }
    };

    protected override async Task OnInitializedAsync()
    {
        // One load at startup; later reloads come only after a successful save or status change.
        await CargarEmpresas();
    }

    /// <summary>
    /// Fetches every company with its account summaries. On failure it shows the server's message
    /// and leaves an empty list, so the page renders "no accounts" instead of stale data.
    /// </summary>
    private async Task CargarEmpresas()
    {
        Cargando = true;
        var response = await repositorio.Get<List<CuentaBancariaEmpresaDTO>>("api/CuentasBancarias/administracion");
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            Empresas = new();
        }
        else
        {
            Empresas = response.Response ?? new();
            foreach (var empresa in Empresas)
            {
                // A company sent with null Cuentas gets an empty list, because filters, counters
                // and headers all call Count or Any on it.
                empresa.Cuentas ??= new();
            }
        }

        // Cleared after both branches, so the page leaves the spinner whether or not the call
        // succeeded.
        Cargando = false;
    }

    /// <summary>
    /// Applies the status filter and then the search to one company's accounts. Both are evaluated
    /// lazily, so callers that need the list more than once materialize it.
    /// </summary>
    private IEnumerable<CuentaBancariaResumenDTO> CuentasVisibles(CuentaBancariaEmpresaDTO empresa)
    {
        var cuentas = empresa.Cuentas.AsEnumerable();
        // Empty or unknown filter text fails to parse, and the status filter is then skipped.
        if (Enum.TryParse<EstadoCuentaBancaria>(FiltroEstado, out var estado))
        {
            cuentas = cuentas.Where(x => x.Estado == estado);
        }

        if (string.IsNullOrWhiteSpace(Busqueda))
        {
            return cuentas;
        }

        // Trimmed so leading or trailing spaces typed in the box do not prevent matches.
        var filtro = Busqueda.Trim();
        // Matches by case-insensitive substring on name, number, CLABE, bank, currency, ledger
        // account and the displayed purpose label. For example, searching "nómina" finds
        // payroll-purpose accounts through their label, and the CLABE is searchable even though
        // the table never shows it.
        return cuentas.Where(x =>
            Contiene(x.Nombre, filtro)
            || Contiene(x.NumeroCuenta, filtro)
            || Contiene(x.Clabe, filtro)
            || Contiene(x.Banco, filtro)
            || Contiene(x.Moneda, filtro)
            || Contiene(x.CuentaContable, filtro)
            || Contiene(NombreProposito(x.Proposito), filtro));
    }

    /// <summary>
    /// A null field never matches, so accounts missing a bank or ledger name are simply skipped for
    /// that field.
    /// </summary>
    private static bool Contiene(string valor, string filtro)
        => valor?.Contains(filtro, StringComparison.OrdinalIgnoreCase) ?? false;

    /// <summary>
    /// Prepares a blank form for the given company with default type, purpose and reconciliation
    /// enabled, then loads that company's catalogs.
    /// </summary>
    private async Task AbrirNueva(CuentaBancariaEmpresaDTO empresa)
    {
        EmpresaEditor = empresa;
        Formulario = new GuardarCuentaBancariaDTO
        {
            InquilinoId = empresa.InquilinoId,
            TipoCuenta = TipodeCuentaBancaria.CuentaCorriente,
            Proposito = PropositoCuentaBancaria.OperacionGeneral,
            ConciliarConBanco = true
        };
        // The modal is shown before the catalogs are awaited. CargarCatalogos sets its flag before
        // its first await, so the first render shows the modal with a spinner.
        MostrarEditor = true;
        await CargarCatalogos(empresa.InquilinoId);
    }

    /// <summary>
    /// Copies every editable field of the summary into a new form, so edits never touch the listed
    /// account until the list is reloaded.
    /// </summary>
    private async Task AbrirEditar(CuentaBancariaEmpresaDTO empresa, CuentaBancariaResumenDTO cuenta)
    {
        EmpresaEditor = empresa;
        Formulario = new GuardarCuentaBancariaDTO
        {
            CuentasBancariasId = cuenta.CuentasBancariasId,
            InquilinoId = empresa.InquilinoId,
            Nombre = cuenta.Nombre,
            NumeroCuenta = cuenta.NumeroCuenta,
            Clabe = cuenta.Clabe,
            TipoCuenta = cuenta.TipoCuenta,
            Proposito = cuenta.Proposito,
            EsPredeterminada = cuenta.EsPredeterminada,
            SaldoInicial = cuenta.SaldoInicial,
            FechaSaldoInicial = cuenta.FechaSaldoInicial,
            ChequeAutomatico = cuenta.ChequeAutomatico,
            SiguienteChequeAutomatico = cuenta.SiguienteChequeAutomatico,
            NumeroCheque = cuenta.NumeroCheque,
            ConciliarConBanco = cuenta.ConciliarConBanco,
            BancosId = cuenta.BancosId,
            CuentasContablesId = cuenta.CuentasContablesId,
            MonedaId = cuenta.MonedaId,
            RowVersion = cuenta.RowVersion
        };
        MostrarEditor = true;
        await CargarCatalogos(empresa.InquilinoId);
    }

    /// <summary>
    /// Loads the selectable banks, currencies and ledger accounts for the given company. If the
    /// load fails, the editor is closed instead of being left with empty selects.
    /// </summary>
    private async Task CargarCatalogos(Guid inquilinoId)
    {
        CargandoCatalogos = true;
        var response = await repositorio.Get<CuentaBancariaCatalogosDTO>(
            $"api/CuentasBancarias/administracion/catalogos/{inquilinoId}");
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            // CerrarEditor also resets Formulario, so a failed catalog load discards the form that
            // AbrirNueva or AbrirEditar prepared.
            CerrarEditor();
        }
        else
        {
            // A null body becomes empty catalogs, leaving each select with only the placeholder
            // option.
            Catalogos = response.Response ?? new CuentaBancariaCatalogosDTO();
        }

        CargandoCatalogos = false;
    }

    /// <summary>
    /// Normalizes, then validates the form. It sends a PUT for an existing account or a POST for a
    /// new one, and on success closes the editor and reloads the list.
    /// </summary>
    private async Task Guardar()
    {
        ValidadorCuentaBancaria.Normalizar(Formulario);
        var mensaje = ValidadorCuentaBancaria.Validar(Formulario);
        // A validation message stops the save before any request is made, and Guardando is never
        // raised.
        if (mensaje is not null)
        {
            await mostrarMensajes.MostrarMensajeError(mensaje);
            return;
        }

        Guardando = true;
        // The same test as Editando: an account id means update, otherwise create.
        if (Formulario.CuentasBancariasId.HasValue)
        {
            var response = await repositorio.Put(
                $"api/CuentasBancarias/administracion/{Formulario.CuentasBancariasId}", Formulario);
            // On a server error the editor stays open with the form intact, so the user can
            // correct it and retry.
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await FinalizarGuardado("Cuenta bancaria actualizada.");
            }
        }
        else
        {
            // The POST response is typed as a Guid, but only its Error flag is read here.
            var response = await repositorio.Post<GuardarCuentaBancariaDTO, Guid>(
                "api/CuentasBancarias/administracion", Formulario);
            if (response.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await response.GetBody());
            }
            else
            {
                await FinalizarGuardado("Cuenta bancaria creada.");
            }
        }

        // Reset after either branch. When the save succeeds the editor is already closed by then,
        // so this only re-enables the buttons of the next opening.
        Guardando = false;
    }

    /// <summary>
    /// The success message comes first. Closing the editor before reloading means the modal
    /// disappears while the list refreshes behind the spinner.
    /// </summary>
    private async Task FinalizarGuardado(string mensaje)
    {
        await mostrarMensajes.MostrarMensajeExitoso(mensaje);
        CerrarEditor();
        await CargarEmpresas();
    }

    /// <summary>
    /// Records the target company, account and state, and clears any earlier reason. The state is
    /// chosen by the row button that opened the dialog.
    /// </summary>
    private void AbrirCambioEstado(
        CuentaBancariaEmpresaDTO empresa,
        CuentaBancariaResumenDTO cuenta,
        EstadoCuentaBancaria estado)
    {
        EmpresaCambioEstado = empresa;
        CuentaCambioEstado = cuenta;
        NuevoEstado = estado;
        ComentarioCambioEstado = string.Empty;
        MostrarCambioEstado = true;
    }

    /// <summary>
    /// Requires a non-blank reason, posts the new state with the trimmed reason and the account's
    /// RowVersion, and on success closes the dialog and reloads.
    /// </summary>
    private async Task ConfirmarCambioEstado()
    {
        // A reason of only spaces counts as missing, so nothing is sent and the dialog stays open.
        if (string.IsNullOrWhiteSpace(ComentarioCambioEstado))
        {
            await mostrarMensajes.MostrarMensajeError("Debes indicar el motivo del cambio.");
            return;
        }

        GuardandoEstado = true;
        var dto = new CambiarEstadoCuentaBancariaDTO
        {
            Estado = NuevoEstado,
            Comentario = ComentarioCambioEstado.Trim(),
            RowVersion = CuentaCambioEstado.RowVersion
        };
        var response = await repositorio.Post(
            $"api/CuentasBancarias/administracion/{CuentaCambioEstado.CuentasBancariasId}/estado", dto);
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            // Builds the message from the state name in lower case; for example, freezing an
            // account shows "Cuenta congelada.".
            await mostrarMensajes.MostrarMensajeExitoso(
                "Cuenta " + NombreEstado(NuevoEstado).ToLowerInvariant() + ".");
            CerrarCambioEstado();
            await CargarEmpresas();
        }

        // Reset on both paths; after a failure the dialog stays open with the typed reason, so the
        // user can retry.
        GuardandoEstado = false;
    }

    /// <summary>
    /// Hides the dialog and drops its targets and reason, which makes RenderCambioEstado render
    /// nothing.
    /// </summary>
    private void CerrarCambioEstado()
    {
        MostrarCambioEstado = false;
        EmpresaCambioEstado = null;
        CuentaCambioEstado = null;
        ComentarioCambioEstado = string.Empty;
    }

    /// <summary>
    /// Hides the editor and discards the form and catalogs. It is used for Cancel, for the modal's
    /// close, after a successful save and when a catalog load fails.
    /// </summary>
    private void CerrarEditor()
    {
        MostrarEditor = false;
        EmpresaEditor = null;
        Formulario = new GuardarCuentaBancariaDTO();
        Catalogos = new CuentaBancariaCatalogosDTO();
    }

    /// <summary>
    /// Masks an account number for display, keeping at most its last four characters; a blank value
    /// becomes a dash.
    /// </summary>
    private static string Ocultar(string valor)
    {
        if (string.IsNullOrWhiteSpace(valor))
        {
            return "—";
        }

        // For "0123456789" this keeps "6789" and returns "•••• 6789". A value of four characters
        // or fewer, such as "12", is kept whole as "•••• 12".
        var visible = valor.Length <= 4 ? valor : valor[^4..];
        return "•••• " + visible;
    }

    /// <summary>
    /// Badge classes per state; an unknown state shares the gray badge used for closed accounts.
    /// </summary>
    private static string ClaseEstado(EstadoCuentaBancaria estado) => estado switch
    {
        EstadoCuentaBancaria.Activa => "badge badge-soft-success",
        EstadoCuentaBancaria.Congelada => "badge badge-soft-warning",
        EstadoCuentaBancaria.Cerrada => "badge badge-soft-secondary",
        _ => "badge badge-soft-secondary"
    };

    /// <summary>
    /// Readable state names. Apart from display, ConfirmarCambioEstado lower-cases them for its
    /// success message; unknown values fall back to the enum name.
    /// </summary>
    private static string NombreEstado(EstadoCuentaBancaria estado) => estado switch
    {
        EstadoCuentaBancaria.Activa => "Activa",
        EstadoCuentaBancaria.Congelada => "Congelada",
        EstadoCuentaBancaria.Cerrada => "Cerrada",
        _ => estado.ToString()
    };

    /// <summary>
    /// Readable purpose labels, used by the table, the editor select and the search, so a change
    /// here also changes what the search matches.
    /// </summary>
    private static string NombreProposito(PropositoCuentaBancaria proposito) => proposito switch
    {
        PropositoCuentaBancaria.OperacionGeneral => "Operación general",
        PropositoCuentaBancaria.Cobros => "Cobros",
        PropositoCuentaBancaria.PagosProveedores => "Pagos a proveedores",
        PropositoCuentaBancaria.Nomina => "Nómina",
        PropositoCuentaBancaria.Impuestos => "Impuestos",
        PropositoCuentaBancaria.Ahorro => "Ahorro",
        _ => proposito.ToString()
    };

    /// <summary>
    /// Readable account-type labels for the table and the editor select; unknown values fall back
    /// to the enum name.
    /// </summary>
    private static string NombreTipo(TipodeCuentaBancaria tipo) => tipo switch
    {
        TipodeCuentaBancaria.CuentaCorriente => "Cuenta corriente",
        TipodeCuentaBancaria.CuentaconChequera => "Cuenta con chequera",
        TipodeCuentaBancaria.CuentadeAhorro => "Cuenta de ahorro",
        TipodeCuentaBancaria.CuentadeNomina => "Cuenta de nómina",
        TipodeCuentaBancaria.CuentaenDolares => "Cuenta en dólares",
        _ => tipo.ToString()
    };

    /// <summary>
    /// Describes how long ago the last reconciliation happened; a missing date returns the same
    /// text the table shows for accounts never reconciled.
    /// </summary>
    private static string TextoAntiguedad(DateTime? fecha)
    {
        if (!fecha.HasValue)
        {
            return "Sin corte conciliado";
        }

        // Compares dates only and clamps at zero. A cut dated three days before today gives "Hace
        // 3 día(s)", while today or a future date gives "Conciliada hoy".
        var dias = Math.Max(0, (DateTime.Today - fecha.Value.Date).Days);
        return dias == 0 ? "Conciliada hoy" : $"Hace {dias} día(s)";
    }
}
