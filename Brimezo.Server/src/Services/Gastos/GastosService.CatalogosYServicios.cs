/*
 * Builds tenant-scoped lookup lists for expense capture, creates or updates recurring services,
 * and loads and splits expense invoices. Every query filters by the tenant id, so records of other
 * tenants are never read or changed. GuardarServicio validates all input first and only then runs
 * its write inside Transaccion. Detalle reuses Detalles for one id. ValidarDistribuciones checks a
 * proposed split against the invoice total, and Distribuciones turns those rows into new entities.
 */
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Inventario;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Pendientes;

namespace Brimezo.Server.Services.Gastos;

public partial class GastosService
{
    /// <summary>
    /// Each list is awaited in turn, because a single EF Core context does not allow concurrent
    /// queries. Suppliers exclude plain clients, cost centres include only active ones, and
    /// accounts include only the MayorOTitulo level, ordered by number and labelled "Numero ·
    /// Nombre". Warehouses carry their branch as PadreId. A tenant without settings gets a new
    /// default configuration instead of null.
    /// </summary>
    public async Task<GastosCatalogosDTO> Catalogos(Guid tenant) => new()
    {
        Proveedores = await db.Clientes.AsNoTracking().Where(x => x.InquilinoId == tenant && x.ClienteProveedor == ClienteProveedor.Proveedor).OrderBy(x => x.Nombre).Select(x => new GastoOpcionDTO { Id = x.ClienteId, Nombre = x.Nombre }).ToListAsync(),
        Sucursales = await db.Sucursales.AsNoTracking().Where(x => x.InquilinoId == tenant).OrderBy(x => x.Nombre).Select(x => new GastoOpcionDTO { Id = x.SucursalId, Nombre = x.Nombre }).ToListAsync(),
        Centros = await db.CentrosCostos.AsNoTracking().Where(x => x.InquilinoId == tenant && x.Activo).OrderBy(x => x.Nombre).Select(x => new GastoOpcionDTO { Id = x.CentroCostosId, Nombre = x.Nombre }).ToListAsync(),
        Almacenes = await db.Almacenes.AsNoTracking().Where(x => x.InquilinoId == tenant).OrderBy(x => x.Nombre).Select(x => new GastoOpcionDTO { Id = x.AlmacenId, Nombre = x.Nombre, PadreId = x.SucursalId }).ToListAsync(),
        Cuentas = await db.CuentasContables.AsNoTracking().Where(x => x.InquilinoId == tenant && x.NiveldeCuenta == NiveldeCuenta.Auxiliar).OrderBy(x => x.Numero).Select(x => new GastoOpcionDTO { Id = x.CuentasContablesId, Nombre = x.Numero + " · " + x.Nombre }).ToListAsync(),
        Empleados = await db.Empleados.AsNoTracking().Where(x => x.InquilinoId == tenant).OrderBy(x => x.Nombre).Select(x => new GastoOpcionDTO { Id = x.EmpleadoId, Nombre = x.Nombre + " " + x.Ap_Paterno }).ToListAsync(),
        Configuracion = await db.ConfiguracionesGastos.AsNoTracking().FirstOrDefaultAsync(x => x.InquilinoId == tenant) ?? new()
    };

