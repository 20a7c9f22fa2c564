/*
 * Clones the template chart of accounts into every tenant that has no cloned rows yet. It reads
 * the template without tracking, finds tenants missing from the ids already used by cloned rows,
 * then adds one copy per template row with fresh ids. A per-tenant id map keeps SubId links inside
 * the new copy, and each tenant is saved and logged before the next.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Server.Services.Contabilidad;

public static class CatalogoContableSeeder
{
    public static void Sembrar(ApplicationDbContext context, ILogger logger)
    {
        // Buscar el catalogo de referencia (plantilla): filas con InquilinoId vacio.
        List<CuentasContables> plantilla = context.CuentasContables
            .AsNoTracking()
            .Where(c => c.InquilinoId == Guid.Empty)
            .ToList();

        // With no template rows there is nothing to copy, so tenants keep lacking a catalog and
        // still qualify on any later call.
        if (plantilla.Count == 0)
        {
            return;
        }

        // InquilinoIds que ya tienen filas clonadas.
        List<Guid> conCatalogo = context.CuentasContables
            .Where(c => c.InquilinoId != Guid.Empty)
            .Select(c => c.InquilinoId)
            .Distinct()
            .ToList();

        // Inquilinos que aun no tienen catalogo clonado.
        List<Guid> sinCatalogo = context.Inquilinos
            .Select(i => i.InquilinoId)
            .ToList()
            .Except(conCatalogo)
            .ToList();

        foreach (Guid inquilinoId in sinCatalogo)
        {
            // Mapeo old catalogoId -> new catalogoId para preservar la jerarquia SubId.
            Dictionary<Guid, Guid> idMap = plantilla.ToDictionary(p => p.CuentasContablesId, _ => Guid.NewGuid());

            foreach (CuentasContables p in plantilla)
            {
                // A SubId missing from the map, such as a root's, becomes empty instead of
                // pointing at a template row.
                context.CuentasContables.Add(new CuentasContables
                {
                    CuentasContablesId = idMap[p.CuentasContablesId],
                    InquilinoId = inquilinoId,
                    Nivel = p.Nivel,
                    Numero = p.Numero,
                    Nombre = p.Nombre,
                    Es_requerido = p.Es_requerido,
                    SubId = idMap.TryGetValue(p.SubId, out Guid remapped) ? remapped : Guid.Empty,
                    NiveldeCuenta = p.NiveldeCuenta,
                    TipodeCuenta = p.TipodeCuenta,
                    Naturaleza = p.Naturaleza,
                    Clasificacion = p.Clasificacion
                });
            }

            context.SaveChanges();
            // Clearing keeps the tracker from holding every tenant's saved rows as the loop goes
            // on.
            context.ChangeTracker.Clear();

            logger.LogInformation(
                "CatalogoContableSeeder: catalogo clonado ({Cuentas} cuentas) para inquilino {Inquilino}",
                plantilla.Count, inquilinoId);
        }
    }
}
