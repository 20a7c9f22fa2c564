/*
 * Renders an admin view of one bank account from code, building the render tree by hand rather
 * than from markup. Each time parameters are set it fetches one detail object from the API and
 * keeps it in Detalle, and every render helper reads from that object, so switching tabs fetches
 * nothing more. BuildRenderTree picks one of three states (loading, not found, loaded) and always
 * appends the cut-off dialog, whose form edits Corte in place. Opening the dialog seeds Corte from
 * Detalle, and saving posts Corte and then reloads Detalle, so the summary cards and audit log
 * show the new cut-off. UI flags such as the active tab and the reveal toggle live only in
 * component fields.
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
using Brimezo.Client.BrimezoBlazor.Componentes.Enlace;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.ModalContent;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentasbancarias;

/// <summary>
/// Only users in the admin role reach this page. Because of the guid constraint on the route, a
/// segment that is not a guid never matches, so CuentaId is always a parsed Guid when the component
/// runs.
/// </summary>
[Authorize(Roles = "admin")]
[Route("/cuenta-bancaria/{CuentaId:guid}")]
public class DetalleCuentaBancaria : ComponentBase
{
    /// <summary>
    /// Starts true so the first render, which happens while OnParametersSetAsync is still awaiting
    /// the request, shows the spinner instead of the not-found card.
    /// </summary>
    private bool Cargando = true;
    /// <summary>
    /// Toggled by the header button; while false, the account number and CLABE go through Ocultar
    /// before display.
    /// </summary>
    private bool MostrarDatosSensibles;
    /// <summary>
    /// Drives the dialog's EsVisible parameter; AbrirCorte sets it and CerrarCorte clears it.
    /// </summary>
    private bool MostrarCorte;
    /// <summary>
    /// True only for the duration of the POST in GuardarCorte; it disables both footer buttons and
    /// changes the save label.
    /// </summary>
    private bool GuardandoCorte;
    /// <summary>
    /// Key of the active tab. Only "movimientos" and "importaciones" are matched explicitly, and
    /// any other value renders the audit log.
    /// </summary>
    private string Seccion = "movimientos";
    /// <summary>
    /// Null before the first response and after a failed load; the render helpers assume it is
    /// non-null because they are only reached from the loaded branch.
    /// </summary>
    private CuentaBancariaDetalleDTO? Detalle;
    /// <summary>
    /// Form model for the cut-off dialog, bound field by field in RenderFormularioCorte and sent as
    /// the POST body.
    /// </summary>
    private RegistrarCorteCuentaBancariaDTO Corte = new();

    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;
    /// <summary>
    /// Route value; a change on the same component instance runs OnParametersSetAsync again and so
    /// triggers a fresh load.
    /// </summary>
    [Parameter] public Guid CuentaId { get; set; }

    /// <summary>
    /// Runs on first load and whenever the route parameter changes. Seccion, MostrarDatosSensibles
    /// and the dialog state are not reset here, so they carry over when moving between accounts on
    /// the same instance.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await CargarDetalle();
    }

    /// <summary>
    /// Loads the account detail for CuentaId. On an error response Detalle is cleared and the
    /// response body is shown as an error message, which sends BuildRenderTree to the not-found
    /// card. Otherwise the payload replaces Detalle. Setting and clearing Cargando around the
    /// request keeps the spinner up while it runs.
    /// </summary>
    private async Task CargarDetalle()
    {
        // Also runs on the reload after a saved cut-off, so the whole page shows the spinner until
        // the fresh data arrives.
        Cargando = true;
        var response = await repositorio.Get<CuentaBancariaDetalleDTO>($"api/CuentasBancarias/administracion/{CuentaId}/detalle");
        if (response.Error)
        {
            Detalle = null;
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            Detalle = response.Response;
        }
        Cargando = false;
    }

    /// <summary>
    /// Prepares a fresh form before showing the dialog. The balance defaults to the last statement
    /// balance when there is one and otherwise to the calculated balance; for example, a null
    /// statement balance and a calculated 1250.00 give 1250.00. RowVersion is copied from the
    /// account as loaded, so the request carries the version this page last saw. The null-forgiving
    /// access holds because the only caller is the header button, which is rendered only when
    /// Detalle.Cuenta is present.
    /// </summary>
    private void AbrirCorte()
    {
        Corte = new RegistrarCorteCuentaBancariaDTO
        {
            Fecha = DateTime.Today,
            Saldo = Detalle!.UltimoSaldoEstadoCuenta ?? Detalle.SaldoCalculado,
            RowVersion = Detalle.Cuenta.RowVersion
        };
        MostrarCorte = true;
    }

    /// <summary>
    /// Validates the form, posts it, and on success closes the dialog and reloads. Only the date
    /// and the comment are checked here; the balance is sent as entered, including zero or negative
    /// values.
    /// </summary>
    private async Task GuardarCorte()
    {
        // A default date means the form was reset or the date field never received a value. A
        // comment made only of spaces counts as missing.
        if (Corte.Fecha == default || string.IsNullOrWhiteSpace(Corte.Comentario))
        {
            await mostrarMensajes.MostrarMensajeError("La fecha y el comentario son obligatorios.");
            return;
        }

        // Set before the await so the render that happens during the request disables the footer
        // buttons and shows the saving label.
        GuardandoCorte = true;
        var response = await repositorio.Post($"api/CuentasBancarias/administracion/{CuentaId}/corte", Corte);
        if (response.Error)
        {
            await mostrarMensajes.MostrarMensajeError(await response.GetBody());
        }
        else
        {
            await mostrarMensajes.MostrarMensajeExitoso("Corte conciliado registrado.");
            // Closing first replaces Corte with a new object. The reload then replaces Detalle, so
            // the summary, RowVersion and audit log shown afterwards come from a fresh response.
            CerrarCorte();
            await CargarDetalle();
        }
        // Reached on both the error path and the success path. On error the dialog stays open with
        // the user's input intact, so they can correct it and retry.
        GuardandoCorte = false;
    }

    /// <summary>
    /// Used by Cancel, by the dialog's close callback and after a successful save. Replacing Corte
    /// drops whatever was typed, so reopening always starts from AbrirCorte's defaults.
    /// </summary>
    private void CerrarCorte()
    {
        MostrarCorte = false;
        Corte = new();
    }

    /// <summary>
    /// Returns the pill classes for a tab; the active styling applies only when the tab key equals
    /// Seccion.
    /// </summary>
    private string ClaseTab(string seccion) => Seccion == seccion ? "nav-link active border-0" : "nav-link border-0 bg-transparent";

    /// <summary>
    /// Formats an import's statement period. When both ends are null the whole cell is a single
    /// dash; when one end is missing only that side becomes a dash, so a start with no end renders
    /// as "dd/MM/yyyy – —". In this custom format the slash is replaced by the current culture's
    /// date separator.
    /// </summary>
    private static string FormatoPeriodo(ImportacionCuentaBancariaDTO importacion)
    {
        if (importacion.PeriodoInicio == null && importacion.PeriodoFin == null) return "—";
        return $"{importacion.PeriodoInicio?.ToString("dd/MM/yyyy") ?? "—"} – {importacion.PeriodoFin?.ToString("dd/MM/yyyy") ?? "—"}";
    }

    /// <summary>
    /// Masks an account identifier down to its last four characters. "0123456789" becomes "••••
    /// 6789", and a value of four characters or fewer, such as "12", is shown whole after the dots.
    /// Null, empty or whitespace yields a single dash.
    /// </summary>
    private static string Ocultar(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return "—";
        var ultimos = valor.Length <= 4 ? valor : valor[^4..];
        return $"•••• {ultimos}";
    }

    /// <summary>
    /// Badge class per account state; closed accounts and any unlisted state share the secondary
    /// style.
    /// </summary>
    private static string ClaseEstado(EstadoCuentaBancaria estado) => estado switch
    {
        EstadoCuentaBancaria.Activa => "badge badge-soft-success",
        EstadoCuentaBancaria.Congelada => "badge badge-soft-warning",
        EstadoCuentaBancaria.Cerrada => "badge badge-soft-secondary",
        _ => "badge badge-soft-secondary"
    };

    /// <summary>
    /// Display name per account state; unlisted values fall back to the enum member name.
    /// </summary>
    private static string NombreEstado(EstadoCuentaBancaria estado) => estado switch
    {
        EstadoCuentaBancaria.Activa => "Activa",
        EstadoCuentaBancaria.Congelada => "Congelada",
        EstadoCuentaBancaria.Cerrada => "Cerrada",
        _ => estado.ToString()
    };

    /// <summary>
    /// Labels for account purposes; unlisted values fall back to the enum member name.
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
    /// Labels for account types; unlisted values fall back to the enum member name.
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
    /// Badge class per transaction state; every state not listed, pending included, gets the
    /// warning style.
    /// </summary>
    private static string ClaseMovimiento(EstadoMovimientoBancario estado) => estado switch
    {
        EstadoMovimientoBancario.Conciliado => "badge badge-soft-success",
        EstadoMovimientoBancario.Clasificado => "badge badge-soft-info",
        EstadoMovimientoBancario.Ignorado => "badge badge-soft-secondary",
        _ => "badge badge-soft-warning"
    };

    /// <summary>
    /// Transaction state label; any state not listed is shown as "Pendiente", which matches the
    /// warning badge from ClaseMovimiento.
    /// </summary>
    private static string NombreMovimiento(EstadoMovimientoBancario estado) => estado switch
    {
        EstadoMovimientoBancario.Conciliado => "Conciliado",
        EstadoMovimientoBancario.Clasificado => "Clasificado",
        EstadoMovimientoBancario.Ignorado => "Ignorado",
        _ => "Pendiente"
    };

    /// <summary>
    /// Audit-log action label; unlisted actions show the enum member name.
    /// </summary>
    private static string NombreAccion(AccionCuentaBancaria accion) => accion switch
    {
        AccionCuentaBancaria.Creada => "Cuenta creada",
        AccionCuentaBancaria.Actualizada => "Cuenta actualizada",
        AccionCuentaBancaria.EstadoCambiado => "Estado cambiado",
        AccionCuentaBancaria.PredeterminadaCambiada => "Predeterminada actualizada",
        AccionCuentaBancaria.CorteConciliacionRegistrado => "Corte conciliado",
        _ => accion.ToString()
    };

    /// <summary>
    /// Builds the page by hand. Each call site uses a fixed literal sequence number so the
    /// renderer's diff can match frames between renders, and any new frame should get a number that
    /// keeps the source order. The three branches are mutually exclusive. The dialog after them is
    /// emitted in every branch, so its visibility depends only on MostrarCorte.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Cargando)
        {
            builder.OpenComponent<BarraProgresivaCircular>(0);
            builder.AddComponentParameter(1, "IsLoading", true);
            builder.CloseComponent();
        }
        else if (Detalle?.Cuenta == null)
        {
            // Reached when loading failed or the payload carries no account; the card offers a
            // link back to the account list.
            builder.OpenComponent<Card>(2);
            builder.AddComponentParameter(3, "Class", "card");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardContenido>(5);
                card.AddComponentParameter(6, "Class", "card-body text-center p-5");
                card.AddComponentParameter(7, "ChildContent", (RenderFragment)(contenido =>
                {
                    contenido.OpenComponent<Texto>(8);
                    contenido.AddComponentParameter(9, "Typo", Typo.h5);
                    // Contenido wraps plain text as a child-content fragment for components that
                    // take one.
                    contenido.AddComponentParameter(10, "ChildContent", Contenido("No se encontró la cuenta bancaria"));
                    contenido.CloseComponent();
                    contenido.OpenComponent<Enlace>(13);
                    contenido.AddComponentParameter(14, "Class", "btn btn-falcon-default btn-sm mt-3");
                    contenido.AddComponentParameter(15, "Href", "cuentas-bancarias-empresas");
                    contenido.AddComponentParameter(16, "ChildContent", Contenido("Volver a cuentas bancarias"));
                    contenido.CloseComponent();
                }));
                card.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            // Loaded branch, rendered in this order: header card, summary row, account data card,
            // tab strip, and the table for the active tab.
            builder.OpenComponent<Card>(18);
            builder.AddComponentParameter(19, "Class", "card mb-3");
            builder.AddComponentParameter(20, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(21);
                card.AddComponentParameter(22, "Class", "card-header");
                card.AddComponentParameter(23, "ChildContent", (RenderFragment)RenderEncabezado);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            // RenderResumen writes straight into this builder rather than into a fragment, so its
            // frames sit at this level between the header card and the data card.
            RenderResumen(builder);

            builder.OpenComponent<Card>(138);
            builder.AddComponentParameter(139, "Class", "card mb-3");
            builder.AddComponentParameter(140, "ChildContent", (RenderFragment)(card =>
            {
                card.OpenComponent<CardCabecera>(141);
                card.AddComponentParameter(142, "Class", "card-header");
                card.AddComponentParameter(143, "ChildContent", (RenderFragment)RenderCabeceraDatos);
                card.CloseComponent();
                card.OpenComponent<CardContenido>(166);
                card.AddComponentParameter(167, "Class", "card-body");
                card.AddComponentParameter(168, "ChildContent", (RenderFragment)RenderDatosCuenta);
                card.CloseComponent();
            }));
            builder.CloseComponent();

            builder.OpenElement(222, "ul");
            builder.AddAttribute(223, "class", "nav nav-pills mb-3");
            // The movements tab count uses TotalMovimientos from the server, while the table shows
            // only MovimientosRecientes, so the number on the tab can exceed the rows listed. The
            // other two counts are the lengths of the lists they show.
            RenderPestana(builder, "movimientos", "Movimientos", Detalle.TotalMovimientos);
            RenderPestana(builder, "importaciones", "Estados de cuenta", Detalle.Importaciones.Count);
            RenderPestana(builder, "bitacora", "Bitácora", Detalle.Bitacora.Count);
            builder.CloseElement();

            // Picks which table fills the single tab card; all three use the same RenderTarjeta
            // wrapper with a different title and body.
            if (Seccion == "movimientos")
            {
                RenderTarjeta(builder, "Movimientos recientes", RenderMovimientos);
            }
            else if (Seccion == "importaciones")
            {
                RenderTarjeta(builder, "Estados de cuenta importados", RenderImportaciones);
            }
            else
            {
                RenderTarjeta(builder, "Bitácora de administración", RenderBitacora);
            }
        }

        // The dialog is rendered without built-in buttons, and its footer comes from
        // RenderPieCorte. Closing it from its own control runs CerrarCorte, which discards the
        // form.
        builder.OpenComponent<ModalContent>(395);
        builder.AddComponentParameter(396, "EsVisible", MostrarCorte);
        builder.AddComponentParameter(397, "Titulo", "Registrar corte conciliado");
        builder.AddComponentParameter(398, "BotonesModal", ModalContent.TiposdeBoton.SinBtn);
        builder.AddComponentParameter(399, "OnClose", EventCallback.Factory.Create<bool>(this, CerrarCorte));
        builder.AddComponentParameter(400, "ChildContent", (RenderFragment)RenderFormularioCorte);
        builder.AddComponentParameter(439, "ModalPie", (RenderFragment)RenderPieCorte);
        builder.CloseComponent();
    }

    /// <summary>
    /// Turns a string into a fragment that emits it as text; a null string renders nothing.
    /// </summary>
    private static RenderFragment Contenido(string? texto) => builder => builder.AddContent(0, texto);

    /// <summary>
    /// Header row: back button, account name with state and default badges, the line of company,
    /// bank and currency, the reconciliation link and the cut-off button.
    /// </summary>
    private void RenderEncabezado(RenderTreeBuilder builder)
    {
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "row align-items-center");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "col");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "class", "btn btn-link btn-sm p-0 text-600 mb-2");
        // Navigates to the account list through a path relative to the app's base address.
        builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("cuentas-bancarias-empresas")));
        builder.OpenComponent<Icono>(32);
        builder.AddComponentParameter(33, "Icon", "fas fa-arrow-left mr-1");
        builder.CloseComponent();
        builder.AddContent(34, "Cuentas bancarias");
        builder.CloseElement();

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "d-flex align-items-center flex-wrap");
        builder.OpenComponent<Texto>(38);
        builder.AddComponentParameter(39, "Typo", Typo.h5);
        builder.AddComponentParameter(40, "Class", "mb-0 mr-2");
        builder.AddComponentParameter(41, "ChildContent", Contenido(Detalle!.Cuenta.Nombre));
        builder.CloseComponent();
        builder.OpenElement(44, "span");
        builder.AddAttribute(45, "class", ClaseEstado(Detalle.Cuenta.Estado));
        builder.AddContent(46, NombreEstado(Detalle.Cuenta.Estado));
        builder.CloseElement();
        if (Detalle.Cuenta.EsPredeterminada)
        {
            // The markup here is a fixed string, so no account data passes through
            // AddMarkupContent.
            builder.AddMarkupContent(47, "<span class=\"badge badge-soft-info ml-2\">Predeterminada</span>");
        }
        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "text-500 fs--1 mt-1");
        // Company, bank and currency are separate text frames joined by middle dots; a null value
        // leaves an empty slot between the separators.
        builder.AddContent(51, Detalle.Empresa);
        builder.AddContent(52, " · ");
        builder.AddContent(53, Detalle.Cuenta.Banco);
        builder.AddContent(54, " · ");
        builder.AddContent(55, Detalle.Cuenta.Moneda);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "col-auto");
        builder.OpenComponent<Enlace>(59);
        builder.AddComponentParameter(60, "Class", "btn btn-falcon-default btn-sm mr-2");
        builder.AddComponentParameter(61, "Href", "bancos/conciliacion");
        builder.AddComponentParameter(62, "ChildContent", (RenderFragment)(enlace =>
        {
            enlace.OpenComponent<Icono>(63);
            enlace.AddComponentParameter(64, "Icon", "fas fa-balance-scale mr-1");
            enlace.CloseComponent();
            enlace.AddContent(65, "Conciliar");
        }));
        builder.CloseComponent();
        // Closed accounts get no cut-off button, so AbrirCorte cannot be reached for them from
        // this page.
        if (Detalle.Cuenta.Estado != EstadoCuentaBancaria.Cerrada)
        {
            builder.OpenComponent<Boton>(66);
            builder.AddComponentParameter(67, "Class", "btn btn-primary btn-sm");
            builder.AddComponentParameter(68, "ButtonType", ButtonType.Button);
            // The click handler is passed to Boton as a component parameter named onclick.
            builder.AddComponentParameter(69, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirCorte));
            builder.AddComponentParameter(70, "ChildContent", (RenderFragment)(boton =>
            {
                boton.OpenComponent<Icono>(71);
                boton.AddComponentParameter(72, "Icon", "fas fa-calendar-check mr-1");
                boton.CloseComponent();
                boton.AddContent(73, "Registrar corte");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Four summary cards: calculated balance, last bank balance with its difference, pending
    /// transaction count and last reconciled cut-off. Money uses the "C" format, which takes its
    /// symbol and grouping from the current culture, not from the account's currency.
    /// </summary>
    private void RenderResumen(RenderTreeBuilder builder)
    {
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "row mb-3");

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "col-sm-6 col-xl-3 mb-2");
        builder.OpenElement(78, "div");
        builder.AddAttribute(79, "class", "card h-100 border");
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "card-body");
        builder.AddMarkupContent(82, "<div class=\"text-500 fs--2 text-uppercase\">Saldo calculado</div>");
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "h4 mb-0");
        builder.AddContent(85, Detalle!.SaldoCalculado.ToString("C"));
        builder.CloseElement();
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "text-500 fs--2");
        builder.AddContent(89, "Desde ");
        // When there is no opening-balance date the caption reads "Desde el primer movimiento".
        builder.AddContent(90, Detalle.Cuenta.FechaSaldoInicial?.ToString("dd/MM/yyyy") ?? "el primer movimiento");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(92, "div");
        builder.AddAttribute(93, "class", "col-sm-6 col-xl-3 mb-2");
        builder.OpenElement(94, "div");
        builder.AddAttribute(95, "class", "card h-100 border");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "card-body");
        builder.AddMarkupContent(98, "<div class=\"text-500 fs--2 text-uppercase\">Último saldo bancario</div>");
        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "h4 mb-0");
        builder.AddContent(101, Detalle.UltimoSaldoEstadoCuenta?.ToString("C") ?? "—");
        builder.CloseElement();
        // The difference line appears only when the server supplies a value. Its colour uses a
        // one-cent tolerance: 0.01 or -0.01 stays green, while 0.02 turns red.
        if (Detalle.DiferenciaSaldoEstadoCuenta is decimal diferencia)
        {
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "class", "fs--2 " + (Math.Abs(diferencia) > 0.01m ? "text-danger" : "text-success"));
            builder.AddContent(104, "Diferencia: ");
            builder.AddContent(105, diferencia.ToString("C"));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "col-sm-6 col-xl-3 mb-2");
        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "card h-100 border");
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "card-body");
        builder.AddMarkupContent(113, "<div class=\"text-500 fs--2 text-uppercase\">Pendientes</div>");
        builder.OpenElement(114, "div");
        // Any pending transaction turns the count amber; zero shows green.
        builder.AddAttribute(115, "class", "h4 mb-0 " + (Detalle.MovimientosPendientes > 0 ? "text-warning" : "text-success"));
        builder.AddContent(116, Detalle.MovimientosPendientes);
        builder.CloseElement();
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "text-500 fs--2");
        builder.AddContent(120, "de ");
        builder.AddContent(121, Detalle.TotalMovimientos);
        builder.AddContent(122, " movimientos");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(124, "div");
        builder.AddAttribute(125, "class", "col-sm-6 col-xl-3 mb-2");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "card h-100 border");
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "card-body");
        builder.AddMarkupContent(130, "<div class=\"text-500 fs--2 text-uppercase\">Último corte conciliado</div>");
        builder.OpenElement(131, "div");
        builder.AddAttribute(132, "class", "h5 mb-0");
        // Before any reconciliation the date reads "Pendiente" and the caption below reports that
        // no balance is recorded.
        builder.AddContent(133, Detalle.Cuenta.FechaUltimaConciliacion?.ToString("dd/MM/yyyy") ?? "Pendiente");
        builder.CloseElement();
        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "text-500 fs--2");
        builder.AddContent(137, Detalle.Cuenta.SaldoUltimaConciliacion?.ToString("C") ?? "Sin saldo registrado");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Title row for the account data card with the show/hide toggle. The button's icon and label
    /// both follow MostrarDatosSensibles, so they always describe what the next click will do.
    /// </summary>
    private void RenderCabeceraDatos(RenderTreeBuilder builder)
    {
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "row align-items-center");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "col");
        builder.OpenComponent<Texto>(148);
        builder.AddComponentParameter(149, "Typo", Typo.h6);
        builder.AddComponentParameter(150, "Class", "mb-0");
        builder.AddComponentParameter(151, "ChildContent", Contenido("Datos de la cuenta"));
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(154, "div");
        builder.AddAttribute(155, "class", "col-auto");
        builder.OpenComponent<Boton>(156);
        builder.AddComponentParameter(157, "Class", "btn btn-falcon-default btn-sm");
        builder.AddComponentParameter(158, "ButtonType", ButtonType.Button);
        // The lambda flips the flag, and the event callback's rerender lets RenderDatosCuenta pick
        // masked or full values.
        builder.AddComponentParameter(159, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MostrarDatosSensibles = !MostrarDatosSensibles));
        builder.AddComponentParameter(160, "ChildContent", (RenderFragment)(boton =>
        {
            boton.OpenComponent<Icono>(161);
            boton.AddComponentParameter(162, "Icon", MostrarDatosSensibles ? "fas fa-eye-slash mr-1" : "fas fa-eye mr-1");
            boton.CloseComponent();
            boton.AddContent(164, MostrarDatosSensibles ? "Ocultar datos" : "Mostrar datos");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Grid of account fields. Only the account number and CLABE are masked; every other field is
    /// always shown in full.
    /// </summary>
    private void RenderDatosCuenta(RenderTreeBuilder builder)
    {
        var cuenta = Detalle!.Cuenta;

        builder.OpenElement(169, "div");
        builder.AddAttribute(170, "class", "row");
        RenderDato(builder, "col-md-3 mb-3", "Número de cuenta", MostrarDatosSensibles ? cuenta.NumeroCuenta : Ocultar(cuenta.NumeroCuenta));
        // A missing CLABE shows a dash in both modes, because Ocultar also returns a dash for
        // null.
        RenderDato(builder, "col-md-3 mb-3", "CLABE", MostrarDatosSensibles ? cuenta.Clabe ?? "—" : Ocultar(cuenta.Clabe));
        RenderDato(builder, "col-md-3 mb-3", "Propósito", NombreProposito(cuenta.Proposito));
        RenderDato(builder, "col-md-3 mb-3", "Tipo", NombreTipo(cuenta.TipoCuenta));
        // "0.####" keeps up to four decimals and prints no trailing zeros, so a whole number
        // prints without a decimal point. A null account number leaves the text starting with " ·
        // ".
        RenderDato(builder, "col-md-6 mb-3", "Cuenta contable", $"{cuenta.NumeroCuentaContable?.ToString("0.####")} · {cuenta.CuentaContable}");
        RenderDato(builder, "col-md-3 mb-3", "Saldo inicial", cuenta.SaldoInicial.ToString("C"));
        RenderDato(builder, "col-md-3 mb-3", "Fecha saldo inicial", cuenta.FechaSaldoInicial?.ToString("dd/MM/yyyy") ?? "—");
        // Closed accounts get a full-width note with the closing time and reason; a missing time
        // shows a dash and a missing reason shows a default text.
        if (cuenta.Estado == EstadoCuentaBancaria.Cerrada)
        {
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "col-12");
            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "alert alert-secondary mb-0");
            builder.AddContent(218, "Cerrada el ");
            builder.AddContent(219, cuenta.FechaCierre?.ToString("dd/MM/yyyy HH:mm") ?? "—");
            builder.AddContent(220, ": ");
            builder.AddContent(221, cuenta.MotivoCierre ?? "Sin comentario");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one labelled value cell. Its sequence numbers restart at 0 on every call, as in a loop
    /// body, so the order of calls in RenderDatosCuenta decides which frames are matched across
    /// renders.
    /// </summary>
    private static void RenderDato(RenderTreeBuilder builder, string clase, string etiqueta, string? valor)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", clase);
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "text-500 fs--2");
        builder.AddContent(4, etiqueta);
        builder.CloseElement();
        builder.OpenElement(5, "strong");
        builder.AddContent(6, valor);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one tab pill showing the label with its count in parentheses, for example "Bitácora
    /// (3)".
    /// </summary>
    private void RenderPestana(RenderTreeBuilder builder, string seccion, string texto, int cantidad)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "nav-item");
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "class", ClaseTab(seccion));
        // The lambda captures this call's seccion, so each pill sets Seccion to its own key, and
        // the callback's rerender swaps the tab card.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seccion = seccion));
        builder.AddContent(5, $"{texto} ({cantidad})");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a body fragment in a card with an h6 title. The body sits in a card body with no
    /// padding, so tables reach the card edges.
    /// </summary>
    private static void RenderTarjeta(RenderTreeBuilder builder, string titulo, RenderFragment cuerpo)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<CardCabecera>(3);
            card.AddComponentParameter(4, "Class", "card-header");
            card.AddComponentParameter(5, "ChildContent", (RenderFragment)(cabecera =>
            {
                cabecera.OpenComponent<Texto>(6);
                cabecera.AddComponentParameter(7, "Typo", Typo.h6);
                cabecera.AddComponentParameter(8, "Class", "mb-0");
                cabecera.AddComponentParameter(9, "ChildContent", Contenido(titulo));
                cabecera.CloseComponent();
            }));
            card.CloseComponent();
            card.OpenComponent<CardContenido>(10);
            card.AddComponentParameter(11, "Class", "card-body p-0");
            card.AddComponentParameter(12, "ChildContent", cuerpo);
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// One table cell with a class; null text produces an empty cell.
    /// </summary>
    private static void RenderCelda(RenderTreeBuilder builder, string clase, string? texto)
    {
        builder.OpenElement(0, "td");
        builder.AddAttribute(1, "class", clase);
        builder.AddContent(2, texto);
        builder.CloseElement();
    }

    /// <summary>
    /// Recent transactions table. When the list is empty a message is shown instead, so no empty
    /// table is drawn.
    /// </summary>
    private void RenderMovimientos(RenderTreeBuilder builder)
    {
        if (!Detalle!.MovimientosRecientes.Any())
        {
            builder.AddMarkupContent(265, "<div class=\"p-4 text-center text-500\">Aún no hay movimientos importados para esta cuenta.</div>");
            return;
        }

        builder.OpenElement(266, "div");
        builder.AddAttribute(267, "class", "table-responsive");
        builder.OpenElement(268, "table");
        builder.AddAttribute(269, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(270, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th>Concepto</th><th>Referencia</th><th>Estado</th><th class=\"text-right\">Retiro</th><th class=\"text-right\">Depósito</th><th class=\"text-right\">Saldo</th></tr></thead>");
        builder.OpenElement(271, "tbody");
        foreach (var movimiento in Detalle.MovimientosRecientes)
        {
            builder.OpenElement(272, "tr");
            RenderCelda(builder, "align-middle", movimiento.Fecha.ToString("dd/MM/yyyy"));
            RenderCelda(builder, "align-middle", movimiento.Concepto);
            // The reference column prefers Referencia, then CveRastreo, then a dash.
            RenderCelda(builder, "align-middle", movimiento.Referencia ?? movimiento.CveRastreo ?? "—");
            builder.OpenElement(285, "td");
            builder.AddAttribute(286, "class", "align-middle");
            builder.OpenElement(287, "span");
            builder.AddAttribute(288, "class", ClaseMovimiento(movimiento.Estado));
            builder.AddContent(289, NombreMovimiento(movimiento.Estado));
            builder.CloseElement();
            builder.CloseElement();
            // Withdrawal, deposit and running balance are each optional; a missing amount shows a
            // dash rather than zero.
            RenderCelda(builder, "align-middle text-right text-danger", movimiento.Retiro?.ToString("C") ?? "—");
            RenderCelda(builder, "align-middle text-right text-success", movimiento.Deposito?.ToString("C") ?? "—");
            RenderCelda(builder, "align-middle text-right", movimiento.Saldo?.ToString("C") ?? "—");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Imported statements table, with the same empty-list message in place of an empty table as
    /// the transactions tab.
    /// </summary>
    private void RenderImportaciones(RenderTreeBuilder builder)
    {
        if (!Detalle!.Importaciones.Any())
        {
            builder.AddMarkupContent(317, "<div class=\"p-4 text-center text-500\">No se han importado estados de cuenta.</div>");
            return;
        }

        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "table-responsive");
        builder.OpenElement(320, "table");
        builder.AddAttribute(321, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(322, "<thead class=\"bg-200 text-900\"><tr><th>Archivo</th><th>Importado</th><th>Periodo</th><th>Movimientos</th><th>Pendientes</th><th class=\"text-right\">Saldo final</th></tr></thead>");
        builder.OpenElement(323, "tbody");
        foreach (var importacion in Detalle.Importaciones)
        {
            builder.OpenElement(324, "tr");
            RenderCelda(builder, "align-middle", importacion.NombreArchivo);
            RenderCelda(builder, "align-middle", importacion.FechaImportacion.ToString("dd/MM/yyyy HH:mm"));
            RenderCelda(builder, "align-middle", FormatoPeriodo(importacion));
            RenderCelda(builder, "align-middle", importacion.TotalMovimientos.ToString());
            builder.OpenElement(341, "td");
            builder.AddAttribute(342, "class", "align-middle");
            builder.OpenElement(343, "span");
            // Imports with pending transactions are highlighted amber; zero shows green.
            builder.AddAttribute(344, "class", importacion.Pendientes > 0 ? "text-warning" : "text-success");
            builder.AddContent(345, importacion.Pendientes);
            builder.CloseElement();
            builder.CloseElement();
            RenderCelda(builder, "align-middle text-right", importacion.SaldoFinal?.ToString("C") ?? "—");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Audit log table, with the same empty-list message in place of an empty table.
    /// </summary>
    private void RenderBitacora(RenderTreeBuilder builder)
    {
        if (!Detalle!.Bitacora.Any())
        {
            builder.AddMarkupContent(365, "<div class=\"p-4 text-center text-500\">No hay eventos registrados todavía.</div>");
            return;
        }

        builder.OpenElement(366, "div");
        builder.AddAttribute(367, "class", "table-responsive");
        builder.OpenElement(368, "table");
        builder.AddAttribute(369, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(370, "<thead class=\"bg-200 text-900\"><tr><th>Fecha</th><th>Acción</th><th>Cambio</th><th>Comentario</th><th>Usuario</th></tr></thead>");
        builder.OpenElement(371, "tbody");
        foreach (var evento in Detalle.Bitacora)
        {
            builder.OpenElement(372, "tr");
            RenderCelda(builder, "align-middle", evento.Fecha.ToString("dd/MM/yyyy HH:mm"));
            RenderCelda(builder, "align-middle", NombreAccion(evento.Accion));
            builder.OpenElement(381, "td");
            builder.AddAttribute(382, "class", "align-middle");
            // The change cell is filled only when at least one side has text. A null side then
            // shows as a dash, so null and "Activa" give "— → Activa".
            if (!string.IsNullOrWhiteSpace(evento.EstadoAnterior) || !string.IsNullOrWhiteSpace(evento.EstadoNuevo))
            {
                builder.OpenElement(383, "span");
                builder.AddContent(384, evento.EstadoAnterior ?? "—");
                builder.AddContent(385, " → ");
                builder.AddContent(386, evento.EstadoNuevo ?? "—");
                builder.CloseElement();
            }
            builder.CloseElement();
            RenderCelda(builder, "align-middle", evento.Comentario);
            // Falls back to the user id when the event has no display name.
            RenderCelda(builder, "align-middle", evento.Usuario ?? evento.UsuarioId);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Dialog body with date, balance and comment inputs bound by hand to Corte. Each input formats
    /// its value on render and parses it on change. SetUpdatesAttributeName marks value as the
    /// attribute that onchange updates, which keeps the field and Corte in step.
    /// </summary>
    private void RenderFormularioCorte(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(401, "<div class=\"alert alert-info py-2\">Solo puede cerrarse una fecha sin movimientos pendientes. El corte quedará registrado en la bitácora.</div>");

        builder.OpenElement(402, "div");
        builder.AddAttribute(403, "class", "form-group");
        builder.OpenComponent<InputLabel>(404);
        builder.AddComponentParameter(405, "ChildContent", Contenido("Fecha del corte *"));
        builder.CloseComponent();
        builder.OpenElement(408, "input");
        builder.AddAttribute(409, "class", "form-control form-control-sm");
        builder.AddAttribute(410, "type", "date");
        // Date inputs exchange values as "yyyy-MM-dd", so formatting and parsing both use that
        // pattern with the invariant culture, whatever the user's locale.
        builder.AddAttribute(411, "value", BindConverter.FormatValue(Corte.Fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(412, "onchange", EventCallback.Factory.CreateBinder(this, (DateTime valor) => Corte.Fecha = valor, Corte.Fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(414, "div");
        builder.AddAttribute(415, "class", "form-group");
        builder.OpenComponent<InputLabel>(416);
        builder.AddComponentParameter(417, "ChildContent", Contenido("Saldo conciliado *"));
        builder.CloseComponent();
        builder.OpenElement(420, "input");
        builder.AddAttribute(421, "class", "form-control form-control-sm");
        builder.AddAttribute(422, "type", "number");
        builder.AddAttribute(423, "step", "0.01");
        // The invariant culture keeps the dot as the decimal separator, which is what number
        // inputs use; the step of 0.01 lets the browser accept cents.
        builder.AddAttribute(424, "value", BindConverter.FormatValue(Corte.Saldo, CultureInfo.InvariantCulture));
        builder.AddAttribute(425, "onchange", EventCallback.Factory.CreateBinder(this, (decimal valor) => Corte.Saldo = valor, Corte.Saldo, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(427, "div");
        builder.AddAttribute(428, "class", "form-group");
        builder.OpenComponent<InputLabel>(429);
        builder.AddComponentParameter(430, "ChildContent", Contenido("Comentario *"));
        builder.CloseComponent();
        builder.OpenElement(433, "textarea");
        builder.AddAttribute(434, "class", "form-control");
        builder.AddAttribute(435, "rows", "3");
        // Only the browser enforces the 500-character limit; GuardarCorte does not check the
        // length.
        builder.AddAttribute(436, "maxlength", "500");
        builder.AddAttribute(437, "value", BindConverter.FormatValue(Corte.Comentario));
        builder.AddAttribute(438, "onchange", EventCallback.Factory.CreateBinder(this, (string valor) => Corte.Comentario = valor, Corte.Comentario));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Footer buttons for the dialog. Both are disabled while GuardandoCorte is true, which stops a
    /// second POST from starting and stops the form from being discarded mid-request.
    /// </summary>
    private void RenderPieCorte(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Boton>(440);
        builder.AddComponentParameter(441, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(442, "Class", "btn btn-sm btn-secondary");
        builder.AddComponentParameter(443, "Disabled", GuardandoCorte);
        builder.AddComponentParameter(444, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CerrarCorte));
        builder.AddComponentParameter(445, "ChildContent", Contenido("Cancelar"));
        builder.CloseComponent();

        builder.OpenComponent<Boton>(448);
        builder.AddComponentParameter(449, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(450, "Class", "btn btn-sm btn-primary");
        builder.AddComponentParameter(451, "Disabled", GuardandoCorte);
        builder.AddComponentParameter(452, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, GuardarCorte));
        builder.AddComponentParameter(453, "ChildContent", (RenderFragment)(boton =>
        {
            boton.OpenComponent<Icono>(454);
            boton.AddComponentParameter(455, "Icon", "fas fa-check mr-1");
            boton.CloseComponent();
            // The same flag switches the label to "Guardando..." while the request runs.
            boton.AddContent(456, GuardandoCorte ? "Guardando..." : "Registrar corte");
        }));
        builder.CloseComponent();
    }
}