    public async Task<Guid> GuardarServicio(Guid tenant, GastoServicioDTO dto)
    {
        // For example, a DiaLimitePago of 0 or 32 is rejected, as is an enum value cast from an
        // undefined number.
        Exigir(!string.IsNullOrWhiteSpace(dto.Nombre), "Escribe el nombre del servicio."); Exigir(Enum.IsDefined(dto.Tipo) && Enum.IsDefined(dto.Frecuencia), "Tipo o frecuencia no válido."); Exigir(dto.DiaLimitePago is >= 1 and <= 31, "El día límite debe estar entre 1 y 31.");
        // MesCobro is required only for annual services. The validity range is checked only when
        // both ends are given, so an open-ended range on either side is allowed.
        Exigir(dto.Frecuencia != FrecuenciaServicio.Anual || dto.MesCobro is >= 1 and <= 12, "Indica el mes del cobro anual."); Exigir(dto.VigenciaDesde is null || dto.VigenciaHasta is null || dto.VigenciaHasta >= dto.VigenciaDesde, "La vigencia final es anterior a la inicial.");
        if (dto.VigenciaDesde is not null) Fecha(dto.VigenciaDesde.Value); if (dto.VigenciaHasta is not null) Fecha(dto.VigenciaHasta.Value);
        // The estimate is checked with Importe(..., true), while distribution rows use false. The
        // currency returned by Moneda, not the raw dto value, is what gets stored.
        Importe(dto.MontoEstimado, true); var moneda = Moneda(dto.Moneda, false); await ValidarDimensiones(tenant, dto.SucursalId, dto.CentroCostosId, dto.AlmacenId, dto.CuentaGastoId);
        if (dto.ProveedorClienteId is not null) await Proveedor(tenant, dto.ProveedorClienteId.Value);
        if (dto.EmpleadoId is not null) Exigir(await db.Empleados.AnyAsync(x => x.InquilinoId == tenant && x.EmpleadoId == dto.EmpleadoId), "Responsable no válido.");
        return await Transaccion(async () =>
        {
            // An empty id means create. Any other id must match an existing service of this
            // tenant, so an id belonging to another tenant resolves to null.
            var nuevo = dto.ServicioRecurrenteId == Guid.Empty;
            var servicio = nuevo ? new ServicioRecurrente { ServicioRecurrenteId = Guid.NewGuid(), InquilinoId = tenant } : await db.ServiciosRecurrentes.FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.ServicioRecurrenteId == dto.ServicioRecurrenteId);
            Exigir(servicio is not null, "Servicio no encontrado.");
            servicio!.Nombre = Texto(dto.Nombre, 200)!; servicio.Tipo = dto.Tipo; servicio.Proveedor = Texto(dto.Proveedor, 200); servicio.Referencia = Texto(dto.Referencia, 100); servicio.MontoEstimado = dto.MontoEstimado; servicio.Moneda = moneda; servicio.DiaLimitePago = dto.DiaLimitePago;
            // MesCobro is cleared for non-annual frequencies, so a stale month never survives a
            // frequency change. Validity dates drop their time part.
            servicio.Frecuencia = dto.Frecuencia; servicio.MesCobro = dto.Frecuencia == FrecuenciaServicio.Anual ? dto.MesCobro : null; servicio.VigenciaDesde = dto.VigenciaDesde?.Date; servicio.VigenciaHasta = dto.VigenciaHasta?.Date;
            servicio.Activo = dto.Activo; servicio.Notas = Texto(dto.Notas, 1000); servicio.EmpleadoId = dto.EmpleadoId; servicio.ProveedorClienteId = dto.ProveedorClienteId; servicio.SucursalId = dto.SucursalId; servicio.CentroCostosId = dto.CentroCostosId; servicio.AlmacenId = dto.AlmacenId; servicio.CuentaGastoId = dto.CuentaGastoId;
            // Only new entities are added here. An existing service was loaded with tracking, so
            // its edited fields are already followed by the context.
            if (nuevo) db.ServiciosRecurrentes.Add(servicio);
            return servicio.ServicioRecurrenteId;
        });
    }

    private async Task<GastoFactura> Factura(Guid tenant, Guid id)
    {
        // Loads the linked supplier invoice with its payable and the current distribution rows in
        // one query, for callers that need the whole graph.
        var factura = await db.GastosFacturas.Include(x => x.Factura).ThenInclude(x => x.CuentaPorPagar).Include(x => x.Distribuciones).FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id);
        Exigir(factura is not null, "Factura de gasto no encontrada.");
        return factura!;
    }

    public async Task<GastoFacturaDTO> Detalle(Guid tenant, Guid id, int anio, int mes)
    {
        // An unknown id or a foreign tenant's id yields zero rows and fails the count check.
        var rows = await ObtenerGastosAsync(tenant, [id], anio, mes);
        Exigir(rows.Count == 1, "Factura de gasto no encontrada.");
        return rows[0];
    }

    private async Task ValidarDistribuciones(Guid tenant, List<GastoDistribucionDTO>? rows, decimal total)
    {
        // Null or empty lists fail, and so do lists of more than 100 rows.
        Exigir(rows is { Count: > 0 and <= 100 }, "Agrega al menos una distribución (máximo 100).");
        // The match is exact decimal equality and runs before the per-row checks. A total of
        // 116.00 split as 100.00 + 16.00 passes, but 100.00 + 15.99 fails.
        Exigir(rows!.Sum(x => x.Importe) == total, "La distribución debe sumar el total de la factura, impuestos incluidos.");
        foreach (var r in rows!) { Importe(r.Importe, false); Texto(r.Concepto, 200); await ValidarDimensiones(tenant, r.SucursalId, r.CentroCostosId, r.AlmacenId, r.CuentaContableId); }
    }

    /// <summary>
    /// Performs no validation of its own. Each row gets a fresh id and defaults to the concept
    /// "Gasto" when Texto returns null for it.
    /// </summary>
    private List<GastoDistribucion> Distribuciones(Guid tenant, Guid id, List<GastoDistribucionDTO> rows) => rows.Select(x => new GastoDistribucion { GastoDistribucionId = Guid.NewGuid(), InquilinoId = tenant, FacturaProveedorId = id, Concepto = Texto(x.Concepto, 200) ?? "Gasto", Importe = x.Importe, CuentaContableId = x.CuentaContableId, SucursalId = x.SucursalId, CentroCostosId = x.CentroCostosId, AlmacenId = x.AlmacenId }).ToList();
}
