/*
 * Every added, modified or deleted entity becomes a RegistroAuditoria row whenever the context
 * saves. Changes are captured before the real save, because afterwards EF resets states and
 * original values. Added rows are completed only after that save, once their database-generated
 * key exists. The audit rows are then written in a second save that carries the current user,
 * tenant and request. Values are redacted and size-limited before being serialized to JSON, and
 * any failure in capture or in the audit save is logged and dropped, so the data already saved
 * stands.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Brimezo.Server.Models.MercadoLibre;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Errores;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Contexts;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    // Entidades que nunca se auditan. Nombres de tipo.
    private static readonly HashSet<string> EntidadesExcluidasPorNombre =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Carrito",
            "Votos",
            "ShippingLabelOcrJob",
            "DocumentIntakeRequest",
            "CotizacionActividad"
        };

    // Propiedades cuyo valor NUNCA se guarda en claro en el log (redacción por
    // nombre de propiedad).
    private static readonly HashSet<string> PropiedadesSensiblesExactas =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "Pass", "Password", "Contrasena", "Contraseña",
            "Mensaje", "Recepcion_mensajes",
            "Destinatario", "Remitente", "Asunto",
            "ArchivoEnBytes", "Xml", "XmlBytes", "ContenidoXml", "CadenaOriginal"
        };

    /// <summary>
    /// These are matched as substrings against the property name after underscores are removed and
    /// it is upper-cased, so TokenAcceso or Api_Key are redacted; exact names come from the set
    /// above, which compares case-insensitively.
    /// </summary>
    private static readonly string[] FragmentosPropiedadesSensibles =
    {
        "PASSWORD", "CONTRASENA", "TOKEN", "SECRET", "APIKEY",
        "LLAVEPRIVADA", "PRIVATEKEY", "SALARIO", "SUELDO", "NUMSEGURIDADSOCIAL",
        "CURP", "SELLO", "CERTIFICADO"
    };

    /// <summary>
    /// The order is fixed: capture reads states and original values before base.SaveChanges resets
    /// them, and the audit rows go out in a second save. If the real save throws, the exception
    /// propagates and nothing is audited. The returned count covers only the real data.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        var pendientes = CapturarAuditoria();
        var resultado = base.SaveChanges(acceptAllChangesOnSuccess);
        GuardarAuditoria(pendientes, acceptAllChangesOnSuccess);
        return resultado;
    }

    /// <summary>
    /// This follows the same two-pass flow as the synchronous overload; the token reaches both
    /// saves, and a cancellation during the audit save is caught and logged like any other audit
    /// failure.
    /// </summary>
    public override async Task<int> SaveChangesAsync(
        bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        var pendientes = CapturarAuditoria();
        var resultado = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        await GuardarAuditoriaAsync(pendientes, acceptAllChangesOnSuccess, cancellationToken);
        return resultado;
    }

    // Captura los cambios ANTES de persistirlos: luego del SaveChanges los
    // estados se resetean y no se podrían leer originales ni llaves.
    private List<EntradaAuditoriaPendiente> CapturarAuditoria()
    {
        var pendientes = new List<EntradaAuditoriaPendiente>();

        // With auditing off, the empty list makes both save methods skip the second pass.
        if (!_auditoriaHabilitada)
        {
            return pendientes;
        }

        try
        {
            var entries = ChangeTracker.Entries();

            foreach (var entry in entries)
            {
                // Unchanged and Detached entries have nothing to record.
                if (entry.State is not (EntityState.Added or EntityState.Modified or EntityState.Deleted))
                    continue;

                if (!DebeAuditar(entry))
                    continue;

                // Entities not mapped to a table fall back to their CLR type name.
                var entidad = entry.Metadata.GetTableName() ?? entry.Metadata.ClrType.Name;

                if (entry.State == EntityState.Added)
                {
                    // EF no genera la llave hasta guardar: queda pendiente y se
                    // completa post-guardado (solo el id auto-generado).
                    pendientes.Add(new EntradaAuditoriaPendiente
                    {
                        Entry = entry,
                        Entidad = entidad,
                        Accion = "Crear",
                        EsAgregado = true
                    });
                }
                else if (entry.State == EntityState.Modified)
                {
                    // Modified entries are serialized now because their original values are gone
                    // once the save completes.
                    var cambios = SerializarModificacion(entry);
                    // Sin valores realmente distintos no se registra modificación.
                    if (cambios == null)
                        continue;

                    pendientes.Add(new EntradaAuditoriaPendiente
                    {
                        Entidad = entidad,
                        Accion = "Modificar",
                        Cambios = cambios,
                        ClaveRegistro = ObtenerClave(entry)
                    });
                }
                else // Deleted
                {
                    // A deletion stores the whole row as it was loaded, from original values, so
                    // its content outlives the removal.
                    pendientes.Add(new EntradaAuditoriaPendiente
                    {
                        Entidad = entidad,
                        Accion = "Eliminar",
                        Cambios = SerializarValores(entry, original: true),
                        ClaveRegistro = ObtenerClave(entry)
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // La auditoria nunca debe bloquear el guardado del dato real.
            _logger?.LogError(ex, "Error capturando cambios para la auditoria central");
            // Any capture error drops every pending entry, so the real save goes ahead with no
            // audit rather than a partial one.
            pendientes.Clear();
        }

        return pendientes;
    }

    private void GuardarAuditoria(List<EntradaAuditoriaPendiente> pendientes, bool acceptAllChangesOnSuccess)
    {
        if (pendientes == null || pendientes.Count == 0)
            return;

        try
        {
            if (!acceptAllChangesOnSuccess)
            {
                using var auditoria = ContextoAuditoria();
                auditoria.AgregarRegistros(pendientes);
                auditoria.SaveChanges();
                return;
            }

            // This calls base, not the override, so the audit rows are not themselves captured and
            // audited.
            AgregarRegistros(pendientes);
            base.SaveChanges(acceptAllChangesOnSuccess);
        }
        catch (Exception ex)
        {
            // Si falla el guardado de la auditoria se pierde el log, pero el
            // dato real ya quedó guardado en la primera pasada.
            _logger?.LogError(ex, "No se pudo guardar el historial de auditoria");
            DescartarAuditoriaPendiente();
        }
    }

    private async Task GuardarAuditoriaAsync(
        List<EntradaAuditoriaPendiente> pendientes, bool acceptAllChangesOnSuccess, CancellationToken cancellationToken)
    {
        if (pendientes == null || pendientes.Count == 0)
            return;

        try
        {
            if (!acceptAllChangesOnSuccess)
            {
                await using var auditoria = ContextoAuditoria();
                auditoria.AgregarRegistros(pendientes);
                await auditoria.SaveChangesAsync(cancellationToken);
                return;
            }

            AgregarRegistros(pendientes);
            await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "No se pudo guardar el historial de auditoria");
            DescartarAuditoriaPendiente();
        }
    }

    // A save with acceptAllChangesOnSuccess false (a caller that accepts after its own commit) leaves
    // the real entries pending in this tracker, and a second save here would send them again. Its
    // audit rows go through another context on the same connection and transaction, holding only them.
    private ApplicationDbContext ContextoAuditoria()
    {
        var contexto = new ApplicationDbContext((DbContextOptions<ApplicationDbContext>)this.GetService<IDbContextOptions>(), _httpContextAccessor, null, _logger);
        contexto.Database.SetDbConnection(Database.GetDbConnection());
        contexto.Database.UseTransaction(Database.CurrentTransaction?.GetDbTransaction());
        return contexto;
    }

    // Construye los registros de auditoría y los agrega al ChangeTracker.
    private void AgregarRegistros(List<EntradaAuditoriaPendiente> pendientes)
    {
        // User and request data are read once and shared by every row in the batch, as is the
        // single UTC timestamp.
        var (userId, email, nombreUsuario, inquilinoId) = ObtenerUsuarioActual();
        var (metodoHttp, ruta, traceId) = ObtenerContextoSolicitud();
        var ahora = DateTime.UtcNow;

        foreach (var pendiente in pendientes)
        {
            // For added entities the key and values are read here, after the real save has filled
            // in the generated id; at capture time the key would still be temporary or default.
            var clave = pendiente.EsAgregado ? ObtenerClave(pendiente.Entry) : pendiente.ClaveRegistro;
            var cambios = pendiente.EsAgregado
                ? SerializarValores(pendiente.Entry, original: false)
                : pendiente.Cambios;

            RegistrosAuditoria.Add(new RegistroAuditoria
            {
                FechaHora = ahora,
                UserId = userId,
                UsuarioEmail = email,
                UsuarioNombre = nombreUsuario,
                InquilinoId = inquilinoId,
                Entidad = pendiente.Entidad,
                ClaveRegistro = clave,
                Accion = pendiente.Accion,
                MetodoHttp = metodoHttp,
                Ruta = ruta,
                TraceId = traceId,
                Cambios = cambios
            });
        }
    }

    // Si falla el guardado de la auditoría (FK, restricción), los registros
    // recién agregados quedan en estado Added y se re-intentarían: se
    // descartan para que el dato real siga pudiendo guardarse.
    private void DescartarAuditoriaPendiente()
    {
        // The entries are materialized before their state changes, so the loop never walks the
        // tracker while modifying it.
        foreach (var entry in ChangeTracker.Entries<RegistroAuditoria>()
            .Where(x => x.State == EntityState.Added).ToList())
        {
            entry.State = EntityState.Detached;
        }
    }

    private bool DebeAuditar(EntityEntry entry)
    {
        // Audit rows, Logs and users are never audited.
        if (entry.Entity is RegistroAuditoria) return false;
        if (entry.Entity is Logs) return false;
        if (entry.Entity is ApplicationUser) return false;

        // This uses the runtime type, so the exclusion set is checked against the short class
        // name, case-insensitively.
        var tipo = entry.Entity.GetType();
        // Tablas generadas por Identity (tokens, claims, etc.): ruido sin valor auditable.
        if (tipo.Namespace != null && tipo.Namespace.StartsWith("Microsoft.AspNetCore.Identity"))
            return false;
        if (EntidadesExcluidasPorNombre.Contains(tipo.Name)) return false;

        return true;
    }

    private static string? ObtenerClave(EntityEntry entry)
    {
        // Keyless entities give a null key. Composite keys are joined with commas in key order, so
        // (12, "MX") gives "12,MX", and a null part becomes empty, giving "12,".
        var pk = entry.Metadata.FindPrimaryKey();
        if (pk == null)
            return null;

        var valores = pk.Properties
            .Select(p => entry.Property(p.Name).CurrentValue?.ToString());
        return string.Join(",", valores);
    }

    private static string? SerializarModificacion(EntityEntry entry)
    {
        var cambios = new Dictionary<string, object?>();

        foreach (var prop in entry.Properties)
        {
            // IsModified alone is not enough, because a property can be flagged without its value
            // changing, for example when a whole entity is attached as updated. Equals filters
            // those out: boxed 5 and 5 compare equal.
            if (!prop.IsModified)
                continue;

            var original = prop.OriginalValue;
            var nuevo = prop.CurrentValue;
            if (Equals(original, nuevo))
                continue;

            var propNombre = prop.Metadata.Name;

            // Each changed property maps to an object with anterior and nuevo, serialized as
            // {"Total":{"anterior":10,"nuevo":12}}.
            cambios[propNombre] = new
            {
                anterior = ValorSeguro(propNombre, original),
                nuevo = ValorSeguro(propNombre, nuevo)
            };
        }

        if (cambios.Count == 0)
            return null;

        return SerializarSeguro(cambios);
    }

    private static string? SerializarValores(EntityEntry entry, bool original)
    {
        var valores = new Dictionary<string, object?>();
        foreach (var prop in entry.Properties)
        {
            var nombre = prop.Metadata.Name;
            // original is true only for deletions; added rows pass false and are read after their
            // save.
            var valor = original ? prop.OriginalValue : prop.CurrentValue;
            valores[nombre] = ValorSeguro(nombre, valor);
        }
        return SerializarSeguro(valores);
    }

    // Oculta valores sensibles (redacción por propiedad) y acota estructuras
    // grandes (bytes, textos largos) para no reventar el log.
    private static object? ValorSeguro(string propiedad, object? v)
    {
        // The name check comes first, so a sensitive property is redacted even when its value is
        // null.
        if (EsPropiedadSensible(propiedad))
            return "[REDACTADO]";
        if (v == null)
            return null;
        if (v is byte[] b)
            return $"[binario {b.Length} bytes]";
        // A 2500-character string is cut to its first 2000 characters plus an ellipsis, and byte
        // arrays are reduced to their length.
        if (v is string s && s.Length > 2000)
            return s[..2000] + "…";
        return v;
    }

    private static bool EsPropiedadSensible(string? propiedad)
    {
        if (string.IsNullOrWhiteSpace(propiedad))
            return false;
        if (PropiedadesSensiblesExactas.Contains(propiedad))
            return true;

        // Quita guiones bajos y pasa a mayúsculas: Llave_Privada -> LLAVEPRIVADA
        var normalizada = propiedad.Replace("_", string.Empty).ToUpperInvariant();
        // Substring matching is broad: any name that contains a fragment, such as CertificadoId,
        // is also redacted.
        return FragmentosPropiedadesSensibles.Any(normalizada.Contains);
    }

    // Jamás dejar que un objeto no serializable rompa el guardado del dato real.
    private static string? SerializarSeguro(object? o)
    {
        try
        {
            return JsonSerializer.Serialize(o);
        }
        catch
        {
            // A failed serialization leaves Cambios null in the audit row instead of throwing into
            // the save.
            return null;
        }
    }

    private (string userId, string? email, string? nombre, Guid? inquilinoId) ObtenerUsuarioActual()
    {
        var httpUser = _httpContextAccessor?.HttpContext?.User;
        // Work with no request, and anonymous requests, are attributed to "sistema".
        if (httpUser == null || httpUser.Identity?.IsAuthenticated != true)
        {
            return ("sistema", null, null, null);
        }

        Guid? inquilinoId = null;
        var inquilinoClaim = httpUser.FindFirst("InquilinoId")?.Value;
        // A missing or non-GUID tenant claim leaves the tenant null rather than failing.
        if (Guid.TryParse(inquilinoClaim, out var parsed))
        {
            inquilinoId = parsed;
        }

        // If both given name and surname are missing, the interpolation yields a single space,
        // which Trim empties and the return maps to null; with only "Ana" the result is "Ana".
        var nombre = $"{httpUser.FindFirst(System.Security.Claims.ClaimTypes.GivenName)?.Value} {httpUser.FindFirst(System.Security.Claims.ClaimTypes.Surname)?.Value}".Trim();

        // An authenticated user with no NameIdentifier claim is recorded as "desconocido".
        return (httpUser.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "desconocido",
                httpUser.FindFirst(System.Security.Claims.ClaimTypes.Name)?.Value,
                string.IsNullOrWhiteSpace(nombre) ? null : nombre,
                inquilinoId);
    }

    private (string? metodo, string? ruta, string? traceId) ObtenerContextoSolicitud()
    {
        var context = _httpContextAccessor?.HttpContext;
        // Outside a request all three values are null.
        if (context == null)
        {
            return (null, null, null);
        }

        return (context.Request?.Method, context.Request?.Path.Value, context.TraceIdentifier);
    }

    // Resultado de CapturarAuditoria: las entidades recién agregadas quedan
    // pendientes para completar su llave tras el SaveChanges.
    private class EntradaAuditoriaPendiente
    {
        /// <summary>
        /// Set only for added entities, whose key and values are read after the real save; Cambios
        /// and ClaveRegistro are filled at capture for modifications and deletions.
        /// </summary>
        public EntityEntry? Entry { get; set; }
        public string Entidad { get; set; } = null!;
        public string Accion { get; set; } = null!;
        public string? Cambios { get; set; }
        public string? ClaveRegistro { get; set; }
        public bool EsAgregado { get; set; }
    }
}
