/*
 * Cancels supplier payments and whole supplier invoices, lists a month's stamped payroll receipts
 * with their cost assignments, and holds the shared validation helpers. AnularPago and
 * AnularFactura run their work through Transaccion, which saves and commits only after the lambda
 * returns. Both call Reversar for each stored accounting event, then adjust the payable schema and
 * call SincronizarPendiente. Every check goes through Exigir, so a failed rule throws
 * InvalidOperationException, which rolls back the whole cancellation.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Folios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Gastos;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.CajaChica;
using Brimezo.Shared.Models.Inventario;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Ordenes;
using Brimezo.Shared.Models.Gastos;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Services.Gastos;

public partial class GastosService
{
    public GastosService(ApplicationDbContext db, IFolioService folios)
    {
        this.db = db;
        this.folios = folios;
    }

    /// <summary>
    /// Posts a mirror entry for one stored event. The reversal is stored under the key "reversa:"
    /// plus the event key, so finding that key first makes a repeated call do nothing. The new
    /// entry and the links set at the end are saved only by the caller's Transaccion.
    /// </summary>
    private async Task Reversar(Guid tenant, string user, Guid id, GastoEventoContable evento, string motivo)
    {
        var existe = await Evento(tenant, id, "reversa:" + evento.Clave);
        if (existe != null)
        {
            return;
        }

        var original = await db.PolizaContable
            .Include(x => x.Movimientos).ThenInclude(x => x.MovimientoPoliza)
            .FirstAsync(x => x.InquilinoId == tenant && x.PolizaContableId == evento.PolizaContableId);
        // Throwing here aborts the enclosing transaction, so no balance changes are kept either.
        Exigir(original.ReversadaPorPolizaId == null, "La póliza ya fue reversada fuera de gastos; revisa su conciliación.");
        // Each original line is copied with Cargo and Abono swapped, keeping the account and
        // dimensions. For example, Cargo 100 and Abono 0 becomes Cargo 0 and Abono 100, so the two
        // entries net to zero.
        var dto = new GastoPolizaDTO
        {
            Clave = "reversa:" + evento.Clave,
            Concepto = "Reversa · " + original.Concepto + " · " + motivo,
            Fecha = DateTime.Today,
            Lineas = [.. original.Movimientos.Select(x => x.MovimientoPoliza).Select(l => new GastoLineaPolizaDTO
            {
                CuentaId = l.CuentasContablesId,
                Cargo = l.Abono,
                Abono = l.Cargo,
                Concepto = l.Concepto,
                SucursalId = l.SucursalId,
                CentroCostosId = l.CentroCostosId,
                AlmacenId = l.AlmacenId
            })]
        };
        var reversa = await CrearPoliza(
            tenant,
            user,
            id,
            dto,
            OrigenPoliza.Reverso);
        // Links both entries to each other; the check on ReversadaPorPolizaId above depends on
        // this link.
        reversa.ReversaDePolizaId = original.PolizaContableId;
        original.ReversadaPorPolizaId = reversa.PolizaContableId;
    }

    /// <summary>
    /// The motive is trimmed and required. Null, blank or whitespace input is rejected, and so is
    /// anything over 500 characters.
    /// </summary>
    public async Task<Guid> AnularPago(Guid tenant, string user, Guid id, Guid pagoId, string motivo)
    {
        motivo = Texto(motivo, 500) ?? throw new InvalidOperationException("Indica el motivo de la corrección.");
        return await Transaccion(async () =>
        {
            var factura = await Factura(tenant, id);
            var pago = await db.GastosPagos.Include(x => x.Pago)
                .FirstOrDefaultAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && x.PagoProveedorId == pagoId)
                ?? throw new InvalidOperationException("Pago no encontrado.");
            // A payment that is already cancelled returns its id unchanged, so retrying is
            // harmless.
            if (pago.Anulado)
            {
                return pagoId;
            }
            // Only the active payment with the highest Secuencia can be cancelled. With active
            // sequences 1, 2 and 3, cancelling 2 fails until 3 is cancelled.
            var otro = await db.GastosPagos.AnyAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && !x.Anulado && x.Secuencia > pago.Secuencia);
            Exigir(!otro, "Corrige primero el pago más reciente de la factura.");
            // A payment with no stored "pago:" event has no entry to reverse, so only the balances
            // change.
            var evento = await Evento(tenant, id, "pago:" + pagoId);
            if (evento != null)
            {
                await Reversar(tenant, user, id, evento, motivo);
            }
            pago.Anulado = true;
            pago.MotivoAnulacion = motivo;
            var esquema = factura.Factura.CuentaPorPagar;
            // Puts the amount back on the balance and takes it off the advance. For example, Saldo
            // 0, Anticipo 1000 and a payment of 400 give Saldo 400 and Anticipo 600, so the state
            // becomes Parcial. A payment of 1000 would leave Anticipo 0, so the state becomes
            // Pendiente.
            esquema.Saldo_Proveedor += pago.Pago.Importe;
            esquema.Anticipo -= pago.Pago.Importe;
            esquema.Estado = esquema.Anticipo > 0
                ? EstadoFinancieroCompra.ParcialmentePagada
                : EstadoFinancieroCompra.PendienteFactura;
            esquema.FechaLiquidacion = null;
            factura.Factura.Estado = EstadoFacturaProveedor.Aprobada;
            await SincronizarPendiente(tenant, factura);
            return pagoId;
        });
    }

    /// <summary>
    /// Same motive rule as AnularPago. An invoice that is already cancelled returns its id without
    /// changes.
    /// </summary>
    public async Task<Guid> AnularFactura(Guid tenant, string user, Guid id, string motivo)
    {
        motivo = Texto(motivo, 500) ?? throw new InvalidOperationException("Indica el motivo de anulación.");
        return await Transaccion(async () =>
        {
            var factura = await Factura(tenant, id);
            if (factura.Anulada)
            {
                return id;
            }
            // Payments must be cancelled one by one first; their entries are reversed through
            // AnularPago.
            var pagosActivos = await db.GastosPagos.AnyAsync(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && !x.Anulado);
            Exigir(!pagosActivos, "Primero corrige los pagos activos de esta factura.");
            // Payment events and existing reversals are excluded, so only the invoice's own
            // entries are reversed here. Reversar still skips any event that already has a
            // reversal key.
            var eventos = await db.GastosEventosContables.Where(x => x.InquilinoId == tenant && x.FacturaProveedorId == id && !x.Clave.StartsWith("reversa:") && !x.Clave.StartsWith("pago:")).ToListAsync();
            foreach (var evento in eventos)
            {
                await Reversar(tenant, user, id, evento, motivo);
            }
            factura.Anulada = true;
            factura.MotivoAnulacion = motivo;
            factura.Factura.Estado = EstadoFacturaProveedor.Anulada;
            // Only the supplier balance is zeroed; Anticipo is left as it is.
            factura.Factura.CuentaPorPagar.Saldo_Proveedor = 0;
            await SincronizarPendiente(tenant, factura);
            return id;
        });
    }

    /// <summary>
    /// The window runs from the first day of the month up to, but not including, the first day of
    /// the next month. Test receipts are excluded, and the list is sorted by receiver name.
    /// </summary>
    public async Task<List<GastoNominaDTO>> Nomina(Guid tenant, int anio, int mes)
    {
        CalculoGastos.ValidarMes(anio, mes);
        var inicio = new DateTime(anio, mes, 1);
        var fin = inicio.AddMonths(1);
        var recibos = await db.RecibosNominaTimbrados.AsNoTracking()
            .Where(x => x.InquilinoId == tenant && !x.EsPrueba && x.FechaPago >= inicio && x.FechaPago < fin)
            .OrderBy(x => x.NombreReceptor)
            .Select(x => new GastoNominaDTO
            {
                ReciboId = x.ReciboNominaTimbradoId,
                EmpleadoId = x.EmpleadoId,
                Empleado = x.NombreReceptor,
                Uuid = x.Uuid,
                Desde = x.FechaInicialPago,
                Hasta = x.FechaFinalPago,
                Percepciones = x.TotalPercepciones,
                Deducciones = x.TotalDeducciones,
                Neto = x.Total
            })
            .ToListAsync();
        // All assignments are fetched in one query using Contains over the receipt ids. A month
        // with no receipts yields an empty list.
        var ids = recibos.Select(x => x.ReciboId).ToList();
        var asignaciones = await db.GastosNominaAsignaciones.AsNoTracking()
            .Where(x => x.InquilinoId == tenant && ids.Contains(x.ReciboNominaTimbradoId))
            .ToListAsync();
        foreach (var recibo in recibos)
        {
            // If several assignments match, the first is used. With none, an unsaved blank
            // assignment holding only the receipt id is attached, so Asignacion is never null.
            recibo.Asignacion = asignaciones.FirstOrDefault(a => a.ReciboNominaTimbradoId == recibo.ReciboId)
                ?? new GastoNominaAsignacion { ReciboNominaTimbradoId = recibo.ReciboId };
        }
        return recibos;
    }

    private static void Exigir(bool condicion, string mensaje)
    {
        if (!condicion)
        {
            throw new InvalidOperationException(mensaje);
        }
    }

    /// <summary>
    /// Trims the text and checks the length after trimming. For example, "  abc  " becomes "abc".
    /// Null, empty or whitespace-only input returns null.
    /// </summary>
    private static string Texto(string texto, int limite = 200)
    {
        texto = texto?.Trim();
        Exigir(texto == null || texto.Length <= limite, $"El texto supera {limite} caracteres.");
        return string.IsNullOrEmpty(texto) ? null : texto;
    }

    /// <summary>
    /// Upper-cases the value, so " usd " becomes "USD". Null passes only when obligatoria is false.
    /// A value longer than three characters fails inside Texto with its length message.
    /// </summary>
    private static string Moneda(string moneda, bool obligatoria = true)
    {
        moneda = Texto(moneda, 3)?.ToUpperInvariant();
        Exigir((!obligatoria && moneda == null) || moneda == "MXN" || moneda == "USD", "Selecciona MXN o USD; los importes históricos sin moneda deben revisarse.");
        return moneda;
    }

    /// <summary>
    /// MXN always yields 1 and ignores the other arguments. Another currency with no rate returns
    /// null. A given rate needs a value above 0 and below 1,000,000, a source, a date in range and
    /// at most six decimals: 17.123456 passes and 17.1234567 fails.
    /// </summary>
    private static decimal? Cambio(string moneda, decimal? cambio, string fuente, DateTime? fecha)
    {
        if (moneda == "MXN")
        {
            return 1m;
        }
        if (cambio == null)
        {
            return null;
        }
        Exigir(cambio > 0 && cambio < 1_000_000m && !string.IsNullOrWhiteSpace(fuente) && fecha.HasValue, "El tipo de cambio necesita valor positivo, fecha y fuente.");
        Fecha(fecha.Value);
        Exigir(decimal.Round(cambio.Value, 6) == cambio.Value, "El tipo de cambio admite hasta seis decimales.");
        return cambio;
    }

    /// <summary>
    /// Both ends are inclusive.
    /// </summary>
    private static void Fecha(DateTime fecha)
    {
        Exigir(fecha.Year >= 2000 && fecha.Year <= 2100, "Selecciona una fecha entre 2000 y 2100.");
    }

    /// <summary>
    /// With cero set, zero is allowed. The amount must not exceed 9,999,999,999 and must equal its
    /// value after CalculoGastos.Redondear.
    /// </summary>
    private static void Importe(decimal importe, bool cero = false)
    {
        Exigir((cero ? importe >= 0 : importe > 0) && importe <= 9_999_999_999m && CalculoGastos.Redondear(importe) == importe, "El importe debe tener hasta dos decimales y ser positivo.");
    }

    /// <summary>
    /// The execution strategy can rerun the whole lambda on a transient failure. Relational
    /// providers get a serializable transaction; other providers run with none.
    /// </summary>
    private async Task<T> Transaccion<T>(Func<Task<T>> action)
    {
        var estrategia = db.Database.CreateExecutionStrategy();
        return await estrategia.ExecuteAsync(async () =>
        {
            await using IDbContextTransaction tx = db.Database.IsRelational()
                ? await db.Database.BeginTransactionAsync(IsolationLevel.Serializable)
                : null;
            try
            {
                var result = await action();
                await db.SaveChangesAsync();
                if (tx != null)
                {
                    await tx.CommitAsync();
                }
                return result;
            }
            catch
            {
                if (tx != null)
                {
                    await tx.RollbackAsync();
                }
                // Clearing the tracker drops half-applied entity changes, so a retry or a later
                // call on the same context starts from the database state.
                db.ChangeTracker.Clear();
                throw;
            }
        });
    }

    /// <summary>
    /// Each null dimension is skipped. The cost centre must be active, and the account must be an
    /// auxiliary account of the tenant.
    /// </summary>
    public async Task ValidarDimensiones(Guid tenant, Guid? sucursal, Guid? centro, Guid? almacen, Guid? cuenta)
    {
        if (sucursal != null)
        {
            var existe = await db.Sucursales.AnyAsync(x => x.InquilinoId == tenant && x.SucursalId == sucursal);
            Exigir(existe, "Sucursal no válida.");
        }
        if (centro != null)
        {
            var existe = await db.CentrosCostos.AnyAsync(x => x.InquilinoId == tenant && x.CentroCostosId == centro && x.Activo);
            Exigir(existe, "Centro de costos no válido.");
        }
        if (almacen != null)
        {
            // A warehouse with no branch fails without querying; otherwise it must belong to the
            // given branch.
            var valido = sucursal != null
                && await db.Almacenes.AnyAsync(x => x.InquilinoId == tenant && x.AlmacenId == almacen && x.SucursalId == sucursal);
            Exigir(valido, "El almacén debe pertenecer a la sucursal seleccionada.");
        }
        if (cuenta != null)
        {
            var existe = await db.CuentasContables.AnyAsync(x => x.InquilinoId == tenant && x.CuentasContablesId == cuenta && x.NiveldeCuenta == NiveldeCuenta.Auxiliar);
            Exigir(existe, "Selecciona una cuenta auxiliar del inquilino.");
        }
    }

    /// <summary>
    /// Accepts only a client record of the tenant that is marked as a supplier.
    /// </summary>
    private async Task Proveedor(Guid tenant, Guid id)
    {
        var existe = await db.Clientes.AnyAsync(x => x.InquilinoId == tenant && x.ClienteId == id && x.ClienteProveedor == ClienteProveedor.Proveedor);
        Exigir(existe, "Proveedor no válido para este inquilino.");
    }
}
