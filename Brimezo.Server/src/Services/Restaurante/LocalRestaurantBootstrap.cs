/*
 * Seeds an unused pilot database in one pass. RunAsync checks the configuration and credentials,
 * then refuses any database that holds users, products, orders or payments, or any company other
 * than four unchanged migration seed tenants. It then stages a company, an admin user with role
 * and membership, shared tax catalogs, a cash account and, optionally, demo products.
 * AddReferenceCatalogs must run before AddCashConfiguration, because the latter looks up the MXN
 * currency that the former may have only staged. Everything is written by one SaveChangesAsync,
 * inside a transaction on relational providers.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.CuentasparaBancos;
using Brimezo.Shared.Models.Sat;

namespace Brimezo.Server.Services.Restaurante;

public static class LocalRestaurantBootstrap
{
    /// <summary>
    /// Fixed key so every bootstrap reuses one shared bank row, which AddCashConfiguration accepts
    /// only if it still has this name, no fiscal key and number zero.
    /// </summary>
    public static readonly Guid CashBankId = new("75f081cc-9b1e-4ccf-902c-bf4c4b73c750");
    public const string CashName = "Caja efectivo local (sin institución bancaria)";

    /// <summary>Nombre corto para mostrar: la caja local se muestra como "Efectivo".</summary>
    public static string NombreCaja(string nombreCuenta) => nombreCuenta == CashName ? "Efectivo" : nombreCuenta;

    public static async Task RunAsync(ApplicationDbContext db, Microsoft.Extensions.Configuration.IConfiguration config)
    {
        LocalRestaurantPolicy.Validate(config);
        if (!config.GetValue<bool>("Restaurante:Local")) throw new InvalidOperationException("Local pilot mode required.");
        var email = (config["Restaurante:BootstrapEmail"] ?? "").Trim();
        var password = config["Restaurante:BootstrapPassword"] ?? "";
        var rawTenant = config["Restaurante:BootstrapTenantId"];
        var tenantName = config["Restaurante:BootstrapTenantName"]?.Trim();
        // Giving either the tenant ID or the name switches to enrolled mode, which then demands
        // both and skips the demo menu.
        var enrolled = !string.IsNullOrWhiteSpace(rawTenant) || !string.IsNullOrWhiteSpace(tenantName);
        var tenantId = Guid.NewGuid();
        if (enrolled)
        {
            // Guid.TryParse fails on a missing ID, so a name without an ID is rejected, as is an
            // ID with a blank, overlong or control-character name.
            if (!Guid.TryParse(rawTenant, out tenantId) || tenantId == Guid.Empty || string.IsNullOrWhiteSpace(tenantName) ||
                tenantName.Length > 250 || tenantName.Any(char.IsControl))
                throw new InvalidOperationException("Supply the approved company ID and name together.");
        }
        if (!System.Net.Mail.MailAddress.TryCreate(email, out var address) || address.Address != email || password.Length < 12 ||
            !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit) ||
            !password.Any(x => !char.IsLetterOrDigit(x)))
            throw new InvalidOperationException("Supply a valid pilot email and a strong password of at least 12 characters.");

        var tenants = await db.Inquilinos.AsNoTracking().ToListAsync();
        var seedNames = new[] { "EKU9003173C9", "ONO120726RX3", "LAN7008173R5", "XIA190128J61" };
        // Each of exactly four tenants must match one seed by ID and title. For i = 1 that is ID
        // cf4d1000-0000-4000-8000-000000000001 and title "CFDI PRUEBAS - " plus the first seed
        // name. None may carry keys, logo, styles or a MongoDB path.
        var onlyMigrationSeeds = tenants.Count == 4 && tenants.All(t =>
            Enumerable.Range(1, 4).Any(i =>
                t.InquilinoId == Guid.Parse($"cf4d1000-0000-4000-8000-{i:000000000000}") &&
                t.TituloEmpresa == "CFDI PRUEBAS - " + seedNames[i - 1]) &&
            t.TimbradoCfdiPruebas && t.SecretKey == null && t.APIKey == null && t.Logo == null && t.Estilos == null &&
            t.MongoDB_Ruta == null);
        // Prevent adding an admin to an already populated instance.
        var occupied = await db.Users.AnyAsync() || tenants.Count != 0 && !onlyMigrationSeeds ||
            await db.UsuarioEmpresas.AnyAsync() ||
            await db.Productos.AnyAsync() || await db.Clientes.AnyAsync() || await db.Ordenes.AnyAsync() ||
            await db.CuentasBancarias.AnyAsync() || await db.Pagos.AnyAsync();
        if (occupied)
            throw new InvalidOperationException(
                "Bootstrap requires an unused pilot database, allowing only unchanged migration seed tenants. Existing accounts and companies are never overwritten.");

        // Non-relational providers, such as an in-memory store, get no transaction and rely on the
        // single SaveChangesAsync.
        var transaction = db.Database.IsRelational() ? await db.Database.BeginTransactionAsync() : null;
        try
        {
            // A random ID cannot realistically collide, so this only trips when an enrolled ID
            // equals a seed tenant's ID.
            if (tenants.Any(t => t.InquilinoId == tenantId))
                throw new InvalidOperationException("The approved company already exists; no data was changed.");
            var tenant = new Inquilino
            {
                InquilinoId = tenantId, TituloEmpresa = enrolled ? tenantName! : "Desayunos · Piloto local",
                TimbradoCfdiPruebas = true
            };
            var user = new ApplicationUser
            {
                Id = Guid.NewGuid().ToString(), UserName = email, Email = email, NormalizedUserName = email.ToUpperInvariant(),
                NormalizedEmail = email.ToUpperInvariant(), Nombre = enrolled ? "Administrador local" : "Administrador del piloto", ApellidoPaterno = enrolled ? "" : "Pruebas", ApellidoMaterno = "",
                EsActivo = true, EmailConfirmed = true, SecurityStamp = Guid.NewGuid().ToString(),
                ConcurrencyStamp = Guid.NewGuid().ToString(), Inquilino = tenant
            };
            // Hashed after the user is fully built, since the hasher receives the user instance.
            user.PasswordHash = new PasswordHasher<ApplicationUser>().HashPassword(user, password);
            var role = await db.Roles.SingleOrDefaultAsync(x => x.Name == "admin");
            // The admin role is reused if present. A new IdentityRole already has its Id, so the
            // links below can use it before saving.
            if (role == null) db.Roles.Add(role = new IdentityRole("admin") { NormalizedName = "ADMIN" });
            db.Users.Add(user);
            db.UserRoles.Add(new IdentityUserRole<string> { UserId = user.Id, RoleId = role.Id });
            db.UsuarioEmpresas.Add(new UsuarioEmpresa { UserId = user.Id, InquilinoId = tenant.InquilinoId, RoleId = role.Id, Activo = true, EsPredeterminada = true });
            var (sat, unit) = await AddReferenceCatalogs(db);
            await AddCashConfiguration(db, tenant.InquilinoId, user.Id);
            if (!enrolled)
                foreach (var (name, price) in new[] { ("[DEMO] Chilaquiles", 90m), ("[DEMO] Huevos al gusto", 85m), ("[DEMO] Hot cakes", 75m), ("[DEMO] Jugo de naranja", 40m), ("[DEMO] Café", 35m) })
                    db.Productos.Add(new Producto { ProductoId = Guid.NewGuid(), InquilinoId = tenant.InquilinoId, Nombre = name, Activo = true, Es_Servicio = true, Precio_de_Venta = price, ClaveProdServ = sat, Claveunidad = unit });
            // Until this call nothing is written. If it or a check above throws, the commit is
            // skipped and disposing the transaction discards the work.
            await db.SaveChangesAsync();
            if (transaction != null) await transaction.CommitAsync();
        }
        finally { if (transaction != null) await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Reuses or stages the generic product key, the piece unit, MXN, the PUE payment method and
    /// four payment forms, adding only the ones missing by code. It returns the product and unit
    /// keys so the demo products can reference them.
    /// </summary>
    private static async Task<(Claveprodserv, Claveunidad)> AddReferenceCatalogs(ApplicationDbContext db)
    {
        var product = await db.Set<Claveprodserv>().FirstOrDefaultAsync(x => x.ClaveProdServ == "01010101");
        if (product == null) db.Add(product = new Claveprodserv { ClaveprodservId = Guid.NewGuid(), ClaveProdServ = "01010101", Descripcion = "Referencia local no fiscal: pendiente de clasificación" });
        var unit = await db.Set<Claveunidad>().FirstOrDefaultAsync(x => x.ClaveUnidad == "H87");
        if (unit == null) db.Add(unit = new Claveunidad { ClaveunidadId = Guid.NewGuid(), ClaveUnidad = "H87", Nombre = "Pieza" });
        if (!await db.Moneda.AnyAsync(x => x.NombreMoneda == "MXN")) db.Moneda.Add(new Moneda { MonedaId = Guid.NewGuid(), NombreMoneda = "MXN", Descripcion = "Peso mexicano", Decimales = 2 });
        if (!await db.MetodosdePago.AnyAsync(x => x.ClaveMetodoPago == "PUE")) db.MetodosdePago.Add(new MetododePago { MetododePagoId = Guid.NewGuid(), ClaveMetodoPago = "PUE", Descripcion = "Pago en una sola exhibición" });
        foreach (var (code, name) in new[] { ("01", "Efectivo"), ("03", "Transferencia electrónica de fondos"), ("04", "Tarjeta de crédito"), ("28", "Tarjeta de débito") })
            if (!await db.FormasdePago.AnyAsync(x => x.ClaveFormaPago == code)) db.FormasdePago.Add(new FormadePago { FormadePagoId = Guid.NewGuid(), ClaveFormaPago = code, Descripcion = name });
        return (product, unit);
    }

    /// <summary>
    /// Adds the tenant's zero-balance cash setup: a reserved bank row, an asset ledger account, the
    /// bank account that links them with MXN, a creation log entry and three tenant-level concepts.
    /// </summary>
    private static async Task AddCashConfiguration(ApplicationDbContext db, Guid tenantId, string userId)
    {
        var cash = await db.Bancos.SingleOrDefaultAsync(x => x.BancosId == CashBankId);
        if (cash != null && (cash.Nombre != CashName || !string.IsNullOrEmpty(cash.Clave_Fiscal) || cash.Num_Banco != 0))
            throw new InvalidOperationException("The reserved local cash reference was changed. No existing catalog is overwritten.");
        if (cash == null)
            db.Bancos.Add(cash = new Bancos { BancosId = CashBankId, Nombre = CashName });
        // MXN may have been staged but not saved by AddReferenceCatalogs, so the tracked entities
        // are searched before the database query.
        var mxn = db.Moneda.Local.FirstOrDefault(x => x.NombreMoneda == "MXN") ?? await db.Moneda.FirstAsync(x => x.NombreMoneda == "MXN");
        var account = new CuentasContables { CuentasContablesId = Guid.NewGuid(), InquilinoId = tenantId, Nombre = CashName, Numero = 1.0m, Nivel = 3, NiveldeCuenta = NiveldeCuenta.Auxiliar, Naturaleza = Naturaleza.Deudora, Clasificacion = Clasificacion.Activo, TipodeCuenta = TipodeCuenta.Balance, Es_requerido = false };
        var bank = new CuentasBancarias { CuentasBancariasId = Guid.NewGuid(), InquilinoId = tenantId, Nombre = CashName, Bancos = cash, CuentasContables = account, Moneda = mxn, Estado = EstadoCuentaBancaria.Activa, Proposito = PropositoCuentaBancaria.OperacionGeneral };
        // The log records the new Activa state and the admin who created the account.
        bank.Bitacora.Add(new CuentaBancariaBitacora { CuentaBancariaBitacoraId = Guid.NewGuid(), InquilinoId = tenantId, Accion = AccionCuentaBancaria.Creada, EstadoNuevo = bank.Estado.ToString(), Fecha = DateTime.Now, UsuarioId = userId, Comentario = "Configuración local inicial de efectivo, saldo cero; sin institución bancaria ni datos fiscales." });
        db.CuentasBancarias.Add(bank);
        // Each concept is switched on with value "1" at tenant level, using the enum name as its
        // description.
        foreach (var concept in new[] { TipoDeConcepto.Metodo_De_Pago, TipoDeConcepto.CuentaBancaria, TipoDeConcepto.Obligatorio_A_Depositar_En_Banco })
            db.Conceptos.Add(new Concepto { ConceptoId = Guid.NewGuid(), InquilinoId = tenantId, Tipo = concept, Descripcion = concept.ToString(), Valor = "1", Jerarquia = Jerarquia.Inquilino, Activo = true });
    }
}
