/*
 * Holds the state of a monthly expense page and derives its filtered views from the loaded month
 * data (Datos, Nomina, Catalogos) and the current filters. FacturasFiltradas applies the currency,
 * type, text and branch/cost-center filters to invoices. FacturasVisibles, PagadoMes and
 * PorUbicacion build on that result, so a change to any filter flows into all of them. Every
 * derived property is recomputed each time it is read, with nothing cached. The remaining fields
 * track which modal is open and the draft object being edited in it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Client.Pages.gastos;

public partial class GastosMensuales : ComponentBase, IAsyncDisposable
{
    private Guid? SucursalFiltro;
    private Guid? CentroFiltro;
    private bool VerFiltros;
    private bool IncluirInactivos;
    private bool CargandoNomina;
    private bool Guardando;
    private bool CatalogosListos;
    private string? Error;
    private string? Aviso;
    private string? Modal;
    private string? Motivo;
    private ElementReference Dialogo;
    private IJSObjectReference? Modulo;
    private bool EnfocarModal;
    private GastoServicioDTO ServicioEdit;
    private GuardarGastoFacturaDTO? FacturaEdit;
    private GuardarGastoPagoDTO? PagoEdit;
    private GastoFacturaDTO? Detalle;
    private GastoDocumentoDTO? ArchivoPendiente;
    private ConfiguracionGastos? ConfigEdit;
    private GastoNominaAsignacion? NominaEdit;
    private GastoNominaDTO? NominaSeleccionada;
    private GastoPolizaDTO? PolizaVista;
    private Guid? PagoAAnular;
    private Guid? AdjuntoPagoId;
    private Guid? PagoAClasificar;
    private string? ClavePoliza;

    private string MesTexto => Mes.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    /// <summary>
    /// Counts only the type, branch and cost-center filters, so text search and status are ignored;
    /// with a type and a branch set the count is 2.
    /// </summary>
    private int FiltrosActivos => (TipoFiltro != "" ? 1 : 0) + (SucursalFiltro.HasValue ? 1 : 0)
        + (CentroFiltro.HasValue ? 1 : 0);
    private string MonedaEtiqueta => MonedaFiltro == "" ? "por confirmar" : MonedaFiltro;

    private static string Dinero(decimal value)
        => value.ToString("N2", Cultura);
    /// <summary>
    /// Deep-copies through a JSON round trip, so a draft can be edited without changing the source
    /// object; only what System.Text.Json serializes is carried over.
    /// </summary>
    private static T Copia<T>(T value)
        => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value))!;
    /// <summary>
    /// A blank search matches everything; otherwise at least one non-null text must contain the
    /// trimmed search, ignoring case, and null texts never match.
    /// </summary>
    private bool Coincide(params string?[] textos)
        => string.IsNullOrWhiteSpace(Busqueda) || textos.Any(t =>
            t?.Contains(Busqueda.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>
    /// An unset filter lets every distribution line through; when both filters are set, both ids
    /// must match.
    /// </summary>
    private bool Dimensiones(GastoDistribucionDTO d)
        => (!SucursalFiltro.HasValue || d.SucursalId == SucursalFiltro)
            && (!CentroFiltro.HasValue || d.CentroCostosId == CentroFiltro);

    /// <summary>
    /// TipoFiltro holds the enum's integer value as an invariant string, so a type whose value is 3
    /// matches only "3", and "" matches every type.
    /// </summary>
    private bool TipoCoincide(TipoServicioRecurrente tipo)
        => TipoFiltro == "" || TipoFiltro == ((int)tipo).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// An invoice passes the location filter when at least one of its distribution lines matches,
    /// so an invoice spread over several branches appears under each of them.
    /// </summary>
    private IEnumerable<GastoFacturaDTO> FacturasFiltradas
        => Datos.Facturas.Where(f => f.Moneda == MonedaFiltro && TipoCoincide(f.Tipo)
            && Coincide(f.Folio, f.ProveedorNombre, f.ServicioNombre, f.Contrato, f.Notas)
            && ((!SucursalFiltro.HasValue && !CentroFiltro.HasValue) || f.Distribuciones.Any(Dimensiones)));
    /// <summary>
    /// Any status other than the three named values shows every filtered invoice. Ordering puts
    /// non-voided before voided, unpaid before paid, then the earliest due date first.
    /// </summary>
    private IEnumerable<GastoFacturaDTO> FacturasVisibles
        => FacturasFiltradas.Where(f =>
            EstadoFiltro switch
            {
                "abiertas" => !f.Anulada && f.Saldo > 0,
                "vencidas" => Vencida(f),
                "pagadas" => !f.Anulada && f.Saldo == 0,
                _ => true,
            })
            .OrderBy(f => f.Anulada)
            .ThenBy(f => f.Saldo == 0)
            .ThenBy(f => f.FechaVencimiento);

    /// <summary>
    /// A null service currency is treated as "", and services that belong to the month sort ahead
    /// of the rest, because false orders before true.
    /// </summary>
    private IEnumerable<GastoServicioDTO> ServiciosFiltrados
        => Datos.Servicios.Where(s => (s.Moneda ?? "") == MonedaFiltro
            && (IncluirInactivos || s.Activo)
            && TipoCoincide(s.Tipo)
            && (!SucursalFiltro.HasValue || s.SucursalId == SucursalFiltro)
            && (!CentroFiltro.HasValue || s.CentroCostosId == CentroFiltro)
            && Coincide(s.Nombre, s.Proveedor, s.Referencia))
            .OrderBy(s => !s.CorrespondeAlMes)
            .ThenBy(s => s.Nombre);

    /// <summary>
    /// Filters by the currency of each payment, not of its service, and includes inactive services
    /// whatever IncluirInactivos says.
    /// </summary>
    private IEnumerable<GastoPagoHistoricoDTO> HistoricosFiltrados
        => Datos.Servicios.Where(s => TipoCoincide(s.Tipo)
            && (!SucursalFiltro.HasValue || s.SucursalId == SucursalFiltro)
            && (!CentroFiltro.HasValue || s.CentroCostosId == CentroFiltro)
            && Coincide(s.Nombre, s.Proveedor, s.Referencia))
            .SelectMany(s => s.PagosHistoricos)
            .Where(p => (p.Moneda ?? "") == MonedaFiltro);

    /// <summary>
    /// Sums non-voided payments dated in the half-open range from Mes up to Mes.AddMonths(1). The
    /// invoices come from the filtered set, voided ones included.
    /// </summary>
    private decimal PagadoMes
        => FacturasFiltradas.SelectMany(f => f.Pagos)
            .Where(p => !p.Anulado && p.Fecha >= Mes && p.Fecha < Mes.AddMonths(1))
            .Sum(p => p.Monto);

    /// <summary>
    /// A voided invoice gives 0. Without period distribution, the whole amount counts only in the
    /// month of issue: 1200 issued in March gives 1200 for March and 0 for April. Otherwise
    /// CalculoGastos.Devengo works out the month's share.
    /// </summary>
    private decimal ImporteMes(GastoFacturaDTO f, decimal importe)
        => f.Anulada
            ? 0
            : !f.DistribuirPorPeriodo
                ? (f.FechaEmision.Year == Mes.Year && f.FechaEmision.Month == Mes.Month ? importe : 0)
                : CalculoGastos.Devengo(importe, f.PeriodoDesde, f.PeriodoHasta, Mes.Year, Mes.Month);

    /// <summary>
    /// The dimension filter is applied per line, so only the matching lines of a shared invoice
    /// count. Totals are grouped by the four ids, and groups that net to zero are dropped.
    /// </summary>
    private IEnumerable<(Guid? Sucursal, Guid? Centro, Guid? Almacen, Guid? Cuenta, decimal Total)> PorUbicacion
        => FacturasFiltradas.Where(f => !f.Anulada)
            .SelectMany(f => f.Distribuciones.Where(Dimensiones)
                .Select(d => (d.SucursalId, d.CentroCostosId, d.AlmacenId, d.CuentaContableId,
                    Total: ImporteMes(f, d.Importe))))
            .GroupBy(d => (d.SucursalId, d.CentroCostosId, d.AlmacenId, d.CuentaContableId))
            .Select(g => (g.Key.SucursalId, g.Key.CentroCostosId, g.Key.AlmacenId,
                g.Key.CuentaContableId, Total: g.Sum(d => d.Total)))
            .Where(g => g.Total != 0);

    /// <summary>
    /// Payroll receipts are filtered only by text and by the branch and cost center of their
    /// assignment, with no currency or type filter.
    /// </summary>
    private IEnumerable<GastoNominaDTO> NominaVisible
        => Nomina.Where(n => Coincide(n.Empleado, n.Uuid)
            && (!SucursalFiltro.HasValue || n.Asignacion.SucursalId == SucursalFiltro)
            && (!CentroFiltro.HasValue || n.Asignacion.CentroCostosId == CentroFiltro));

    /// <summary>
    /// Compares dates only, against today's local date, so an invoice due today is not yet overdue.
    /// </summary>
    private static bool Vencida(GastoFacturaDTO f) => !f.Anulada && f.Saldo > 0
        && f.FechaVencimiento.Date < DateTime.Today;
    /// <summary>
    /// Checks run in order: voided, then paid, then overdue, then partly paid.
    /// </summary>
    private static string Estado(GastoFacturaDTO f) =>
        f.Anulada ? "Anulada" : f.Saldo == 0 ? "Pagada" :
        Vencida(f) ? "Vencida" : f.Pagado > 0 ? "Pago parcial" : "Por pagar";
    private static string EstadoClase(GastoFacturaDTO f) =>
        f.Anulada ? "neutral" : f.Saldo == 0 ? "paid" :
        Vencida(f) ? "overdue" : "pending";
    /// <summary>
    /// A null id returns the fallback text, and an id missing from the catalog returns "Asignación
    /// histórica".
    /// </summary>
    private static string Nombre(IEnumerable<GastoOpcionDTO> opciones, Guid? id,
        string vacio = "Sin asignar")
        => !id.HasValue ? vacio
        : opciones.FirstOrDefault(x => x.Id == id)?.Nombre ?? "Asignación histórica";

    /// <summary>
    /// Null branch ids count as a distinct value. An invoice with no distribution lines gets the
    /// shared or no-branch label.
    /// </summary>
    private string Ubicacion(GastoFacturaDTO f)
        => f.Distribuciones.Select(x => x.SucursalId).Distinct().Count() > 1
            ? "Varias ubicaciones"
            : Nombre(Catalogos.Sucursales, f.Distribuciones.FirstOrDefault()?.SucursalId,
                "Compartido / sin sucursal");
    /// <summary>
    /// A null branch returns an empty list, not every warehouse.
    /// </summary>
    private List<GastoOpcionDTO> AlmacenesDe(Guid? sucursal)
        => Catalogos.Almacenes.Where(x => sucursal != null && x.PadreId == sucursal).ToList();
    private static string TipoNombre(TipoServicioRecurrente t) => t switch
    {
        TipoServicioRecurrente.LineaCelular => "Telefonía",
        TipoServicioRecurrente.Energia => "Energía",
        TipoServicioRecurrente.Software => "Software y suscripciones",
        TipoServicioRecurrente.Servidor => "Servidores",
        _ => t.ToString()
    };
    /// <summary>
    /// Any frequency other than Anual or PorFactura is shown as "mes".
    /// </summary>
    private static string FrecuenciaNombre(GastoServicioDTO s)
        => s.Frecuencia == Brimezo.Shared.Models.Pendientes.FrecuenciaServicio.Anual
            ? "año" : s.Frecuencia == Brimezo.Shared.Models.Pendientes.FrecuenciaServicio.PorFactura
                ? "factura" : "mes";
    private decimal TotalEdit => (FacturaEdit?.Subtotal ?? 0) + (FacturaEdit?.Impuestos ?? 0);
    /// <summary>
    /// Amount still to be spread over distribution lines, for example 1000 + 160 − 700 = 460; it
    /// goes negative when lines exceed the total.
    /// </summary>
    private decimal RestanteDistribucion
        => TotalEdit - (FacturaEdit?.Distribuciones.Sum(x => x.Importe) ?? 0);
    /// <summary>
    /// The "detalle" case dereferences Detalle, so Detalle must be set before that modal opens. A
    /// service with an empty id is a new one.
    /// </summary>
    private string TituloModal => Modal switch
    {
        "servicio" => ServicioEdit.ServicioRecurrenteId == Guid.Empty
            ? "Nuevo servicio" : "Editar servicio",
        "factura" => "Registrar factura",
        "clasificar" => "Clasificar factura",
        "detalle" => "Factura " + Detalle!.Folio,
        "pago" => PagoAClasificar.HasValue ? "Clasificar pago" : "Registrar pago",
        "config" => "Cuentas para gastos",
        "nomina" => "Asignar recibo a sucursal",
        "poliza" => "Revisar póliza",
        "anular" => PagoAAnular.HasValue ? "Corregir pago" : "Anular factura",
        _ => "Gasto"
    };
    /// <summary>
    /// A policy with no id or an empty id has not been posted yet.
    /// </summary>
    private string TextoGuardar => Modal switch
    {
        "pago" => PagoAClasificar.HasValue ? "Guardar clasificación" : "Registrar pago",
        "poliza" => PolizaVista?.Id == null || PolizaVista.Id == Guid.Empty
            ? "Contabilizar en MXN" : "Ya contabilizada",
        "anular" => PagoAAnular.HasValue ? "Corregir pago" : "Anular factura",
        _ => "Guardar"
    };
}
