using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Impresion;
using Brimezo.Shared.Models.Impresion;

namespace Brimezo.Server.Services.Impresion;

/// <summary>
/// Cola de trabajos de impresión de los agentes locales. Un trabajo nace Pendiente, el agente lo
/// toma (Enviado), descarga su contenido y reporta el resultado (Impreso o Error). Los
/// pendientes que pasan de <see cref="ProtocoloAgenteImpresion.VigenciaTrabajo"/> sin ser
/// tomados se cancelan.
/// </summary>
public class ColaImpresion
{
    private readonly ApplicationDbContext db;
    private readonly INotificadorAgentes notificador;

    public ColaImpresion(ApplicationDbContext db, INotificadorAgentes notificador)
    {
        this.db = db;
        this.notificador = notificador;
    }

    /// <summary>
    /// Guarda el trabajo para un agente activo de la empresa y avisa al agente. Con
    /// <paramref name="id"/> el trabajo toma ese id (operación idempotente del llamador).
    /// </summary>
    public async Task<TrabajoImpresion> EncolarAsync(
        Guid empresa, Guid agenteId, string? impresora, FormatoImpresion formato,
        string documento, byte[] contenido, int copias, string? usuarioId, Guid? id = null)
    {
        bool agenteValido = await db.AgentesImpresion.AnyAsync(
            x => x.Id == agenteId && x.InquilinoId == empresa && x.Activo);
        if (!agenteValido)
            throw new ErrorColaImpresion("Agente de impresión no encontrado.", StatusCodes.Status404NotFound);
        if (contenido == null || contenido.Length == 0)
            throw new ErrorColaImpresion("El documento está vacío.");
        if (contenido.Length > ProtocoloAgenteImpresion.TamanoMaximoContenido)
            throw new ErrorColaImpresion("El documento excede el tamaño máximo permitido.");

        TrabajoImpresion trabajo = new()
        {
            Id = id ?? Guid.NewGuid(),
            InquilinoId = empresa,
            AgenteId = agenteId,
            Impresora = string.IsNullOrWhiteSpace(impresora) ? null : impresora.Trim(),
            Formato = formato,
            Documento = documento,
            Contenido = contenido,
            Copias = copias,
            Estado = EstadoTrabajoImpresion.Pendiente,
            CreadoPor = usuarioId,
            CreadoUtc = DateTime.UtcNow,
        };
        db.TrabajosImpresion.Add(trabajo);
        await db.SaveChangesAsync();

        await notificador.TrabajoNuevoAsync(agenteId, trabajo.Id);
        return trabajo;
    }

    /// <summary>
    /// Un reintento con el mismo id de operación devuelve el trabajo ya guardado, siempre que
    /// pida lo mismo; si los datos difieren, el id ya está ocupado (409).
    /// </summary>
    public static TrabajoImpresion ConfirmarReintento(
        TrabajoImpresion existente, Guid empresa, Guid agenteId, string? impresora,
        FormatoImpresion formato, string documento, int copias, string? usuarioId)
    {
        string? impresoraNormalizada = string.IsNullOrWhiteSpace(impresora) ? null : impresora.Trim();
        bool igual = existente.InquilinoId == empresa
            && existente.AgenteId == agenteId
            && existente.Impresora == impresoraNormalizada
            && existente.Formato == formato
            && existente.Documento == documento
            && existente.Copias == copias
            && existente.CreadoPor == usuarioId;
        if (!igual)
            throw new ErrorColaImpresion(
                "La operación ya se registró con otros datos.", StatusCodes.Status409Conflict);
        return existente;
    }

    /// <summary>
    /// Toma hasta <paramref name="maximo"/> trabajos pendientes del agente, del más antiguo al
    /// más reciente. Cada trabajo pasa a Enviado con una actualización condicional, de modo que
    /// dos sondeos simultáneos no entregan el mismo trabajo.
    /// </summary>
    public async Task<TrabajoImpresion[]> TomarPendientesAsync(Guid agenteId, int maximo)
    {
        DateTime ahora = DateTime.UtcNow;
        DateTime limite = ahora - ProtocoloAgenteImpresion.VigenciaTrabajo;

        await db.TrabajosImpresion
            .Where(x => x.AgenteId == agenteId && x.Estado == EstadoTrabajoImpresion.Pendiente && x.CreadoUtc < limite)
            .ExecuteUpdateAsync(u => u
                .SetProperty(x => x.Estado, EstadoTrabajoImpresion.Cancelado)
                .SetProperty(x => x.Error, "Venció sin que el agente lo tomara.")
                .SetProperty(x => x.CompletadoUtc, ahora));

        List<TrabajoImpresion> candidatos = await db.TrabajosImpresion.AsNoTracking()
            .Where(x => x.AgenteId == agenteId && x.Estado == EstadoTrabajoImpresion.Pendiente)
            .OrderBy(x => x.CreadoUtc)
            .Take(maximo)
            .Select(x => new TrabajoImpresion
            {
                Id = x.Id, InquilinoId = x.InquilinoId, AgenteId = x.AgenteId,
                Impresora = x.Impresora, Formato = x.Formato, Documento = x.Documento,
                Copias = x.Copias, Estado = x.Estado, CreadoPor = x.CreadoPor, CreadoUtc = x.CreadoUtc,
            })
            .ToListAsync();

        List<TrabajoImpresion> tomados = new();
        foreach (TrabajoImpresion trabajo in candidatos)
        {
            int filas = await db.TrabajosImpresion
                .Where(x => x.Id == trabajo.Id && x.Estado == EstadoTrabajoImpresion.Pendiente)
                .ExecuteUpdateAsync(u => u
                    .SetProperty(x => x.Estado, EstadoTrabajoImpresion.Enviado)
                    .SetProperty(x => x.EnviadoUtc, ahora));
            if (filas == 1)
            {
                trabajo.Estado = EstadoTrabajoImpresion.Enviado;
                trabajo.EnviadoUtc = ahora;
                tomados.Add(trabajo);
            }
        }
        return tomados.ToArray();
    }

    /// <summary>
    /// Registra lo que reportó el agente sobre un trabajo suyo que tenía tomado. Devuelve false si
    /// el trabajo no es del agente o no estaba Enviado.
    /// </summary>
    public async Task<bool> RegistrarResultadoAsync(Guid agenteId, Guid trabajoId, bool exito, string? error)
    {
        string? detalle = exito ? null
            : string.IsNullOrWhiteSpace(error) ? "El agente no pudo imprimir." : error.Trim();
        if (detalle?.Length > 1000) detalle = detalle[..1000];

        int filas = await db.TrabajosImpresion
            .Where(x => x.Id == trabajoId && x.AgenteId == agenteId && x.Estado == EstadoTrabajoImpresion.Enviado)
            .ExecuteUpdateAsync(u => u
                .SetProperty(x => x.Estado, exito ? EstadoTrabajoImpresion.Impreso : EstadoTrabajoImpresion.Error)
                .SetProperty(x => x.Error, detalle)
                .SetProperty(x => x.CompletadoUtc, DateTime.UtcNow));
        return filas == 1;
    }
}

/// <summary>Rechazo de la cola con el código HTTP que debe recibir el llamador.</summary>
public class ErrorColaImpresion : Exception
{
    public ErrorColaImpresion(string mensaje, int status = StatusCodes.Status400BadRequest) : base(mensaje)
    {
        Status = status;
    }

    public int Status { get; }
}
