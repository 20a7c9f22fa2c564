/*
 * Renders the monthly expenses page by hand into a Blazor render tree. The page has a header,
 * notices, a month and search toolbar, optional filters, summary cards and view tabs, then one of
 * four lists, then a modal dialog whenever Modal holds a value. The drawing methods only read
 * shared component state: Vista, Modal, filters, Datos, Catalogos and the edit objects. Input
 * flows back through binders and event callbacks that assign that state or call handlers such as
 * Guardar, Cerrar and Cargar. Every callback uses this component as receiver, so each handled
 * event re-renders and a new Vista or Modal value becomes visible at once.
 */
namespace Brimezo.Client.Pages.gastos;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Pendientes;

/// <summary>
/// Módulo mensual de gastos, servicios y pagos por período devengado.
/// </summary>
public partial class GastosMensuales : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Builds the page without markup, so every call carries a fixed sequence number that the
    /// Blazor diff uses to match frames between renders. A number must stay constant for its call
    /// site and should increase in source order. Loops reuse the same numbers on every pass and
    /// rely on SetKey where rows can move.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The page section opened here stays open through all the drawing calls below and closes
        // only after the active view, so everything but the dialog becomes its content.
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "gastos-page");
        builder.AddAttribute(2, "aria-labelledby", "gastos-title");
        // aria-busy follows Cargando, the same flag that disables the month arrows and the create
        // buttons and that replaces the list with a spinner below.
        builder.AddAttribute(3, "aria-busy", Cargando);

        // Drawing order matches visual order: title, then notices, then toolbar. DibujarAvisos
        // must come before the toolbar so errors appear above the controls that caused them.
        DibujarEncabezado(builder);
        DibujarAvisos(builder);
        DibujarBarra(builder);

        // The filter panel is drawn only while VerFiltros is true. Its values live in component
        // fields, so hiding the panel does not clear them.
        if (VerFiltros)
            DibujarFiltros(builder);

        // Shown whenever either location filter has a value, placed just before the summary cards
        // it qualifies. Sequence 129 lies between the filter panel's numbers and the summary's, so
        // the numbers keep increasing in drawing order.
        if (SucursalFiltro.HasValue || CentroFiltro.HasValue)
            builder.AddMarkupContent(129, "<p class=\"gastos-hint\">Los indicadores muestran el total de las facturas que incluyen esta ubicación. Consulta «Por ubicación» para ver únicamente su parte del gasto.</p>");

        // The summary and tabs are drawn even while loading. Only the list area below is swapped
        // for the spinner, so the layout does not jump when data arrives.
        DibujarResumen(builder);
        DibujarPestanas(builder);

        // While Cargando is true only the spinner is drawn, so no list method runs against data
        // that is still arriving. Otherwise Vista selects exactly one view. A Vista value outside
        // the four known strings draws no list at all.
        if (Cargando)
            builder.AddMarkupContent(202, "<div class=\"gastos-empty\" role=\"status\"><span class=\"spinner-border text-primary\"></span><p>Cargando los gastos…</p></div>");
        else if (Vista == "facturas")
            DibujarFacturas(builder);
        else if (Vista == "servicios")
            DibujarServicios(builder);
        else if (Vista == "centros")
            DibujarCentros(builder);
        else if (Vista == "nomina")
            DibujarNomina(builder);

        // Closes the page section before the dialog is drawn, so the overlay is a sibling of the
        // page content rather than nested inside it.
        builder.CloseElement();

        // Modal serves as the open flag: any non-null value draws the dialog, and DibujarDialogo
        // uses its exact text to choose the form.
        if (Modal != null)
            DibujarDialogo(builder);
    }

    /// <summary>
    /// Draws the title block and the two create buttons. Both buttons stay disabled until
    /// CatalogosListos is true, and while Cargando. The dialogs they open fill their selectors from
    /// Catalogos. A false disabled value makes Blazor omit the attribute, so the buttons become
    /// clickable as soon as both conditions clear.
    /// </summary>
    private void DibujarEncabezado(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "header");
        builder.AddAttribute(5, "class", "gastos-header");
        builder.AddMarkupContent(6, "<div><div class=\"gastos-eyebrow\">CONTROL DE GASTOS</div><h1 id=\"gastos-title\">Gastos y servicios</h1><p>Lo que se debe, lo que se pagó y dónde se utiliza.</p></div>");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "gastos-actions");

        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "btn btn-light");
        builder.AddAttribute(11, "disabled", !CatalogosListos || Cargando);
        // Method groups are wrapped by the factory with this component as receiver, so after
        // AbrirServicio or NuevaFactura sets Modal the page re-renders and the dialog appears.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirServicio));
        builder.AddContent(13, "Nuevo servicio");
        builder.CloseElement();

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn btn-primary");
        builder.AddAttribute(16, "disabled", !CatalogosListos || Cargando);
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaFactura));
        builder.AddContent(18, "+ Registrar factura");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void DibujarAvisos(RenderTreeBuilder builder)
    {
        // The page-level error banner is hidden while a dialog is open, because DibujarDialogo
        // shows the same Error inside the dialog body. A message therefore appears in only one
        // place. Outside a dialog the banner offers Reintentar, which calls Cargar again.
        if (!string.IsNullOrEmpty(Error) && Modal == null)
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "alert alert-danger");
            builder.AddAttribute(21, "role", "alert");
            builder.AddContent(22, Error);
            builder.AddContent(23, " ");
            builder.OpenElement(24, "button");
            builder.AddAttribute(25, "class", "btn btn-link");
            builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cargar));
            builder.AddContent(27, "Reintentar");
            builder.CloseElement();
            builder.CloseElement();
        }

        // The success notice Aviso has no Modal condition, so it stays visible behind an open
        // dialog as well.
        if (!string.IsNullOrEmpty(Aviso))
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "alert alert-success");
            builder.AddAttribute(30, "role", "status");
            builder.AddContent(31, Aviso);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Draws the toolbar: a month stepper with a month picker, the search box, the currency filter
    /// and the filter toggle with its active count.
    /// </summary>
    private void DibujarBarra(RenderTreeBuilder builder)
    {
        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "gastos-toolbar");

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "gastos-month");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-light");
        builder.AddAttribute(38, "aria-label", "Mes anterior");
        builder.AddAttribute(39, "disabled", Cargando);
        // Each arrow calls CambiarMes with a step of -1 or +1 through a lambda. Both are disabled
        // while Cargando, so the month cannot be stepped while a load is in progress.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarMes(-1)));
        builder.AddMarkupContent(41, "‹");
        builder.CloseElement();
        builder.AddMarkupContent(42, "<label class=\"sr-only\" for=\"gastos-mes\">Mes</label>");
        builder.OpenElement(43, "input");
        builder.AddAttribute(44, "id", "gastos-mes");
        builder.AddAttribute(45, "type", "month");
        // The picker is limited by min and max and shows MesTexto. A chosen month reaches
        // SeleccionarMes with the raw ChangeEventArgs instead of a binder, so that method alone
        // turns the text into the month.
        builder.AddAttribute(46, "min", "2000-01");
        builder.AddAttribute(47, "max", "2100-12");
        builder.AddAttribute(48, "value", MesTexto);
        builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SeleccionarMes));
        builder.CloseElement();
        builder.OpenElement(50, "button");
        builder.AddAttribute(51, "class", "btn btn-light");
        builder.AddAttribute(52, "aria-label", "Mes siguiente");
        builder.AddAttribute(53, "disabled", Cargando);
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CambiarMes(1)));
        builder.AddMarkupContent(55, "›");
        builder.CloseElement();
        builder.CloseElement();

        // Visually hidden labels keep each control named for screen readers, without showing text
        // in the compact toolbar.
        builder.AddMarkupContent(57, "<label class=\"sr-only\" for=\"gastos-buscar\">Buscar gastos o servicios</label>");
        builder.OpenElement(58, "input");
        builder.AddAttribute(59, "id", "gastos-buscar");
        builder.AddAttribute(60, "class", "form-control gastos-search");
        builder.AddAttribute(61, "placeholder", "Buscar proveedor, servicio o factura…");
        builder.AddAttribute(62, "value", BindConverter.FormatValue(Busqueda));
        // Search binds on oninput, so Busqueda changes with every keystroke and the filtered lists
        // are recomputed on each render. SetUpdatesAttributeName tells the renderer that this
        // event updates value, which keeps the DOM value and the field in step.
        builder.AddAttribute(63, "oninput", EventCallback.Factory.CreateBinder(this, valor => Busqueda = valor, Busqueda));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.AddMarkupContent(65, "<label class=\"sr-only\" for=\"gastos-moneda\">Moneda</label>");
        builder.OpenElement(66, "select");
        builder.AddAttribute(67, "id", "gastos-moneda");
        builder.AddAttribute(68, "class", "form-control");
        builder.AddAttribute(69, "value", BindConverter.FormatValue(MonedaFiltro));
        // The currency filter binds on change. MonedaFiltro is also written by the notice button
        // in DibujarResumen. The select therefore always shows the field through FormatValue
        // instead of keeping state of its own.
        builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, valor => MonedaFiltro = valor, MonedaFiltro));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(71, "option");
        builder.AddAttribute(72, "value", "MXN");
        builder.AddMarkupContent(73, "MXN · Pesos");
        builder.CloseElement();
        builder.OpenElement(74, "option");
        builder.AddAttribute(75, "value", "USD");
        builder.AddMarkupContent(76, "USD · Dólares");
        builder.CloseElement();
        builder.OpenElement(77, "option");
        builder.AddAttribute(78, "value");
        builder.AddContent(79, "Moneda por confirmar");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(81, "button");
        builder.AddAttribute(82, "class", "btn btn-light");
        // Toggling only flips VerFiltros. The parenthesised count comes from FiltrosActivos, so it
        // still reports active filters while the panel is closed, and it shows nothing when the
        // count is zero.
        builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { VerFiltros = !VerFiltros; }));
        builder.AddAttribute(84, "aria-expanded", VerFiltros);
        builder.AddContent(85, "Filtros ");
        builder.AddContent(86, FiltrosActivos > 0 ? $"({FiltrosActivos})" : "");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the filter panel with the type select, the branch and cost-centre selectors, a reset
    /// button and CSV export.
    /// </summary>
    private void DibujarFiltros(RenderTreeBuilder builder)
    {
        builder.OpenElement(87, "div");
        builder.AddAttribute(88, "class", "gastos-filter-panel gastos-form-grid");

        builder.OpenElement(89, "div");
        builder.AddMarkupContent(90, "<label for=\"gastos-tipo\">Tipo</label>");
        builder.OpenElement(91, "select");
        builder.AddAttribute(92, "id", "gastos-tipo");
        builder.AddAttribute(93, "class", "form-control");
        builder.AddAttribute(94, "value", BindConverter.FormatValue(TipoFiltro));
        // The type filter binds TipoFiltro on change. The leading option has no value and stands
        // for all types. The other options follow the enum's declared order.
        builder.AddAttribute(95, "onchange", EventCallback.Factory.CreateBinder(this, valor => TipoFiltro = valor, TipoFiltro));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(96, "option");
        builder.AddAttribute(97, "value");
        builder.AddContent(98, "Todos los tipos");
        builder.CloseElement();
        foreach (var tipo in Enum.GetValues<TipoServicioRecurrente>())
        {
            builder.OpenElement(99, "option");
            // Filter options carry the numeric value of each enum member, (int)tipo, and take
            // their visible text from TipoNombre. The forms further down set each option's value
            // to the enum member itself instead.
            builder.AddAttribute(100, "value", (int)tipo);
            builder.AddContent(101, TipoNombre(tipo));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(103, "div");
        // AgregarSelector uses six sequence numbers from the one it is given: 104 to 109 here and
        // 112 to 117 for the centre. The wrapping div takes the number just before each range.
        AgregarSelector(builder, 104, "Sucursal", "Todas las sucursales", Catalogos.Sucursales, SucursalFiltro, valor => SucursalFiltro = valor);
        builder.CloseElement();

        builder.OpenElement(111, "div");
        // The centre filter follows the same pattern as the branch filter: the lambda writes the
        // selection straight into CentroFiltro, and the page re-renders with the new filter.
        AgregarSelector(builder, 112, "Centro de costos", "Todos los centros", Catalogos.Centros, CentroFiltro, valor => CentroFiltro = valor);
        builder.CloseElement();

        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "gastos-filter-end");
        builder.OpenElement(121, "button");
        builder.AddAttribute(122, "class", "btn btn-link");
        // LimpiarFiltros and Exportar are passed as method groups. Export lives inside this panel,
        // so it can only be reached while the panel is open.
        builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LimpiarFiltros));
        builder.AddContent(124, "Limpiar filtros");
        builder.CloseElement();
        builder.OpenElement(125, "button");
        builder.AddAttribute(126, "class", "btn btn-light");
        builder.AddAttribute(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Exportar));
        builder.AddContent(128, "Exportar CSV");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Computes the four summary cards from FacturasFiltradas on every render. Nothing is cached,
    /// so the cards follow the current filters and month immediately.
    /// </summary>
    private void DibujarResumen(RenderTreeBuilder builder)
    {
        builder.OpenElement(130, "div");
        builder.AddAttribute(131, "class", "gastos-summary");

        builder.OpenElement(132, "div");
        builder.OpenElement(133, "span");
        builder.AddMarkupContent(134, "Por pagar · ");
        // MonedaEtiqueta is appended to each card title, so the cards name the currency the totals
        // are meant to be read in.
        builder.AddContent(135, MonedaEtiqueta);
        builder.CloseElement();
        builder.OpenElement(136, "strong");
        // Por pagar adds the Saldo of every non-annulled filtered invoice. The count includes only
        // those whose Saldo is above zero. Example: balances of 1,000, 500 and 0 give a total of
        // 1,500 and a count of 2.
        builder.AddContent(137, Dinero(FacturasFiltradas.Where(x => !x.Anulada).Sum(x => x.Saldo)));
        builder.CloseElement();
        builder.OpenElement(138, "small");
        builder.AddContent(139, FacturasFiltradas.Count(x => !x.Anulada && x.Saldo > 0));
        builder.AddContent(140, " facturas abiertas, incluidas anteriores");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "gastos-overdue");
        builder.OpenElement(144, "span");
        builder.AddMarkupContent(145, "Vencido · ");
        builder.AddContent(146, MonedaEtiqueta);
        builder.CloseElement();
        builder.OpenElement(147, "strong");
        // Vencida is passed as a method-group predicate to both Where and Count, so the overdue
        // sum and its count always cover the same set of invoices.
        builder.AddContent(148, Dinero(FacturasFiltradas.Where(Vencida).Sum(x => x.Saldo)));
        builder.CloseElement();
        builder.OpenElement(149, "small");
        builder.AddContent(150, FacturasFiltradas.Count(Vencida));
        builder.AddContent(151, " por atender");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(153, "div");
        builder.OpenElement(154, "span");
        builder.AddMarkupContent(155, "Pagado este mes · ");
        builder.AddContent(156, MonedaEtiqueta);
        builder.CloseElement();
        builder.OpenElement(157, "strong");
        // PagadoMes is shown as computed. The caption states that it covers invoice payments, kept
        // apart from the tracker history listed in the services view.
        builder.AddContent(158, Dinero(PagadoMes));
        builder.CloseElement();
        builder.AddMarkupContent(159, "<small>Pagos de facturas; historial separado</small>");
        builder.CloseElement();

        builder.OpenElement(161, "div");
        builder.OpenElement(162, "span");
        builder.AddMarkupContent(163, "Gasto del período · ");
        builder.AddContent(164, MonedaEtiqueta);
        builder.CloseElement();
        builder.OpenElement(165, "strong");
        // The period card adds DevengadoMes of each filtered invoice rather than its Total, so the
        // figure depends on each invoice's period and recognition settings.
        builder.AddContent(166, Dinero(FacturasFiltradas.Sum(x => x.DevengadoMes)));
        builder.CloseElement();
        builder.AddMarkupContent(167, "<small>Según el período y reconocimiento elegidos</small>");
        builder.CloseElement();

        builder.CloseElement();

        // The notice appears when any service in Datos, not just the filtered ones, lacks a
        // currency, and MonedaFiltro is not already empty. Its button clears MonedaFiltro and
        // switches Vista in one handler. The single re-render that follows shows the services view
        // with the notice gone.
        if (Datos.Servicios.Any(s => s.Moneda == null) && MonedaFiltro != "")
        {
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "gastos-notice");
            builder.AddMarkupContent(170, "<span>Hay servicios históricos con moneda por confirmar. Sus importes se muestran por separado.</span>");
            builder.OpenElement(171, "button");
            builder.AddAttribute(172, "class", "btn btn-link");
            builder.AddAttribute(173, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                MonedaFiltro = "";
                Vista = "servicios";
            }));
            builder.AddContent(174, "Revisar");
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Draws the tab strip. The first three tabs assign Vista directly. Nómina goes through
    /// CargarNomina. The last button opens the accounts dialog instead of a view, so it never
    /// receives the active class.
    /// </summary>
    private void DibujarPestanas(RenderTreeBuilder builder)
    {
        builder.OpenElement(175, "nav");
        builder.AddAttribute(176, "class", "gastos-tabs");
        builder.AddAttribute(177, "aria-label", "Vistas de gastos");

        builder.OpenElement(178, "button");
        // The active class depends only on the current Vista string, so a tab's highlight changes
        // in the same render that shows its view.
        builder.AddAttribute(179, "class", Vista == "facturas" ? "active" : "");
        builder.AddAttribute(180, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vista = "facturas"; }));
        builder.AddContent(181, "Facturas y pagos");
        builder.CloseElement();

        builder.OpenElement(183, "button");
        builder.AddAttribute(184, "class", Vista == "servicios" ? "active" : "");
        builder.AddAttribute(185, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vista = "servicios"; }));
        builder.AddContent(186, "Servicios del mes");
        builder.CloseElement();

        builder.OpenElement(188, "button");
        builder.AddAttribute(189, "class", Vista == "centros" ? "active" : "");
        builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Vista = "centros"; }));
        builder.AddMarkupContent(191, "Por ubicación");
        builder.CloseElement();

        builder.OpenElement(193, "button");
        builder.AddAttribute(194, "class", Vista == "nomina" ? "active" : "");
        // The payroll tab calls CargarNomina rather than assigning Vista. DibujarNomina checks
        // CargandoNomina before showing receipts, so that view can show a loading state of its
        // own.
        builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CargarNomina));
        builder.AddMarkupContent(196, "Nómina");
        builder.CloseElement();

        builder.OpenElement(198, "button");
        builder.AddAttribute(199, "class", "gastos-config-link");
        builder.AddAttribute(200, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirConfiguracion));
        builder.AddContent(201, "Cuentas contables");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Draws the invoice state filter strip and then either an empty state or the invoice table
    /// built from FacturasVisibles.
    /// </summary>
    private void DibujarFacturas(RenderTreeBuilder builder)
    {
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "class", "gastos-list-header");
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "gastos-status-tabs");
        builder.AddAttribute(207, "aria-label", "Estado de factura");
        // foreach gives each pass a fresh estado variable, so every button's lambda sets
        // EstadoFiltro to its own key. The active class marks the key that currently equals
        // EstadoFiltro.
        foreach (var estado in Estados)
        {
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", EstadoFiltro == estado.Key ? "active" : "");
            builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EstadoFiltro = estado.Key; }));
            builder.AddContent(211, estado.Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(212, "small");
        builder.AddContent(213, "Importes en ");
        builder.AddContent(214, MonedaEtiqueta);
        builder.CloseElement();
        builder.CloseElement();

        // The empty state tells a ledger with no invoices at all (Datos.Facturas is empty) apart
        // from invoices hidden by filters. It then returns early, so no empty table is drawn. Its
        // create button uses the same disabled rule as the header button.
        if (!FacturasVisibles.Any())
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "gastos-empty");
            builder.AddMarkupContent(217, "<div class=\"gastos-empty-icon\">✓</div>");
            builder.OpenElement(218, "h2");
            builder.AddContent(219, Datos.Facturas.Count == 0 ? "Comienza con tu primera factura" : "No hay facturas con estos filtros");
            builder.CloseElement();
            builder.AddMarkupContent(220, "<p>Registra el comprobante y después sus pagos. Los servicios conservan su presupuesto mensual.</p>");
            builder.OpenElement(221, "button");
            builder.AddAttribute(222, "class", "btn btn-primary");
            builder.AddAttribute(223, "disabled", !CatalogosListos || Cargando);
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NuevaFactura));
            builder.AddContent(225, "Registrar factura");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        builder.OpenElement(226, "div");
        builder.AddAttribute(227, "class", "gastos-table-wrap");
        builder.OpenElement(228, "table");
        builder.AddAttribute(229, "class", "gastos-table");
        // The table header is static markup. Only the rows below are built per invoice.
        builder.AddMarkupContent(230, "<thead><tr><th>Gasto / proveedor</th><th>Vencimiento</th><th>Estado</th><th class=\"number\">Total</th><th class=\"number\">Por pagar</th><th><span class=\"sr-only\">Acciones</span></th></tr></thead>");
        builder.OpenElement(231, "tbody");
        foreach (var f in FacturasVisibles)
        {
            builder.OpenElement(232, "tr");
            // Keying each row by its invoice id keeps the row's DOM element tied to that invoice
            // when filters or ordering change, instead of reusing rows by position.
            builder.SetKey(f.FacturaProveedorId);

            builder.OpenElement(233, "td");
            builder.OpenElement(234, "button");
            builder.AddAttribute(235, "class", "gastos-text-button");
            builder.AddAttribute(236, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { VerDetalle(f); }));
            // The main label prefers the service name and falls back to the supplier name for
            // invoices without a service. The name button and the Detalle button both call
            // VerDetalle with the invoice captured on this pass.
            builder.AddContent(237, f.ServicioNombre ?? f.ProveedorNombre);
            builder.CloseElement();
            builder.OpenElement(238, "small");
            builder.AddContent(239, f.ProveedorNombre);
            builder.AddMarkupContent(240, " · Factura ");
            builder.AddContent(241, f.Folio);
            builder.CloseElement();
            builder.OpenElement(242, "small");
            // Ubicacion builds the location text for the invoice. The attachment note shows the
            // count when there is at least one document and the missing-receipt text at zero.
            builder.AddContent(243, Ubicacion(f));
            builder.AddContent(244, " ");
            builder.AddContent(245, f.Documentos.Count > 0 ? $"· {f.Documentos.Count} adjuntos" : "· Sin comprobante adjunto");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(246, "td");
            builder.AddContent(247, f.FechaVencimiento.ToString("dd MMM yyyy", Cultura));
            builder.OpenElement(248, "small");
            // Days overdue subtracts the due date's Date part from DateTime.Today, so the time of
            // day never adds a partial day. Example: an invoice due five days ago shows 5 días de
            // atraso. For an invoice that is not overdue, the small element stays empty.
            builder.AddContent(249, Vencida(f) ? $"{(DateTime.Today - f.FechaVencimiento.Date).Days} días de atraso" : "");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(250, "td");
            builder.OpenElement(251, "span");
            // Badge colour and text come from EstadoClase and Estado, the same pair DibujarDetalle
            // uses, so list and detail show the same state.
            builder.AddAttribute(252, "class", "gastos-badge " + EstadoClase(f));
            builder.AddContent(253, Estado(f));
            builder.CloseElement();
            // The missing-journal note appears only for invoices that are neither accounted nor
            // annulled. An annulled invoice shows just its state badge.
            if (!f.Contabilizada && !f.Anulada)
                builder.AddMarkupContent(254, "<small>Sin póliza</small>");
            builder.CloseElement();

            builder.OpenElement(255, "td");
            builder.AddAttribute(256, "class", "number");
            builder.AddContent(257, Dinero(f.Total));
            builder.CloseElement();

            builder.OpenElement(258, "td");
            builder.AddAttribute(259, "class", "number");
            builder.OpenElement(260, "strong");
            // Por pagar prints Saldo in bold beside Total, so partial payments can be read at a
            // glance as the gap between the two columns.
            builder.AddContent(261, Dinero(f.Saldo));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(262, "td");
            builder.AddAttribute(263, "class", "gastos-row-actions");
            builder.OpenElement(264, "button");
            builder.AddAttribute(265, "class", "btn btn-light btn-sm");
            builder.AddAttribute(266, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { VerDetalle(f); }));
            builder.AddContent(267, "Detalle");
            builder.CloseElement();
            // The pay button is rendered only while Saldo is above zero and the invoice is not
            // annulled, so paid or cancelled invoices offer only Detalle in the list.
            if (f.Saldo > 0 && !f.Anulada)
            {
                builder.OpenElement(268, "button");
                builder.AddAttribute(269, "class", "btn btn-outline-primary btn-sm");
                builder.AddAttribute(270, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AbrirPago(f); }));
                builder.AddContent(271, "Registrar pago");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the services view: a header with the month's budget and the inactive toggle, a grid of
    /// service cards, and the folded history of tracker payments.
    /// </summary>
    private void DibujarServicios(RenderTreeBuilder builder)
    {
        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "gastos-list-header");
        builder.OpenElement(274, "div");
        builder.AddMarkupContent(275, "<h2>Servicios del mes</h2>");
        builder.OpenElement(276, "p");
        builder.AddContent(277, "Internet, software, servidores y otros compromisos. Presupuesto: ");
        builder.OpenElement(278, "strong");
        // The budget adds MontoEstimado only for filtered services whose CorrespondeAlMes is true.
        // Example: a monthly service estimated at 300 plus an annual one of 1,200 that is not
        // charged this month gives 300.
        builder.AddContent(279, Dinero(ServiciosFiltrados.Where(s => s.CorrespondeAlMes).Sum(s => s.MontoEstimado)));
        builder.AddContent(280, " ");
        builder.AddContent(281, MonedaEtiqueta);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(282, "label");
        builder.AddAttribute(283, "class", "gastos-checkbox");
        builder.OpenElement(284, "input");
        builder.AddAttribute(285, "type", "checkbox");
        builder.AddAttribute(286, "checked", BindConverter.FormatValue(IncluirInactivos));
        // IncluirInactivos is bound to a checkbox, so the binder formats a bool and
        // SetUpdatesAttributeName names checked instead of value.
        builder.AddAttribute(287, "onchange", EventCallback.Factory.CreateBinder(this, valor => IncluirInactivos = valor, IncluirInactivos));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(288, " Ver contratos inactivos");
        builder.CloseElement();
        builder.CloseElement();

        // Unlike the invoice view, this empty state does not return. The grid container is still
        // emitted without cards, and the history section below can still appear for the month.
        if (!ServiciosFiltrados.Any())
        {
            builder.OpenElement(289, "div");
            builder.AddAttribute(290, "class", "gastos-empty");
            builder.AddMarkupContent(291, "<h2>No hay servicios con estos filtros</h2>");
            builder.AddMarkupContent(292, "<p>Agrega IONOS o Google Workspace y conserva tus servicios de Internet en esta misma lista.</p>");
            builder.OpenElement(293, "button");
            builder.AddAttribute(294, "class", "btn btn-primary");
            builder.AddAttribute(295, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AbrirServicio));
            builder.AddContent(296, "Nuevo servicio");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(297, "div");
        builder.AddAttribute(298, "class", "gastos-service-grid");
        foreach (var s in ServiciosFiltrados)
        {
            // Each card's invoice count and balance come from all of Datos.Facturas for the
            // service, not from the filtered invoice list, with annulled invoices left out. ToList
            // runs the query once for both the Count and the Sum.
            var facturas = Datos.Facturas.Where(f => f.ServicioRecurrenteId == s.ServicioRecurrenteId && !f.Anulada).ToList();

            builder.OpenElement(299, "article");
            builder.AddAttribute(300, "class", "gastos-service-card");
            // Keying each card by service id keeps it attached to its service when the filtered
            // set or its order changes.
            builder.SetKey(s.ServicioRecurrenteId);

            builder.OpenElement(301, "div");
            builder.AddAttribute(302, "class", "gastos-service-top");
            builder.OpenElement(303, "span");
            builder.AddAttribute(304, "class", "gastos-badge neutral");
            builder.AddContent(305, TipoNombre(s.Tipo));
            builder.CloseElement();
            builder.OpenElement(306, "button");
            builder.AddAttribute(307, "class", "gastos-text-button");
            // Editar calls EditarServicio with the service captured on this pass of the loop.
            builder.AddAttribute(308, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { EditarServicio(s); }));
            builder.AddContent(309, "Editar");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(310, "h3");
            builder.AddContent(311, s.Nombre);
            builder.CloseElement();
            builder.OpenElement(312, "p");
            builder.AddContent(313, s.Proveedor);
            builder.AddContent(314, " ");
            // The contract reference is prefixed with a separator only when it has text, so
            // services without one show the supplier alone.
            builder.AddContent(315, string.IsNullOrWhiteSpace(s.Referencia) ? "" : "· " + s.Referencia);
            builder.CloseElement();

            builder.OpenElement(316, "strong");
            builder.AddAttribute(317, "class", "gastos-service-amount");
            builder.AddContent(318, Dinero(s.MontoEstimado));
            builder.AddContent(319, " ");
            builder.OpenElement(320, "small");
            // A null Moneda prints the pending-currency text instead of a code. The suffix after
            // the slash comes from FrecuenciaNombre for the whole service.
            builder.AddContent(321, s.Moneda ?? "por confirmar");
            builder.AddContent(322, " / ");
            builder.AddContent(323, FrecuenciaNombre(s));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(324, "p");
            // Three-way status: inactive contracts say so whatever their schedule. Active ones
            // show VencimientoEstimado as day and short month when CorrespondeAlMes is true, and
            // the no-charge text otherwise.
            builder.AddContent(325, s.Activo
                ? s.CorrespondeAlMes ? $"Próximo límite del mes: {s.VencimientoEstimado:dd MMM}" : "Sin cobro programado este mes"
                : "Contrato inactivo");
            builder.CloseElement();
            builder.OpenElement(326, "p");
            // Nombre receives the catalog list, the id and a fallback text. Here a service without
            // a branch reads as shared and one without a centre as unassigned.
            builder.AddContent(327, Nombre(Catalogos.Sucursales, s.SucursalId, "Compartido / sin sucursal"));
            builder.AddMarkupContent(328, " · ");
            builder.AddContent(329, Nombre(Catalogos.Centros, s.CentroCostosId, "Sin centro"));
            builder.CloseElement();

            if (s.PagosHistoricos.Any())
            {
                builder.OpenElement(330, "div");
                builder.AddAttribute(331, "class", "gastos-history-label");
                builder.AddMarkupContent(332, "Pago histórico registrado: ");
                // Historic payments are joined with semicolons, each amount followed by its
                // currency or the pending-currency text. The caption notes that they do not settle
                // a new invoice.
                builder.AddContent(333, string.Join("; ", s.PagosHistoricos.Select(p => Dinero(p.Monto) + " " + (p.Moneda ?? "moneda por confirmar"))));
                builder.AddMarkupContent(334, "<small>No acredita el pago de una factura nueva.</small>");
                builder.CloseElement();
            }

            builder.OpenElement(335, "div");
            builder.AddAttribute(336, "class", "gastos-service-bottom");
            builder.OpenElement(337, "small");
            builder.AddContent(338, facturas.Count);
            builder.AddMarkupContent(339, " facturas visibles · saldo ");
            // The balance line prints the service's own currency after the amount, or nothing when
            // Moneda is null. This follows the card's upper line rather than MonedaEtiqueta.
            builder.AddContent(340, Dinero(facturas.Sum(f => f.Saldo)));
            builder.AddContent(341, " ");
            builder.AddContent(342, s.Moneda ?? "");
            builder.CloseElement();
            builder.OpenElement(343, "button");
            builder.AddAttribute(344, "class", "btn btn-outline-primary btn-sm");
            // FacturaDeServicio receives this card's service through the capture of s.
            builder.AddAttribute(345, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { FacturaDeServicio(s); }));
            builder.AddContent(346, "Registrar factura");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();

        // The tracker history is folded into a details element. HistoricosFiltrados is read
        // through Any, Count and foreach within the same render.
        if (HistoricosFiltrados.Any())
        {
            builder.OpenElement(347, "details");
            builder.AddAttribute(348, "class", "gastos-section");
            builder.OpenElement(349, "summary");
            builder.AddMarkupContent(350, "Historial del rastreador · ");
            builder.AddContent(351, HistoricosFiltrados.Count());
            builder.AddContent(352, " pagos del mes");
            builder.CloseElement();
            builder.AddMarkupContent(353, "<p>Registros previos conservados. No se convirtieron automáticamente en facturas o pólizas.</p>");
            builder.OpenElement(354, "table");
            builder.AddAttribute(355, "class", "gastos-table");
            builder.AddMarkupContent(356, "<thead><tr><th>Servicio</th><th>Fecha</th><th>Comentarios</th><th class=\"number\">Monto</th></tr></thead>");
            builder.OpenElement(357, "tbody");
            foreach (var historico in HistoricosFiltrados)
            {
                builder.OpenElement(358, "tr");
                builder.OpenElement(359, "td");
                builder.AddContent(360, historico.Servicio);
                builder.CloseElement();
                builder.OpenElement(361, "td");
                // History dates use a fixed day/month/year pattern, while the invoice list formats
                // its dates with Cultura.
                builder.AddContent(362, historico.Fecha.ToString("dd/MM/yyyy"));
                builder.CloseElement();
                builder.OpenElement(363, "td");
                builder.AddContent(364, historico.Comentarios);
                builder.CloseElement();
                builder.OpenElement(365, "td");
                builder.AddAttribute(366, "class", "number");
                builder.AddContent(367, Dinero(historico.Monto));
                builder.AddContent(368, " ");
                builder.AddContent(369, historico.Moneda ?? "por confirmar");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Draws one table row per tuple from PorUbicacion, deconstructed into branch, centre,
    /// warehouse and account ids plus the amount. Each id becomes text through Nombre with its own
    /// fallback, so a missing account reads as still to be classified.
    /// </summary>
    private void DibujarCentros(RenderTreeBuilder builder)
    {
        builder.OpenElement(370, "div");
        builder.AddAttribute(371, "class", "gastos-list-header");
        builder.OpenElement(372, "div");
        builder.AddMarkupContent(373, "<h2>Gasto por ubicación</h2>");
        builder.OpenElement(374, "p");
        builder.AddMarkupContent(375, "Distribución del período en ");
        builder.AddContent(376, MonedaEtiqueta);
        builder.AddMarkupContent(377, ". La nómina conserva su vista y comprobantes de origen.");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(379, "div");
        builder.AddAttribute(380, "class", "gastos-table-wrap");
        builder.OpenElement(381, "table");
        builder.AddAttribute(382, "class", "gastos-table");
        builder.AddMarkupContent(383, "<thead><tr><th>Sucursal</th><th>Centro de costos</th><th>Almacén</th><th>Cuenta</th><th class=\"number\">Gasto del período</th></tr></thead>");
        builder.OpenElement(384, "tbody");
        // The deconstruction names follow the tuple's position order, so the columns depend on
        // PorUbicacion yielding branch, centre, warehouse, account and amount in that order.
        foreach (var (sucursal, centro, almacen, cuenta, gasto) in PorUbicacion)
        {
            builder.OpenElement(385, "tr");
            builder.OpenElement(386, "td");
            builder.AddContent(387, Nombre(Catalogos.Sucursales, sucursal, "Compartido / sin asignar"));
            builder.CloseElement();
            builder.OpenElement(388, "td");
            builder.AddContent(389, Nombre(Catalogos.Centros, centro, "Sin asignar"));
            builder.CloseElement();
            builder.OpenElement(390, "td");
            builder.AddContent(391, Nombre(Catalogos.Almacenes, almacen, "Sin asignar"));
            builder.CloseElement();
            builder.OpenElement(392, "td");
            builder.AddContent(393, Nombre(Catalogos.Cuentas, cuenta, "Por clasificar"));
            builder.CloseElement();
            builder.OpenElement(394, "td");
            builder.AddAttribute(395, "class", "number");
            builder.AddContent(396, Dinero(gasto));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void DibujarNomina(RenderTreeBuilder builder)
    {
        // Static header for the payroll view, including a plain anchor into the payroll module
        // that does not go through any handler here.
        builder.AddMarkupContent(397, "<div class=\"gastos-list-header\"><div><h2>Nómina y sucursales</h2><p>Recibos existentes cuya fecha de pago cae en el mes. Percepciones y neto no incluyen todas las cargas patronales; la vigencia fiscal debe revisarse en Nómina.</p></div><a class=\"btn btn-light\" href=\"nomina-faltantes\">Abrir nómina</a></div>");

        // The loading check runs before the emptiness check, so receipts that are still arriving
        // are not reported as missing.
        if (CargandoNomina)
        {
            builder.AddMarkupContent(398, "<div class=\"gastos-empty\" role=\"status\">Cargando recibos…</div>");
            return;
        }

        if (!NominaVisible.Any())
        {
            // Empty state for receipts, with an early return so no empty table is drawn.
            builder.AddMarkupContent(399, "<div class=\"gastos-empty\"><h2>Sin recibos para estos filtros</h2><p>La asignación se hará sobre el empleado y recibo existentes, sin duplicar su gasto.</p></div>");
            return;
        }

        builder.OpenElement(400, "div");
        builder.AddAttribute(401, "class", "gastos-table-wrap");
        builder.OpenElement(402, "table");
        builder.AddAttribute(403, "class", "gastos-table");
        // The payroll columns name MXN in their headers. This table does not use MonedaFiltro or
        // MonedaEtiqueta.
        builder.AddMarkupContent(404, "<thead><tr><th>Empleado / período</th><th>Ubicación</th><th class=\"number\">Percepciones MXN</th><th class=\"number\">Deducciones MXN</th><th class=\"number\">Neto MXN</th><th></th></tr></thead>");
        builder.OpenElement(405, "tbody");
        foreach (var n in NominaVisible)
        {
            builder.OpenElement(406, "tr");

            builder.OpenElement(407, "td");
            builder.OpenElement(408, "strong");
            builder.AddContent(409, n.Empleado);
            builder.CloseElement();
            builder.OpenElement(410, "small");
            // Period dates are formatted without Cultura, unlike the invoice due dates, so they
            // follow the current culture.
            builder.AddContent(411, n.Desde.ToString("dd MMM"));
            builder.AddMarkupContent(412, " – ");
            builder.AddContent(413, n.Hasta.ToString("dd MMM yyyy"));
            builder.CloseElement();
            builder.OpenElement(414, "small");
            builder.AddContent(415, n.Uuid);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(416, "td");
            // The location shown comes from the receipt's Asignacion, with the centre on a second
            // line. Both fall back to unassigned when not set.
            builder.AddContent(417, Nombre(Catalogos.Sucursales, n.Asignacion.SucursalId, "Sin asignar"));
            builder.OpenElement(418, "small");
            builder.AddContent(419, Nombre(Catalogos.Centros, n.Asignacion.CentroCostosId, "Sin asignar"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(420, "td");
            builder.AddAttribute(421, "class", "number");
            builder.AddContent(422, Dinero(n.Percepciones));
            builder.CloseElement();
            builder.OpenElement(423, "td");
            builder.AddAttribute(424, "class", "number");
            builder.AddContent(425, Dinero(n.Deducciones));
            builder.CloseElement();
            builder.OpenElement(426, "td");
            builder.AddAttribute(427, "class", "number");
            builder.AddContent(428, Dinero(n.Neto));
            builder.CloseElement();

            builder.OpenElement(429, "td");
            builder.OpenElement(430, "button");
            builder.AddAttribute(431, "class", "btn btn-light btn-sm");
            // AsignarNomina receives this row's receipt through the capture of n.
            builder.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AsignarNomina(n); }));
            builder.AddMarkupContent(433, "Asignación");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the modal: an overlay, a header with context text, the title and a close button, a
    /// body chosen by Modal, and a shared footer with the actions.
    /// </summary>
    private void DibujarDialogo(RenderTreeBuilder builder)
    {
        builder.OpenElement(434, "div");
        builder.AddAttribute(435, "class", "gastos-overlay");
        builder.OpenElement(436, "section");
        builder.AddAttribute(437, "class", "gastos-dialog");
        builder.AddAttribute(438, "role", "dialog");
        builder.AddAttribute(439, "aria-modal", "true");
        builder.AddAttribute(440, "aria-labelledby", "gastos-dialog-title");
        // tabindex -1 lets code focus the dialog section without adding it to the tab order.
        // Keyboard events go to TeclaDialogo, and the element reference is stored in Dialogo on
        // each render.
        builder.AddAttribute(441, "tabindex", "-1");
        builder.AddAttribute(442, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, TeclaDialogo));
        builder.AddElementReferenceCapture(443, referencia => Dialogo = referencia);

        builder.OpenElement(444, "header");
        builder.OpenElement(445, "div");
        builder.OpenElement(446, "small");
        // The context line shows supplier and currency whenever Detalle is set, which the payment
        // form also requires. Otherwise it shows a generic caption. The title text comes from
        // TituloModal.
        builder.AddContent(447, Detalle is null ? "GASTOS Y SERVICIOS" : Detalle.ProveedorNombre + " · " + Detalle.Moneda);
        builder.CloseElement();
        builder.OpenElement(448, "h2");
        builder.AddAttribute(449, "id", "gastos-dialog-title");
        builder.AddContent(450, TituloModal);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(451, "button");
        builder.AddAttribute(452, "class", "btn btn-light");
        builder.AddAttribute(453, "aria-label", "Cerrar");
        // Close is disabled while Guardando, here and in the footer, so the dialog cannot be
        // dismissed during a save.
        builder.AddAttribute(454, "disabled", Guardando);
        builder.AddAttribute(455, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
        builder.AddMarkupContent(456, "✕");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(458, "div");
        builder.AddAttribute(459, "class", "gastos-dialog-body");
        // Inside the dialog the error has no retry button. The page-level banner is hidden while
        // Modal is set, so this is the only place the message shows.
        if (!string.IsNullOrEmpty(Error))
        {
            builder.OpenElement(460, "div");
            builder.AddAttribute(461, "class", "alert alert-danger");
            builder.AddAttribute(462, "role", "alert");
            builder.AddContent(463, Error);
            builder.CloseElement();
        }

        // Each branch needs both the Modal text and its edit object. If the object is null, the
        // body stays empty but the header and footer still render. factura and clasificar share
        // one form that varies its layout by Modal. config and anular are drawn without an object
        // check here.
        if (Modal == "servicio" && ServicioEdit != null)
            DibujarServicioForm(builder);
        else if ((Modal == "factura" || Modal == "clasificar") && FacturaEdit != null)
            DibujarFacturaForm(builder);
        else if (Modal == "detalle" && Detalle != null)
            DibujarDetalle(builder);
        else if (Modal == "pago" && PagoEdit != null)
            DibujarPagoForm(builder);
        else if (Modal == "config")
            DibujarConfigForm(builder);
        else if (Modal == "nomina" && NominaEdit != null)
            DibujarNominaForm(builder);
        else if (Modal == "poliza" && PolizaVista != null)
            DibujarPolizaVista(builder);
        else if (Modal == "anular")
            DibujarAnulacion(builder);
        builder.CloseElement();

        // Footer sequence numbers start at 1317, above every number the body methods use (the
        // highest is 1315), so numbering keeps increasing after any form.
        builder.OpenElement(1317, "footer");
        builder.OpenElement(1318, "button");
        builder.AddAttribute(1319, "class", "btn btn-light");
        builder.AddAttribute(1320, "disabled", Guardando);
        builder.AddAttribute(1321, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cerrar));
        builder.AddContent(1322, Modal == "detalle" ? "Cerrar" : "Cancelar");
        builder.CloseElement();
        // The detail dialog only gets a close button. Every other dialog gets a save button,
        // disabled while saving or while PuedeGuardar is false. It is styled as danger for
        // annulment and takes its label from TextoGuardar.
        if (Modal != "detalle")
        {
            builder.OpenElement(1323, "button");
            builder.AddAttribute(1324, "class", "btn " + (Modal == "anular" ? "btn-danger" : "btn-primary"));
            builder.AddAttribute(1325, "disabled", Guardando || !PuedeGuardar);
            builder.AddAttribute(1326, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Guardar));
            builder.AddContent(1327, Guardando ? "Guardando…" : TextoGuardar);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Edits ServicioEdit in place through binders. Nothing is copied, so the object holds each
    /// change as soon as its field fires change, and Guardar saves whatever the object holds.
    /// </summary>
    private void DibujarServicioForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(464, "<p>Define el compromiso. Sus facturas y pagos se registran por separado.</p>");
        builder.OpenElement(465, "div");
        builder.AddAttribute(466, "class", "gastos-form-grid");

        builder.OpenElement(467, "div");
        builder.AddAttribute(468, "class", "wide");
        builder.AddMarkupContent(469, "<label for=\"srv-nombre\">Nombre del servicio *</label>");
        builder.OpenElement(470, "input");
        builder.AddAttribute(471, "id", "srv-nombre");
        builder.AddAttribute(472, "class", "form-control");
        builder.AddAttribute(473, "placeholder", "Ej. IONOS · servidor principal");
        builder.AddAttribute(474, "maxlength", "200");
        // The null-forgiving operator relies on DibujarDialogo having checked ServicioEdit. The
        // later reads in this method use the same field without it.
        builder.AddAttribute(475, "value", BindConverter.FormatValue(ServicioEdit!.Nombre));
        builder.AddAttribute(476, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Nombre = valor, ServicioEdit.Nombre));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(478, "div");
        builder.AddMarkupContent(479, "<label for=\"srv-tipo\">Tipo</label>");
        builder.OpenElement(480, "select");
        builder.AddAttribute(481, "id", "srv-tipo");
        builder.AddAttribute(482, "class", "form-control");
        builder.AddAttribute(483, "value", BindConverter.FormatValue(ServicioEdit.Tipo));
        // The type select binds to the enum itself, so each option's value is the enum member. The
        // typed binder converts the chosen value back to TipoServicioRecurrente.
        builder.AddAttribute(484, "onchange", EventCallback.Factory.CreateBinder<TipoServicioRecurrente>(this, valor => ServicioEdit.Tipo = valor, ServicioEdit.Tipo));
        builder.SetUpdatesAttributeName("value");
        foreach (var tipo in Enum.GetValues<TipoServicioRecurrente>())
        {
            builder.OpenElement(485, "option");
            builder.AddAttribute(486, "value", tipo);
            builder.AddContent(487, TipoNombre(tipo));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(489, "div");
        builder.AddMarkupContent(490, "<label for=\"srv-proveedor-texto\">Nombre del proveedor</label>");
        builder.OpenElement(491, "input");
        builder.AddAttribute(492, "id", "srv-proveedor-texto");
        builder.AddAttribute(493, "class", "form-control");
        builder.AddAttribute(494, "placeholder", "IONOS, Google, Totalplay…");
        builder.AddAttribute(495, "value", BindConverter.FormatValue(ServicioEdit.Proveedor));
        builder.AddAttribute(496, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Proveedor = valor, ServicioEdit.Proveedor));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(498, "div");
        builder.AddMarkupContent(499, "<label for=\"srv-contrato\">Contrato / referencia</label>");
        builder.OpenElement(500, "input");
        builder.AddAttribute(501, "id", "srv-contrato");
        builder.AddAttribute(502, "class", "form-control");
        builder.AddAttribute(503, "maxlength", "100");
        builder.AddAttribute(504, "value", BindConverter.FormatValue(ServicioEdit.Referencia));
        builder.AddAttribute(505, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Referencia = valor, ServicioEdit.Referencia));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(507, "div");
        builder.AddMarkupContent(508, "<label for=\"srv-moneda\">Moneda</label>");
        builder.OpenElement(509, "select");
        builder.AddAttribute(510, "id", "srv-moneda");
        builder.AddAttribute(511, "class", "form-control");
        builder.AddAttribute(512, "value", BindConverter.FormatValue(ServicioEdit.Moneda));
        // The currency select writes its value straight into ServicioEdit.Moneda. Its first option
        // has no value and keeps the currency pending, while the other two options use their text
        // as the value.
        builder.AddAttribute(513, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Moneda = valor, ServicioEdit.Moneda));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(514, "option");
        builder.AddAttribute(515, "value");
        builder.AddContent(516, "Por confirmar");
        builder.CloseElement();
        builder.OpenElement(517, "option");
        builder.AddContent(518, "MXN");
        builder.CloseElement();
        builder.OpenElement(519, "option");
        builder.AddContent(520, "USD");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(522, "div");
        builder.AddMarkupContent(523, "<label for=\"srv-estimado\">Presupuesto por cobro</label>");
        builder.OpenElement(524, "input");
        builder.AddAttribute(525, "id", "srv-estimado");
        builder.AddAttribute(526, "type", "number");
        builder.AddAttribute(527, "min", "0");
        builder.AddAttribute(528, "step", "0.01");
        builder.AddAttribute(529, "class", "form-control");
        // Numeric fields format and parse with the invariant culture, matching the dot decimal
        // separator that number inputs use. A culture with comma decimals would otherwise misread
        // the amount.
        builder.AddAttribute(530, "value", BindConverter.FormatValue(ServicioEdit.MontoEstimado, CultureInfo.InvariantCulture));
        builder.AddAttribute(531, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.MontoEstimado = valor, ServicioEdit.MontoEstimado, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(533, "div");
        builder.AddMarkupContent(534, "<label for=\"srv-frecuencia\">Frecuencia</label>");
        builder.OpenElement(535, "select");
        builder.AddAttribute(536, "id", "srv-frecuencia");
        builder.AddAttribute(537, "class", "form-control");
        builder.AddAttribute(538, "value", BindConverter.FormatValue(ServicioEdit.Frecuencia));
        // Changing the frequency re-renders the form, which is what shows or hides the annual
        // month selector below.
        builder.AddAttribute(539, "onchange", EventCallback.Factory.CreateBinder<FrecuenciaServicio>(this, valor => ServicioEdit.Frecuencia = valor, ServicioEdit.Frecuencia));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(540, "option");
        builder.AddAttribute(541, "value", FrecuenciaServicio.Mensual);
        builder.AddContent(542, "Mensual");
        builder.CloseElement();
        builder.OpenElement(543, "option");
        builder.AddAttribute(544, "value", FrecuenciaServicio.Anual);
        builder.AddContent(545, "Anual");
        builder.CloseElement();
        builder.OpenElement(546, "option");
        builder.AddAttribute(547, "value", FrecuenciaServicio.PorFactura);
        builder.AddContent(548, "Solo cuando llegue factura");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(550, "div");
        builder.AddMarkupContent(551, "<label for=\"srv-dia\">Día límite estimado</label>");
        builder.OpenElement(552, "input");
        builder.AddAttribute(553, "id", "srv-dia");
        builder.AddAttribute(554, "type", "number");
        builder.AddAttribute(555, "min", "1");
        builder.AddAttribute(556, "max", "31");
        builder.AddAttribute(557, "class", "form-control");
        builder.AddAttribute(558, "value", BindConverter.FormatValue(ServicioEdit.DiaLimitePago, CultureInfo.InvariantCulture));
        // The due day is limited to 1–31 by the input's attributes only. The binder writes
        // whatever number the browser sends into DiaLimitePago.
        builder.AddAttribute(559, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.DiaLimitePago = valor, ServicioEdit.DiaLimitePago, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The month selector appears only for annual services. Switching away hides it but does
        // not clear MesCobro in this method. The options run 1 to 12, named through Cultura, after
        // a leading option with no value.
        if (ServicioEdit.Frecuencia == FrecuenciaServicio.Anual)
        {
            builder.OpenElement(560, "div");
            builder.AddMarkupContent(561, "<label for=\"srv-mes\">Mes del cobro anual</label>");
            builder.OpenElement(562, "select");
            builder.AddAttribute(563, "id", "srv-mes");
            builder.AddAttribute(564, "class", "form-control");
            builder.AddAttribute(565, "value", BindConverter.FormatValue(ServicioEdit.MesCobro));
            builder.AddAttribute(566, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.MesCobro = valor, ServicioEdit.MesCobro));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(567, "option");
            builder.AddAttribute(568, "value");
            builder.AddContent(569, "Seleccionar mes");
            builder.CloseElement();
            for (var mes = 1; mes <= 12; mes++)
            {
                builder.OpenElement(570, "option");
                builder.AddAttribute(571, "value", mes);
                builder.AddContent(572, Cultura.DateTimeFormat.GetMonthName(mes));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(574, "details");
        builder.AddAttribute(575, "class", "gastos-section");
        // The location section starts expanded when the service already has a branch, so an
        // existing assignment is visible when the dialog opens.
        builder.AddAttribute(576, "open", ServicioEdit.SucursalId.HasValue);
        builder.AddMarkupContent(577, "<summary>Ubicación, cuenta y responsable</summary>");
        builder.OpenElement(578, "div");
        builder.AddAttribute(579, "class", "gastos-form-grid");
        builder.OpenElement(580, "div");
        // Every selector here passes null as the empty text, so GastoSelector receives no Vacio
        // parameter at all.
        AgregarSelector(builder, 581, "Sucursal", null, Catalogos.Sucursales, ServicioEdit.SucursalId, valor => ServicioEdit.SucursalId = valor);
        builder.CloseElement();
        builder.OpenElement(586, "div");
        AgregarSelector(builder, 587, "Centro de costos", null, Catalogos.Centros, ServicioEdit.CentroCostosId, valor => ServicioEdit.CentroCostosId = valor);
        builder.CloseElement();
        builder.OpenElement(593, "div");
        // Warehouse options come from AlmacenesDe for the current branch, so picking a branch
        // re-renders this list with that branch's warehouses. AlmacenId is not reset here when the
        // branch changes.
        AgregarSelector(builder, 594, "Almacén", null, AlmacenesDe(ServicioEdit.SucursalId), ServicioEdit.AlmacenId, valor => ServicioEdit.AlmacenId = valor);
        builder.CloseElement();
        builder.OpenElement(599, "div");
        AgregarSelector(builder, 600, "Cuenta de gasto sugerida", null, Catalogos.Cuentas, ServicioEdit.CuentaGastoId, valor => ServicioEdit.CuentaGastoId = valor);
        builder.CloseElement();
        builder.OpenElement(606, "div");
        AgregarSelector(builder, 607, "Proveedor del catálogo", null, Catalogos.Proveedores, ServicioEdit.ProveedorClienteId, valor => ServicioEdit.ProveedorClienteId = valor);
        builder.CloseElement();
        builder.OpenElement(612, "div");
        AgregarSelector(builder, 613, "Responsable de pagar", null, Catalogos.Empleados, ServicioEdit.EmpleadoId, valor => ServicioEdit.EmpleadoId = valor);
        builder.CloseElement();
        builder.CloseElement();
        // The closing hint sits inside the same details element, so it is visible only when the
        // location section is expanded.
        builder.AddMarkupContent(618, "<p class=\"gastos-hint\">La ubicación se copia a nuevas facturas. Cambiarla no modifica documentos históricos.</p>");
        builder.CloseElement();

        builder.OpenElement(620, "details");
        builder.AddAttribute(621, "class", "gastos-section");
        builder.AddMarkupContent(622, "<summary>Vigencia y notas</summary>");
        builder.OpenElement(623, "div");
        builder.AddAttribute(624, "class", "gastos-form-grid");

        builder.OpenElement(625, "div");
        builder.AddMarkupContent(626, "<label for=\"srv-desde\">Desde</label>");
        builder.OpenElement(627, "input");
        builder.AddAttribute(628, "id", "srv-desde");
        builder.AddAttribute(629, "type", "date");
        builder.AddAttribute(630, "class", "form-control");
        // Date inputs use the yyyy-MM-dd pattern with the invariant culture, because HTML date
        // inputs exchange their values in that form.
        builder.AddAttribute(631, "value", BindConverter.FormatValue(ServicioEdit.VigenciaDesde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(632, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.VigenciaDesde = valor, ServicioEdit.VigenciaDesde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(633, "div");
        builder.AddMarkupContent(634, "<label for=\"srv-hasta\">Hasta</label>");
        builder.OpenElement(635, "input");
        builder.AddAttribute(636, "id", "srv-hasta");
        builder.AddAttribute(637, "type", "date");
        builder.AddAttribute(638, "class", "form-control");
        builder.AddAttribute(639, "value", BindConverter.FormatValue(ServicioEdit.VigenciaHasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(640, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.VigenciaHasta = valor, ServicioEdit.VigenciaHasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(641, "div");
        builder.AddAttribute(642, "class", "wide");
        builder.AddMarkupContent(643, "<label for=\"srv-notas\">Notas</label>");
        builder.OpenElement(644, "textarea");
        builder.AddAttribute(645, "id", "srv-notas");
        builder.AddAttribute(646, "class", "form-control");
        builder.AddAttribute(647, "maxlength", "1000");
        builder.AddAttribute(648, "value", BindConverter.FormatValue(ServicioEdit.Notas));
        builder.AddAttribute(649, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Notas = valor, ServicioEdit.Notas));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(650, "label");
        builder.AddAttribute(651, "class", "gastos-checkbox wide");
        builder.OpenElement(652, "input");
        builder.AddAttribute(653, "type", "checkbox");
        builder.AddAttribute(654, "checked", BindConverter.FormatValue(ServicioEdit.Activo));
        // Activo is bound to a checkbox, so the updated attribute is checked rather than value.
        builder.AddAttribute(655, "onchange", EventCallback.Factory.CreateBinder(this, valor => ServicioEdit.Activo = valor, ServicioEdit.Activo));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddContent(656, " Contrato activo y sujeto a cobro");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(657, "<p class=\"gastos-hint\">Un servidor suspendido puede seguir generando cobros.</p>");
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the invoice form for two dialogs. factura shows header fields, amounts, the service
    /// period and the upload. clasificar shows only the distribution rows, the currency conversion
    /// and the notes of the same FacturaEdit.
    /// </summary>
    private void DibujarFacturaForm(RenderTreeBuilder builder)
    {
        // The local factura is read while building. The binders write through FacturaEdit! when
        // the event fires, so they always target the object the dialog is editing at that moment.
        var factura = FacturaEdit!;

        if (Modal == "factura")
        {
            builder.OpenElement(658, "div");
            builder.AddAttribute(659, "class", "gastos-form-grid");

            builder.OpenElement(660, "div");
            builder.AddAttribute(661, "class", "wide");
            builder.AddMarkupContent(662, "<label for=\"fac-servicio\">Servicio (opcional)</label>");
            builder.OpenElement(663, "select");
            builder.AddAttribute(664, "id", "fac-servicio");
            builder.AddAttribute(665, "class", "form-control");
            builder.AddAttribute(666, "value", factura.ServicioRecurrenteId);
            // The service choice goes to SeleccionarServicio with the raw ChangeEventArgs instead
            // of a binder. That method decides how the selected id text becomes
            // ServicioRecurrenteId.
            builder.AddAttribute(667, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, SeleccionarServicio));
            builder.OpenElement(668, "option");
            builder.AddAttribute(669, "value");
            builder.AddContent(670, "Gasto sin servicio recurrente");
            builder.CloseElement();
            foreach (var servicio in Datos.Servicios)
            {
                builder.OpenElement(671, "option");
                builder.AddAttribute(672, "value", servicio.ServicioRecurrenteId);
                builder.AddContent(673, servicio.Nombre);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(675, "div");
            // A cleared provider choice is stored as Guid.Empty, so ProveedorClienteId never
            // receives null from this selector.
            AgregarSelector(builder, 676, "Proveedor *", "Seleccionar proveedor", Catalogos.Proveedores, factura.ProveedorClienteId,
                valor => FacturaEdit!.ProveedorClienteId = valor ?? Guid.Empty);
            builder.OpenElement(682, "small");
            builder.AddMarkupContent(683, "¿Falta el proveedor? ");
            // The catalog link opens in a new tab so this dialog stays open. Actualizar lista then
            // calls RecargarCatalogos to refresh the options without closing the form.
            builder.AddMarkupContent(684, "<a href=\"crear-clientes/false\" target=\"_blank\" rel=\"noopener\">Agregar al catálogo</a> · ");
            builder.OpenElement(685, "button");
            builder.AddAttribute(686, "class", "gastos-text-button");
            builder.AddAttribute(687, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecargarCatalogos));
            builder.AddContent(688, "Actualizar lista");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(690, "div");
            builder.AddMarkupContent(691, "<label for=\"fac-folio\">Número de factura *</label>");
            builder.OpenElement(692, "input");
            builder.AddAttribute(693, "id", "fac-folio");
            builder.AddAttribute(694, "class", "form-control");
            builder.AddAttribute(695, "maxlength", "100");
            builder.AddAttribute(696, "value", BindConverter.FormatValue(factura.Folio));
            builder.AddAttribute(697, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.Folio = valor, factura.Folio));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(699, "div");
            builder.AddMarkupContent(700, "<label for=\"fac-tipo\">Tipo de gasto</label>");
            builder.OpenElement(701, "select");
            builder.AddAttribute(702, "id", "fac-tipo");
            builder.AddAttribute(703, "class", "form-control");
            // The type select is disabled whenever ServicioRecurrenteId has a value, so the type
            // can only be picked by hand for invoices without a service.
            builder.AddAttribute(704, "disabled", factura.ServicioRecurrenteId.HasValue);
            builder.AddAttribute(705, "value", BindConverter.FormatValue(factura.Tipo));
            builder.AddAttribute(706, "onchange", EventCallback.Factory.CreateBinder<TipoServicioRecurrente>(this, valor => FacturaEdit!.Tipo = valor, factura.Tipo));
            builder.SetUpdatesAttributeName("value");
            foreach (var tipo in Enum.GetValues<TipoServicioRecurrente>())
            {
                builder.OpenElement(707, "option");
                builder.AddAttribute(708, "value", tipo);
                builder.AddContent(709, TipoNombre(tipo));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(710, "div");
            builder.AddMarkupContent(711, "<label for=\"fac-contrato\">Contrato / referencia</label>");
            builder.OpenElement(712, "input");
            builder.AddAttribute(713, "id", "fac-contrato");
            builder.AddAttribute(714, "class", "form-control");
            builder.AddAttribute(715, "maxlength", "100");
            builder.AddAttribute(716, "value", BindConverter.FormatValue(factura.Contrato));
            builder.AddAttribute(717, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.Contrato = valor, factura.Contrato));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(719, "div");
            builder.AddMarkupContent(720, "<label for=\"fac-moneda\">Moneda *</label>");
            builder.OpenElement(721, "select");
            builder.AddAttribute(722, "id", "fac-moneda");
            builder.AddAttribute(723, "class", "form-control");
            builder.AddAttribute(724, "value", BindConverter.FormatValue(factura.Moneda));
            builder.AddAttribute(725, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.Moneda = valor, factura.Moneda));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(726, "option");
            builder.AddAttribute(727, "value");
            builder.AddContent(728, "Seleccionar moneda");
            builder.CloseElement();
            builder.OpenElement(729, "option");
            builder.AddContent(730, "MXN");
            builder.CloseElement();
            builder.OpenElement(731, "option");
            builder.AddContent(732, "USD");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(734, "div");
            builder.AddMarkupContent(735, "<label for=\"fac-emision\">Fecha de emisión *</label>");
            builder.OpenElement(736, "input");
            builder.AddAttribute(737, "id", "fac-emision");
            builder.AddAttribute(738, "class", "form-control");
            builder.AddAttribute(739, "type", "date");
            builder.AddAttribute(740, "value", BindConverter.FormatValue(factura.FechaEmision, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(741, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.FechaEmision = valor, factura.FechaEmision, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(742, "div");
            builder.AddMarkupContent(743, "<label for=\"fac-vence\">Fecha de vencimiento *</label>");
            builder.OpenElement(744, "input");
            builder.AddAttribute(745, "id", "fac-vence");
            builder.AddAttribute(746, "class", "form-control");
            builder.AddAttribute(747, "type", "date");
            builder.AddAttribute(748, "value", BindConverter.FormatValue(factura.FechaVencimiento, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(749, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.FechaVencimiento = valor, factura.FechaVencimiento, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(751, "div");
            builder.AddMarkupContent(752, "<label for=\"fac-neto\">Subtotal neto (después de descuentos)</label>");
            builder.OpenElement(753, "input");
            builder.AddAttribute(754, "id", "fac-neto");
            builder.AddAttribute(755, "class", "form-control");
            builder.AddAttribute(756, "type", "number");
            builder.AddAttribute(757, "min", "0");
            builder.AddAttribute(758, "step", "0.01");
            builder.AddAttribute(759, "value", BindConverter.FormatValue(factura.Subtotal, CultureInfo.InvariantCulture));
            // Subtotal and Impuestos first store the new number and then call
            // ActualizarDistribucionSimple, so that method sees the updated amount. Calling it
            // first would work from the previous value.
            builder.AddAttribute(760, "onchange", EventCallback.Factory.CreateBinder(this, valor =>
            {
                FacturaEdit!.Subtotal = valor;
                ActualizarDistribucionSimple();
            }, factura.Subtotal, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(761, "div");
            builder.AddMarkupContent(762, "<label for=\"fac-impuestos\">Impuestos del comprobante</label>");
            builder.OpenElement(763, "input");
            builder.AddAttribute(764, "id", "fac-impuestos");
            builder.AddAttribute(765, "class", "form-control");
            builder.AddAttribute(766, "type", "number");
            builder.AddAttribute(767, "min", "0");
            builder.AddAttribute(768, "step", "0.01");
            builder.AddAttribute(769, "value", BindConverter.FormatValue(factura.Impuestos, CultureInfo.InvariantCulture));
            builder.AddAttribute(770, "onchange", EventCallback.Factory.CreateBinder(this, valor =>
            {
                FacturaEdit!.Impuestos = valor;
                ActualizarDistribucionSimple();
            }, factura.Impuestos, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(771, "div");
            builder.AddAttribute(772, "class", "gastos-invoice-total");
            builder.AddContent(773, "Total a registrar ");
            builder.OpenElement(774, "strong");
            // TotalEdit is shown with the chosen currency code. Until a currency is picked, the
            // code part renders empty.
            builder.AddContent(775, Dinero(TotalEdit));
            builder.AddContent(776, " ");
            builder.AddContent(777, factura.Moneda);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(779, "details");
            builder.AddAttribute(780, "class", "gastos-section");
            builder.AddMarkupContent(781, "<summary>Período del servicio y reconocimiento</summary>");
            builder.OpenElement(782, "div");
            builder.AddAttribute(783, "class", "gastos-form-grid");

            builder.OpenElement(784, "div");
            builder.AddMarkupContent(785, "<label for=\"fac-desde\">Servicio desde</label>");
            builder.OpenElement(786, "input");
            builder.AddAttribute(787, "id", "fac-desde");
            builder.AddAttribute(788, "type", "date");
            builder.AddAttribute(789, "class", "form-control");
            builder.AddAttribute(790, "value", BindConverter.FormatValue(factura.PeriodoDesde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(791, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.PeriodoDesde = valor, factura.PeriodoDesde, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(792, "div");
            builder.AddMarkupContent(793, "<label for=\"fac-hasta\">Servicio hasta</label>");
            builder.OpenElement(794, "input");
            builder.AddAttribute(795, "id", "fac-hasta");
            builder.AddAttribute(796, "type", "date");
            builder.AddAttribute(797, "class", "form-control");
            builder.AddAttribute(798, "value", BindConverter.FormatValue(factura.PeriodoHasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(799, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.PeriodoHasta = valor, factura.PeriodoHasta, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(800, "label");
            builder.AddAttribute(801, "class", "gastos-checkbox wide");
            builder.OpenElement(802, "input");
            builder.AddAttribute(803, "type", "checkbox");
            // DistribuirPorPeriodo is the flag that later makes DibujarDetalle show the
            // distributed recognition and offer the monthly accrual journal preview.
            builder.AddAttribute(804, "checked", BindConverter.FormatValue(factura.DistribuirPorPeriodo));
            builder.AddAttribute(805, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.DistribuirPorPeriodo = valor, factura.DistribuirPorPeriodo));
            builder.SetUpdatesAttributeName("checked");
            builder.CloseElement();
            builder.AddMarkupContent(806, " Distribuir el gasto por días del período");
            builder.CloseElement();

            builder.CloseElement();
            builder.AddMarkupContent(807, "<p class=\"gastos-hint\">Sin esta opción, el gasto corresponde al mes de emisión. Una anualidad se paga una vez aunque su gasto se distribuya entre meses.</p>");
            builder.CloseElement();
        }

        builder.OpenElement(808, "details");
        builder.AddAttribute(809, "class", "gastos-section");
        // The distribution section is forced open for clasificar, where it is the main content,
        // and starts folded in the factura dialog.
        builder.AddAttribute(810, "open", Modal == "clasificar");
        builder.AddMarkupContent(811, "<summary>Clasificación y distribución del total</summary>");
        builder.AddMarkupContent(812, "<p class=\"gastos-hint\">Divide por concepto, ubicación o cuenta. Incluye los impuestos y conserva el total del comprobante.</p>");
        // A for loop walks the rows, but every lambda captures fila, the row object, and never the
        // index i. A removal that shifts indexes therefore cannot make a later callback touch the
        // wrong row.
        for (var i = 0; i < factura.Distribuciones.Count; i++)
        {
            var fila = factura.Distribuciones[i];
            builder.OpenElement(813, "div");
            builder.AddAttribute(814, "class", "gastos-allocation");
            // Keying by the row object keeps each row's inputs attached to their distribution when
            // an earlier row is removed, instead of sliding values into the wrong row.
            builder.SetKey(fila);
            builder.OpenElement(815, "div");
            builder.AddAttribute(816, "class", "gastos-form-grid");

            builder.OpenElement(817, "div");
            builder.OpenElement(818, "label");
            builder.AddContent(819, "Concepto");
            builder.OpenElement(820, "input");
            builder.AddAttribute(821, "class", "form-control");
            builder.AddAttribute(822, "maxlength", "200");
            builder.AddAttribute(823, "value", BindConverter.FormatValue(fila.Concepto));
            builder.AddAttribute(824, "onchange", EventCallback.Factory.CreateBinder(this, valor => fila.Concepto = valor, fila.Concepto));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(825, "div");
            builder.OpenElement(826, "label");
            builder.AddContent(827, "Importe");
            builder.OpenElement(828, "input");
            builder.AddAttribute(829, "class", "form-control");
            builder.AddAttribute(830, "type", "number");
            builder.AddAttribute(831, "min", "0");
            builder.AddAttribute(832, "step", "0.01");
            builder.AddAttribute(833, "value", BindConverter.FormatValue(fila.Importe, CultureInfo.InvariantCulture));
            // Row amounts are edited individually and do not call ActualizarDistribucionSimple.
            // The remainder shown below is the only check drawn while editing them.
            builder.AddAttribute(834, "onchange", EventCallback.Factory.CreateBinder(this, valor => fila.Importe = valor, fila.Importe, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(835, "div");
            builder.AddAttribute(836, "class", "wide");
            // Row selectors write straight into fila, so each selection changes only its own
            // distribution. The row's warehouse list depends on the row's own branch through
            // AlmacenesDe.
            AgregarSelector(builder, 837, "Cuenta", "Por clasificar", Catalogos.Cuentas, fila.CuentaContableId, valor => fila.CuentaContableId = valor);
            builder.CloseElement();
            builder.OpenElement(843, "div");
            AgregarSelector(builder, 844, "Sucursal", "Compartido / sin asignar", Catalogos.Sucursales, fila.SucursalId, valor => fila.SucursalId = valor);
            builder.CloseElement();
            builder.OpenElement(850, "div");
            AgregarSelector(builder, 851, "Centro de costos", null, Catalogos.Centros, fila.CentroCostosId, valor => fila.CentroCostosId = valor);
            builder.CloseElement();
            builder.OpenElement(856, "div");
            AgregarSelector(builder, 857, "Almacén", null, AlmacenesDe(fila.SucursalId), fila.AlmacenId, valor => fila.AlmacenId = valor);
            builder.CloseElement();

            builder.OpenElement(862, "div");
            builder.AddAttribute(863, "class", "gastos-filter-end");
            builder.OpenElement(864, "button");
            builder.AddAttribute(865, "class", "btn btn-link text-danger");
            // Remove is disabled when a single row is left, so this form keeps at least one
            // distribution on the invoice.
            builder.AddAttribute(866, "disabled", factura.Distribuciones.Count == 1);
            builder.AddAttribute(867, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { FacturaEdit!.Distribuciones.Remove(fila); }));
            builder.AddMarkupContent(868, "Quitar distribución");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(869, "div");
        builder.AddAttribute(870, "class", "gastos-spread");
        builder.OpenElement(871, "button");
        builder.AddAttribute(872, "class", "btn btn-light");
        builder.AddAttribute(873, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AgregarDistribucion));
        builder.AddMarkupContent(874, "+ Agregar distribución");
        builder.CloseElement();
        builder.OpenElement(875, "strong");
        // The remainder is red for any non-zero value, positive or negative, and green only at
        // exactly zero.
        builder.AddAttribute(876, "class", RestanteDistribucion != 0 ? "text-danger" : "text-success");
        builder.AddContent(877, "Por distribuir: ");
        builder.AddContent(878, Dinero(RestanteDistribucion));
        builder.AddContent(879, " ");
        builder.AddContent(880, factura.Moneda);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Conversion fields appear only for USD documents and open automatically in clasificar.
        // The exchange rate accepts six decimals through step 0.000001 and is parsed with the
        // invariant culture.
        if (factura.Moneda == "USD")
        {
            builder.OpenElement(881, "details");
            builder.AddAttribute(882, "class", "gastos-section");
            builder.AddAttribute(883, "open", Modal == "clasificar");
            builder.AddMarkupContent(884, "<summary>Conversión contable a MXN</summary>");
            builder.AddMarkupContent(885, "<p class=\"gastos-hint\">Puedes capturar ahora el documento en USD y confirmar la conversión antes de contabilizar.</p>");
            builder.OpenElement(886, "div");
            builder.AddAttribute(887, "class", "gastos-form-grid");

            builder.OpenElement(888, "div");
            builder.AddMarkupContent(889, "<label for=\"fac-tc\">Tipo de cambio</label>");
            builder.OpenElement(890, "input");
            builder.AddAttribute(891, "id", "fac-tc");
            builder.AddAttribute(892, "class", "form-control");
            builder.AddAttribute(893, "type", "number");
            builder.AddAttribute(894, "min", "0");
            builder.AddAttribute(895, "step", "0.000001");
            builder.AddAttribute(896, "value", BindConverter.FormatValue(factura.TipoCambioMxn, CultureInfo.InvariantCulture));
            builder.AddAttribute(897, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.TipoCambioMxn = valor, factura.TipoCambioMxn, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(898, "div");
            builder.AddMarkupContent(899, "<label for=\"fac-tc-fecha\">Fecha del tipo de cambio</label>");
            builder.OpenElement(900, "input");
            builder.AddAttribute(901, "id", "fac-tc-fecha");
            builder.AddAttribute(902, "class", "form-control");
            builder.AddAttribute(903, "type", "date");
            builder.AddAttribute(904, "value", BindConverter.FormatValue(factura.FechaTipoCambio, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.AddAttribute(905, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.FechaTipoCambio = valor, factura.FechaTipoCambio, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(906, "div");
            builder.AddAttribute(907, "class", "wide");
            builder.AddMarkupContent(908, "<label for=\"fac-tc-fuente\">Fuente</label>");
            builder.OpenElement(909, "input");
            builder.AddAttribute(910, "id", "fac-tc-fuente");
            builder.AddAttribute(911, "class", "form-control");
            builder.AddAttribute(912, "maxlength", "200");
            builder.AddAttribute(913, "value", BindConverter.FormatValue(factura.FuenteTipoCambio));
            builder.AddAttribute(914, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.FuenteTipoCambio = valor, factura.FuenteTipoCambio));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(915, "div");
        builder.AddAttribute(916, "class", "form-group");
        builder.AddMarkupContent(917, "<label for=\"fac-notas\">Notas</label>");
        builder.OpenElement(918, "textarea");
        builder.AddAttribute(919, "id", "fac-notas");
        builder.AddAttribute(920, "class", "form-control");
        builder.AddAttribute(921, "maxlength", "1000");
        builder.AddAttribute(922, "value", BindConverter.FormatValue(factura.Notas));
        builder.AddAttribute(923, "onchange", EventCallback.Factory.CreateBinder(this, valor => FacturaEdit!.Notas = valor, factura.Notas));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The upload exists only in the factura dialog. SeleccionarArchivo receives the picked
        // file, and ArchivoPendiente's name is echoed after the size note, or nothing when no file
        // is pending.
        if (Modal == "factura")
        {
            builder.OpenElement(924, "div");
            builder.AddAttribute(925, "class", "gastos-upload");
            builder.AddMarkupContent(926, "<label for=\"fac-archivo\">Comprobante (opcional)</label>");
            builder.OpenComponent<InputFile>(927);
            builder.AddComponentParameter(928, "id", "fac-archivo");
            builder.AddComponentParameter(929, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, SeleccionarArchivo));
            builder.AddComponentParameter(930, "accept", ".pdf,.xml,.png,.jpg,.jpeg");
            builder.CloseComponent();
            builder.OpenElement(931, "small");
            builder.AddMarkupContent(932, "PDF, XML o imagen · máximo 10 MB. ");
            builder.AddContent(933, ArchivoPendiente?.Nombre);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Read-only view of Detalle: amounts, dates, documents and attachment, payments with their
    /// journal actions, classification with journal previews, notes, and the annul action.
    /// </summary>
    private void DibujarDetalle(RenderTreeBuilder builder)
    {
        var detalle = Detalle!;

        builder.OpenElement(934, "div");
        builder.AddAttribute(935, "class", "gastos-detail-summary");
        builder.OpenElement(936, "span");
        builder.AddAttribute(937, "class", "gastos-badge " + EstadoClase(detalle));
        builder.AddContent(938, Estado(detalle));
        builder.CloseElement();
        builder.OpenElement(939, "div");
        builder.AddMarkupContent(940, "<small>Total</small>");
        builder.OpenElement(941, "strong");
        builder.AddContent(942, Dinero(detalle.Total));
        builder.AddContent(943, " ");
        builder.AddContent(944, detalle.Moneda);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(945, "div");
        builder.AddMarkupContent(946, "<small>Pagado</small>");
        builder.OpenElement(947, "strong");
        builder.AddContent(948, Dinero(detalle.Pagado));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(949, "div");
        builder.AddMarkupContent(950, "<small>Por pagar</small>");
        builder.OpenElement(951, "strong");
        builder.AddContent(952, Dinero(detalle.Saldo));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(954, "dl");
        builder.AddAttribute(955, "class", "gastos-meta");
        builder.OpenElement(956, "div");
        builder.AddMarkupContent(957, "<dt>Servicio / contrato</dt>");
        builder.OpenElement(958, "dd");
        // An invoice without a service reads as a one-off expense. The contract text follows a
        // separator even when it is empty.
        builder.AddContent(959, detalle.ServicioNombre ?? "Gasto puntual");
        builder.AddMarkupContent(960, " · ");
        builder.AddContent(961, detalle.Contrato);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(962, "div");
        builder.AddMarkupContent(963, "<dt>Emisión / vencimiento</dt>");
        builder.OpenElement(964, "dd");
        builder.AddContent(965, detalle.FechaEmision.ToString("dd/MM/yyyy"));
        builder.AddContent(966, " / ");
        builder.AddContent(967, detalle.FechaVencimiento.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(968, "div");
        builder.AddMarkupContent(969, "<dt>Período del servicio</dt>");
        builder.OpenElement(970, "dd");
        builder.AddContent(971, detalle.PeriodoDesde.ToString("dd/MM/yyyy"));
        builder.AddMarkupContent(972, " – ");
        builder.AddContent(973, detalle.PeriodoHasta.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(974, "div");
        builder.AddMarkupContent(975, "<dt>Reconocimiento</dt>");
        builder.OpenElement(976, "dd");
        builder.AddContent(977, detalle.DistribuirPorPeriodo ? "Distribuido por días" : "Mes de emisión");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // An annulled invoice shows its reason and offers CorregirFactura as the way forward.
        // Every editing control further down is hidden by the same Anulada check.
        if (detalle.Anulada)
        {
            builder.OpenElement(978, "div");
            builder.AddAttribute(979, "class", "alert alert-secondary");
            builder.AddContent(980, "Anulada: ");
            builder.AddContent(981, detalle.MotivoAnulacion);
            builder.AddContent(982, " ");
            builder.OpenElement(983, "button");
            builder.AddAttribute(984, "class", "btn btn-light btn-sm");
            builder.AddAttribute(985, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CorregirFactura));
            builder.AddContent(986, "Copiar y corregir");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(987, "section");
        builder.AddAttribute(988, "class", "gastos-section");
        builder.OpenElement(989, "div");
        builder.AddAttribute(990, "class", "gastos-spread");
        builder.AddMarkupContent(991, "<h3>Comprobantes</h3>");
        builder.OpenElement(992, "span");
        builder.AddContent(993, detalle.Documentos.Count);
        builder.AddContent(994, " archivos");
        builder.CloseElement();
        builder.CloseElement();
        foreach (var documento in detalle.Documentos)
        {
            builder.OpenElement(995, "div");
            builder.AddAttribute(996, "class", "gastos-file");
            builder.OpenElement(997, "button");
            builder.AddAttribute(998, "class", "gastos-text-button");
            builder.AddAttribute(999, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Descargar(documento)));
            builder.AddContent(1000, documento.Nombre);
            builder.CloseElement();
            builder.OpenElement(1001, "small");
            // Bytes / 1024 gives the shown size in KB. The tag tells payment receipts, which carry
            // a PagoProveedorId, apart from invoice evidence.
            builder.AddContent(1002, documento.Bytes / 1024);
            builder.AddContent(1003, " KB ");
            builder.AddContent(1004, documento.PagoProveedorId.HasValue ? "· Comprobante de pago" : "· Factura / evidencia");
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!detalle.Anulada)
        {
            builder.OpenElement(1005, "div");
            builder.AddAttribute(1006, "class", "gastos-upload");
            builder.AddMarkupContent(1007, "<label for=\"adjunto-pago\">Asociar archivo a</label>");
            builder.OpenElement(1008, "select");
            builder.AddAttribute(1009, "id", "adjunto-pago");
            builder.AddAttribute(1010, "class", "form-control");
            // The attach-to select starts on the invoice through its leading option, which has no
            // value, and lists only non-annulled payments. AdjuntoPagoId is a nullable Guid
            // holding the chosen payment id.
            builder.AddAttribute(1011, "value", BindConverter.FormatValue(AdjuntoPagoId));
            builder.AddAttribute(1012, "onchange", EventCallback.Factory.CreateBinder<Guid?>(this, valor => AdjuntoPagoId = valor, AdjuntoPagoId));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(1013, "option");
            builder.AddAttribute(1014, "value");
            builder.AddContent(1015, "Factura");
            builder.CloseElement();
            foreach (var pago in detalle.Pagos.Where(p => !p.Anulado))
            {
                builder.OpenElement(1016, "option");
                builder.AddAttribute(1017, "value", pago.PagoProveedorId);
                builder.AddContent(1018, "Pago ");
                builder.AddContent(1019, pago.Fecha.ToString("dd/MM/yyyy"));
                builder.AddMarkupContent(1020, " · ");
                builder.AddContent(1021, Dinero(pago.Monto));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(1022, "<label for=\"detalle-archivo\">Agregar comprobante</label>");
            builder.OpenComponent<InputFile>(1023);
            builder.AddComponentParameter(1024, "id", "detalle-archivo");
            // AdjuntarDetalle handles the file as soon as it is picked. The picker is disabled
            // while Guardando, so a second upload cannot start during a save.
            builder.AddComponentParameter(1025, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, AdjuntarDetalle));
            builder.AddComponentParameter(1026, "accept", ".pdf,.xml,.png,.jpg,.jpeg");
            builder.AddComponentParameter(1027, "disabled", Guardando);
            builder.CloseComponent();
            builder.AddMarkupContent(1028, "<small>PDF, XML o imagen · máximo 10 MB</small>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(1030, "section");
        builder.AddAttribute(1031, "class", "gastos-section");
        builder.OpenElement(1032, "div");
        builder.AddAttribute(1033, "class", "gastos-spread");
        builder.AddMarkupContent(1034, "<h3>Pagos</h3>");
        // Same rule as the list: a payment can be added only while Saldo is above zero and the
        // invoice is not annulled. The lambda reads Detalle! at click time rather than the local
        // copy.
        if (detalle.Saldo > 0 && !detalle.Anulada)
        {
            builder.OpenElement(1035, "button");
            builder.AddAttribute(1036, "class", "btn btn-primary btn-sm");
            builder.AddAttribute(1037, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { AbrirPago(Detalle!); }));
            builder.AddContent(1038, "Registrar pago");
            builder.CloseElement();
        }
        builder.CloseElement();
        if (detalle.Pagos.Count == 0)
            builder.AddMarkupContent(1039, "<p>No se ha registrado ningún pago.</p>");
        foreach (var p in detalle.Pagos)
        {
            builder.OpenElement(1040, "div");
            builder.AddAttribute(1041, "class", "gastos-payment");
            builder.OpenElement(1042, "div");
            builder.OpenElement(1043, "strong");
            builder.AddContent(1044, Dinero(p.Monto));
            builder.AddContent(1045, " ");
            builder.AddContent(1046, detalle.Moneda);
            builder.CloseElement();
            builder.OpenElement(1047, "small");
            builder.AddContent(1048, p.Fecha.ToString("dd MMM yyyy", Cultura));
            builder.AddMarkupContent(1049, " · ");
            builder.AddContent(1050, p.Medio);
            builder.AddMarkupContent(1051, " · ");
            builder.AddContent(1052, p.Referencia);
            builder.CloseElement();
            // Annulled payments stay in the list with their reason, marked as corrected, and the
            // check below gives them no action buttons.
            if (p.Anulado)
            {
                builder.OpenElement(1053, "small");
                builder.AddAttribute(1054, "class", "text-danger");
                builder.AddContent(1055, "Corregido: ");
                builder.AddContent(1056, p.MotivoAnulacion);
                builder.CloseElement();
            }
            builder.CloseElement();
            if (!p.Anulado)
            {
                // Each active payment's journal key is pago: followed by its id. Clasificar is
                // offered only until detalle.Polizas contains a journal with that key, while Ver
                // póliza and Corregir are always offered. Corregir passes the payment id to
                // PrepararAnulacion.
                var clavePago = "pago:" + p.PagoProveedorId;
                builder.OpenElement(1057, "div");
                if (!detalle.Polizas.Any(x => x.Clave == clavePago))
                {
                    builder.OpenElement(1058, "button");
                    builder.AddAttribute(1059, "class", "btn btn-light btn-sm");
                    builder.AddAttribute(1060, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ClasificarPago(p); }));
                    builder.AddContent(1061, "Clasificar");
                    builder.CloseElement();
                }
                builder.OpenElement(1062, "button");
                builder.AddAttribute(1063, "class", "btn btn-light btn-sm");
                builder.AddAttribute(1064, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrevisualizarPoliza(clavePago)));
                builder.AddMarkupContent(1065, "Ver póliza");
                builder.CloseElement();
                builder.OpenElement(1066, "button");
                builder.AddAttribute(1067, "class", "btn btn-link btn-sm");
                builder.AddAttribute(1068, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PrepararAnulacion(p.PagoProveedorId); }));
                builder.AddContent(1069, "Corregir");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(1071, "details");
        builder.AddAttribute(1072, "class", "gastos-section");
        builder.AddMarkupContent(1073, "<summary>Clasificación y contabilidad</summary>");
        foreach (var distribucion in detalle.Distribuciones)
        {
            builder.OpenElement(1074, "div");
            builder.AddAttribute(1075, "class", "gastos-payment");
            builder.OpenElement(1076, "div");
            builder.OpenElement(1077, "strong");
            builder.AddContent(1078, distribucion.Concepto);
            builder.CloseElement();
            builder.OpenElement(1079, "small");
            // Each distribution row shows its account, branch, centre and warehouse through
            // Nombre, with fallbacks that make unclassified parts explicit.
            builder.AddContent(1080, Nombre(Catalogos.Cuentas, distribucion.CuentaContableId, "Cuenta por clasificar"));
            builder.CloseElement();
            builder.OpenElement(1081, "small");
            builder.AddContent(1082, Nombre(Catalogos.Sucursales, distribucion.SucursalId, "Compartido / sin asignar"));
            builder.AddMarkupContent(1083, " · ");
            builder.AddContent(1084, Nombre(Catalogos.Centros, distribucion.CentroCostosId, "Sin asignar"));
            builder.AddMarkupContent(1085, " · ");
            builder.AddContent(1086, Nombre(Catalogos.Almacenes, distribucion.AlmacenId, "Sin asignar"));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(1087, "strong");
            builder.AddContent(1088, Dinero(distribucion.Importe));
            builder.CloseElement();
            builder.CloseElement();
        }
        if (!detalle.Anulada)
        {
            builder.OpenElement(1089, "div");
            builder.AddAttribute(1090, "class", "gastos-actions");
            builder.OpenElement(1091, "button");
            builder.AddAttribute(1092, "class", "btn btn-light btn-sm");
            // Editing the classification is disabled once the invoice is Contabilizada. The
            // invoice journal preview stays available.
            builder.AddAttribute(1093, "disabled", detalle.Contabilizada);
            builder.AddAttribute(1094, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClasificarDetalle));
            builder.AddMarkupContent(1095, "Editar clasificación");
            builder.CloseElement();
            builder.OpenElement(1096, "button");
            builder.AddAttribute(1097, "class", "btn btn-light btn-sm");
            builder.AddAttribute(1098, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrevisualizarPoliza("factura")));
            builder.AddMarkupContent(1099, "Ver póliza de factura");
            builder.CloseElement();
            if (detalle.DistribuirPorPeriodo)
            {
                builder.OpenElement(1100, "button");
                builder.AddAttribute(1101, "class", "btn btn-light btn-sm");
                // The accrual preview key is periodo: followed by Mes as a four-digit year and
                // two-digit month, so it always refers to the month on display rather than to the
                // invoice's own dates.
                builder.AddAttribute(1102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PrevisualizarPoliza($"periodo:{Mes:yyyyMM}")));
                builder.AddContent(1103, "Devengo de ");
                builder.AddContent(1104, Mes.ToString("MMM yyyy", Cultura));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        // Journal links are listed for annulled invoices too, with reversed journals marked, so
        // the accounting history stays reachable.
        foreach (var poliza in detalle.Polizas)
        {
            builder.OpenElement(1105, "p");
            builder.OpenElement(1106, "a");
            builder.AddAttribute(1107, "href", $"poliza-detalles/{poliza.Id}");
            builder.AddContent(1108, poliza.Concepto);
            builder.CloseElement();
            builder.AddContent(1109, " ");
            builder.AddContent(1110, poliza.Reversada ? "· Reversada" : "");
            builder.CloseElement();
        }
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(detalle.Notas))
        {
            builder.OpenElement(1111, "p");
            builder.AddContent(1112, detalle.Notas);
            builder.CloseElement();
        }

        // The invoice-level annul passes null to PrepararAnulacion, which is what separates it
        // from correcting a single payment.
        if (!detalle.Anulada)
        {
            builder.OpenElement(1113, "button");
            builder.AddAttribute(1114, "class", "btn btn-link text-danger");
            builder.AddAttribute(1115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { PrepararAnulacion(null); }));
            builder.AddContent(1116, "Anular factura");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Payment form for PagoEdit against the invoice in Detalle. Both are dereferenced with the
    /// null-forgiving operator while DibujarDialogo checks only PagoEdit, so this dialog needs
    /// Detalle set as well.
    /// </summary>
    private void DibujarPagoForm(RenderTreeBuilder builder)
    {
        var detalle = Detalle!;
        var pago = PagoEdit!;

        builder.OpenElement(1117, "div");
        builder.AddAttribute(1118, "class", "gastos-invoice-total");
        builder.AddContent(1119, "Saldo de factura ");
        builder.AddContent(1120, detalle.Folio);
        builder.AddContent(1121, " ");
        builder.OpenElement(1122, "strong");
        builder.AddContent(1123, Dinero(detalle.Saldo));
        builder.AddContent(1124, " ");
        builder.AddContent(1125, detalle.Moneda);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1126, "<p>Registra un pago realizado. Puedes pagar una parte y conservar el saldo pendiente.</p>");

        builder.OpenElement(1127, "div");
        builder.AddAttribute(1128, "class", "gastos-form-grid");

        builder.OpenElement(1129, "div");
        builder.OpenElement(1130, "label");
        builder.AddAttribute(1131, "for", "pago-monto");
        builder.AddContent(1132, "Monto pagado en ");
        builder.AddContent(1133, detalle.Moneda);
        builder.AddContent(1134, " *");
        builder.CloseElement();
        builder.OpenElement(1135, "input");
        builder.AddAttribute(1136, "id", "pago-monto");
        builder.AddAttribute(1137, "type", "number");
        builder.AddAttribute(1138, "min", "0.01");
        // Browser limits come from the balance: min 0.01, and max equal to Saldo written with the
        // invariant culture so the attribute uses a dot decimal. Example: a Saldo of 1250.5
        // becomes max="1250.5".
        builder.AddAttribute(1139, "max", detalle.Saldo.ToString(CultureInfo.InvariantCulture));
        builder.AddAttribute(1140, "step", "0.01");
        builder.AddAttribute(1141, "class", "form-control");
        // When PagoAClasificar has a value, amount and date are disabled, leaving only the medium,
        // reference, account and conversion fields editable.
        builder.AddAttribute(1142, "disabled", PagoAClasificar.HasValue);
        builder.AddAttribute(1143, "value", BindConverter.FormatValue(pago.Monto, CultureInfo.InvariantCulture));
        builder.AddAttribute(1144, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.Monto = valor, pago.Monto, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(1145, "div");
        builder.AddMarkupContent(1146, "<label for=\"pago-fecha\">Fecha del pago *</label>");
        builder.OpenElement(1147, "input");
        builder.AddAttribute(1148, "id", "pago-fecha");
        builder.AddAttribute(1149, "type", "date");
        builder.AddAttribute(1150, "class", "form-control");
        builder.AddAttribute(1151, "disabled", PagoAClasificar.HasValue);
        builder.AddAttribute(1152, "value", BindConverter.FormatValue(pago.Fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.AddAttribute(1153, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.Fecha = valor, pago.Fecha, "yyyy-MM-dd", CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(1154, "div");
        builder.AddMarkupContent(1155, "<label for=\"pago-medio\">Medio</label>");
        builder.OpenElement(1156, "input");
        builder.AddAttribute(1157, "id", "pago-medio");
        builder.AddAttribute(1158, "class", "form-control");
        // The medium input points to a datalist of suggestions, so the list only offers choices
        // and free text is still accepted.
        builder.AddAttribute(1159, "list", "gastos-medios");
        builder.AddAttribute(1160, "value", BindConverter.FormatValue(pago.Medio));
        builder.AddAttribute(1161, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.Medio = valor, pago.Medio));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(1162, "<datalist id=\"gastos-medios\"><option>Transferencia</option><option>PayPal</option><option>Tarjeta</option><option>Efectivo</option></datalist>");
        builder.CloseElement();

        builder.OpenElement(1163, "div");
        builder.AddMarkupContent(1164, "<label for=\"pago-ref\">Referencia / comprobante</label>");
        builder.OpenElement(1165, "input");
        builder.AddAttribute(1166, "id", "pago-ref");
        builder.AddAttribute(1167, "class", "form-control");
        builder.AddAttribute(1168, "maxlength", "200");
        builder.AddAttribute(1169, "value", BindConverter.FormatValue(pago.Referencia));
        builder.AddAttribute(1170, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.Referencia = valor, pago.Referencia));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(1172, "details");
        builder.AddAttribute(1173, "class", "gastos-section");
        builder.AddMarkupContent(1174, "<summary>Cuenta y conversión contable</summary>");
        builder.OpenElement(1175, "div");
        builder.AddAttribute(1176, "class", "gastos-form-grid");
        builder.OpenElement(1177, "div");
        builder.AddAttribute(1178, "class", "wide");
        // The exit account uses the shared selector without empty text and writes into PagoEdit
        // when the event fires.
        AgregarSelector(builder, 1179, "Cuenta de salida", null, Catalogos.Cuentas, pago.CuentaSalidaId, valor => PagoEdit!.CuentaSalidaId = valor);
        builder.CloseElement();
        // USD invoices get a payment-specific exchange rate and source. The label shows
        // pago.Fecha, so the user sees which day the rate belongs to.
        if (detalle.Moneda == "USD")
        {
            builder.OpenElement(1184, "div");
            builder.AddMarkupContent(1185, "<label for=\"pago-tc\">Tipo de cambio del pago</label>");
            builder.OpenElement(1186, "input");
            builder.AddAttribute(1187, "id", "pago-tc");
            builder.AddAttribute(1188, "class", "form-control");
            builder.AddAttribute(1189, "type", "number");
            builder.AddAttribute(1190, "min", "0");
            builder.AddAttribute(1191, "step", "0.000001");
            builder.AddAttribute(1192, "value", BindConverter.FormatValue(pago.TipoCambioMxn, CultureInfo.InvariantCulture));
            builder.AddAttribute(1193, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.TipoCambioMxn = valor, pago.TipoCambioMxn, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(1194, "div");
            builder.OpenElement(1195, "label");
            builder.AddAttribute(1196, "for", "pago-fuente");
            builder.AddContent(1197, "Fuente (fecha: ");
            builder.AddContent(1198, pago.Fecha.ToString("dd/MM/yyyy"));
            builder.AddContent(1199, ")");
            builder.CloseElement();
            builder.OpenElement(1200, "input");
            builder.AddAttribute(1201, "id", "pago-fuente");
            builder.AddAttribute(1202, "class", "form-control");
            builder.AddAttribute(1203, "value", BindConverter.FormatValue(pago.FuenteTipoCambio));
            builder.AddAttribute(1204, "onchange", EventCallback.Factory.CreateBinder(this, valor => PagoEdit!.FuenteTipoCambio = valor, pago.FuenteTipoCambio));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1205, "<p class=\"gastos-hint\">Puedes adjuntar el comprobante al pago desde el detalle de la factura.</p>");
    }

    /// <summary>
    /// Configuration form that binds four account ids on ConfigEdit. DibujarDialogo does not check
    /// ConfigEdit for null before this method reads it.
    /// </summary>
    private void DibujarConfigForm(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(1206, "<p>Selecciona cuentas existentes del inquilino para las pólizas de gastos en MXN. Guardar estas asignaciones no contabiliza documentos.</p>");
        builder.OpenElement(1207, "div");
        builder.AddAttribute(1208, "class", "gastos-form-grid");
        builder.OpenElement(1209, "div");
        builder.AddAttribute(1210, "class", "wide");
        AgregarSelector(builder, 1211, "Proveedores por pagar", null, Catalogos.Cuentas, ConfigEdit.CuentaProveedoresId, valor => ConfigEdit.CuentaProveedoresId = valor);
        builder.CloseElement();
        builder.OpenElement(1216, "div");
        builder.AddAttribute(1217, "class", "wide");
        AgregarSelector(builder, 1218, "Servicios pagados por anticipado / por devengar", null, Catalogos.Cuentas, ConfigEdit.CuentaAnticipadosId, valor => ConfigEdit.CuentaAnticipadosId = valor);
        builder.CloseElement();
        builder.OpenElement(1223, "div");
        AgregarSelector(builder, 1224, "Pérdida cambiaria", null, Catalogos.Cuentas, ConfigEdit.CuentaPerdidaCambiariaId, valor => ConfigEdit.CuentaPerdidaCambiariaId = valor);
        builder.CloseElement();
        builder.OpenElement(1229, "div");
        AgregarSelector(builder, 1230, "Ganancia cambiaria", null, Catalogos.Cuentas, ConfigEdit.CuentaGananciaCambiariaId, valor => ConfigEdit.CuentaGananciaCambiariaId = valor);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(1236, "<details class=\"gastos-section\"><summary>Estructura sugerida de gastos generales</summary><ul><li>Tecnología: servidores, respaldos, licencias, Google Workspace, dominios e Internet.</li><li>Inmuebles: renta, luz, agua, limpieza, seguridad y mantenimiento.</li><li>Remuneraciones: sueldos, prestaciones y cargas patronales.</li><li>Oficina y almacén: consumibles, empaque, mantenimiento y fletes.</li><li>Servicios profesionales y gastos financieros.</li></ul><p>Reutiliza las cuentas equivalentes del catálogo. Sucursal y centro de costos se asignan a cada gasto.</p><a href=\"indice-cuentascontables\">Abrir catálogo de cuentas</a></details>");
    }

    /// <summary>
    /// Assignment form for a payroll receipt. Its header reads NominaSeleccionada and its fields
    /// write into NominaEdit, so the nomina dialog needs both set.
    /// </summary>
    private void DibujarNominaForm(RenderTreeBuilder builder)
    {
        var asignacion = NominaEdit!;

        builder.OpenElement(1237, "p");
        builder.AddContent(1238, NominaSeleccionada!.Empleado);
        builder.AddMarkupContent(1239, " · ");
        builder.AddContent(1240, NominaSeleccionada.Desde.ToString("dd/MM/yyyy"));
        builder.AddMarkupContent(1241, " – ");
        builder.AddContent(1242, NominaSeleccionada.Hasta.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(1243, "<p class=\"gastos-hint\">Esta asignación pertenece a este recibo. No cambia los datos del empleado, emite CFDI ni genera otra póliza.</p>");

        builder.OpenElement(1244, "div");
        builder.AddAttribute(1245, "class", "gastos-form-grid");
        builder.OpenElement(1246, "div");
        AgregarSelector(builder, 1247, "Sucursal del período", null, Catalogos.Sucursales, asignacion.SucursalId, valor => NominaEdit!.SucursalId = valor);
        builder.CloseElement();
        builder.OpenElement(1252, "div");
        AgregarSelector(builder, 1253, "Centro de costos", null, Catalogos.Centros, asignacion.CentroCostosId, valor => NominaEdit!.CentroCostosId = valor);
        builder.CloseElement();
        builder.OpenElement(1258, "div");
        builder.AddAttribute(1259, "class", "wide");
        AgregarSelector(builder, 1260, "Cuenta de remuneraciones", null, Catalogos.Cuentas, asignacion.CuentaContableId, valor => NominaEdit!.CuentaContableId = valor);
        builder.CloseElement();
        builder.OpenElement(1265, "div");
        builder.AddAttribute(1266, "class", "wide");
        builder.AddMarkupContent(1267, "<label for=\"nom-nota\">Nota de asignación</label>");
        builder.OpenElement(1268, "textarea");
        builder.AddAttribute(1269, "id", "nom-nota");
        builder.AddAttribute(1270, "class", "form-control");
        builder.AddAttribute(1271, "maxlength", "500");
        builder.AddAttribute(1272, "value", BindConverter.FormatValue(asignacion.Nota));
        builder.AddAttribute(1273, "onchange", EventCallback.Factory.CreateBinder(this, valor => NominaEdit!.Nota = valor, asignacion.Nota));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Journal preview of PolizaVista: one row per line with account, concept, branch and centre,
    /// then a footer with the totals.
    /// </summary>
    private void DibujarPolizaVista(RenderTreeBuilder builder)
    {
        var poliza = PolizaVista!;

        builder.OpenElement(1274, "p");
        builder.AddContent(1275, poliza.Concepto);
        builder.AddMarkupContent(1276, " · ");
        builder.AddContent(1277, poliza.Fecha.ToString("dd/MM/yyyy"));
        builder.CloseElement();
        builder.AddMarkupContent(1278, "<p>Importes contables en MXN. Revisa las cuentas y la distribución antes de guardar.</p>");
        builder.OpenElement(1279, "table");
        builder.AddAttribute(1280, "class", "gastos-table");
        builder.AddMarkupContent(1281, "<thead><tr><th>Cuenta / concepto</th><th class=\"number\">Cargo</th><th class=\"number\">Abono</th></tr></thead>");
        builder.OpenElement(1282, "tbody");
        foreach (var linea in poliza.Lineas)
        {
            builder.OpenElement(1283, "tr");
            builder.OpenElement(1284, "td");
            // The account name falls back to unassigned text, while branch and centre fall back to
            // empty text, so lines without them show nothing instead of a placeholder.
            builder.AddContent(1285, Nombre(Catalogos.Cuentas, linea.CuentaId, "Sin asignar"));
            builder.OpenElement(1286, "small");
            builder.AddContent(1287, linea.Concepto);
            builder.CloseElement();
            builder.OpenElement(1288, "small");
            builder.AddContent(1289, Nombre(Catalogos.Sucursales, linea.SucursalId, ""));
            builder.AddContent(1290, " ");
            builder.AddContent(1291, Nombre(Catalogos.Centros, linea.CentroCostosId, ""));
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(1292, "td");
            builder.AddAttribute(1293, "class", "number");
            builder.AddContent(1294, Dinero(linea.Cargo));
            builder.CloseElement();
            builder.OpenElement(1295, "td");
            builder.AddAttribute(1296, "class", "number");
            builder.AddContent(1297, Dinero(linea.Abono));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.OpenElement(1298, "tfoot");
        builder.OpenElement(1299, "tr");
        builder.AddMarkupContent(1300, "<th>Total</th>");
        builder.OpenElement(1301, "th");
        builder.AddAttribute(1302, "class", "number");
        // The footer sums Cargo and Abono separately, and equal totals show that the preview
        // balances. Example: lines charging 1,000 and 160 against a credit of 1,160 show 1,160 in
        // both columns.
        builder.AddContent(1303, Dinero(poliza.Lineas.Sum(x => x.Cargo)));
        builder.CloseElement();
        builder.OpenElement(1304, "th");
        builder.AddAttribute(1305, "class", "number");
        builder.AddContent(1306, Dinero(poliza.Lineas.Sum(x => x.Abono)));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void DibujarAnulacion(RenderTreeBuilder builder)
    {
        builder.OpenElement(1307, "p");
        // The explanation depends on PagoAAnular: with a value it describes correcting one
        // payment, and without one it describes annulling the whole invoice. The reason textarea
        // binds Motivo on change.
        builder.AddContent(1308, PagoAAnular.HasValue
            ? "El pago permanecerá en el historial como corregido y su importe regresará al saldo. Si tiene póliza, se creará su reversa."
            : "La factura permanecerá en el historial como anulada. Sus pólizas se revertirán; primero deben corregirse los pagos activos.");
        builder.CloseElement();
        builder.AddMarkupContent(1309, "<label for=\"anular-motivo\">Motivo *</label>");
        builder.OpenElement(1310, "textarea");
        builder.AddAttribute(1311, "id", "anular-motivo");
        builder.AddAttribute(1312, "class", "form-control");
        builder.AddAttribute(1313, "maxlength", "500");
        builder.AddAttribute(1314, "value", BindConverter.FormatValue(Motivo));
        builder.AddAttribute(1315, "onchange", EventCallback.Factory.CreateBinder(this, valor => Motivo = valor, Motivo));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
    }

    /// <summary>
    /// Adds one GastoSelector child component. The component takes secuencia and its parameters
    /// take secuencia+1 to secuencia+5, so each call uses six numbers. Vacio is skipped when null,
    /// leaving the component's own value, and gaps in sequence numbers are allowed. ValorChanged
    /// wraps asignar with this component as receiver, so a selection writes the target and
    /// re-renders the page.
    /// </summary>
    private void AgregarSelector(RenderTreeBuilder builder, int secuencia, string etiqueta, string? vacio,
        IEnumerable<GastoOpcionDTO> opciones, Guid? valor, Action<Guid?> asignar)
    {
        builder.OpenComponent<GastoSelector>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Etiqueta", etiqueta);
        if (vacio is not null)
            builder.AddComponentParameter(secuencia + 2, "Vacio", vacio);
        builder.AddComponentParameter(secuencia + 3, "Opciones", opciones);
        builder.AddComponentParameter(secuencia + 4, "Valor", valor);
        builder.AddComponentParameter(secuencia + 5, "ValorChanged", EventCallback.Factory.Create<Guid?>(this, asignar));
        builder.CloseComponent();
    }
}
