/*
 * Holds the app's fixed menu catalogue: the section groups, the options under them, and the rules
 * that decide which options a user sees and which one matches the current address. ObtenerOpciones
 * filters the static option list through each option's EsVisible check against the signed-in
 * user's claims. ObtenerActiva takes that filtered list and a raw address and returns the option
 * whose main or related route is the longest match. Both lists are built once as static, read-only
 * data and shared by every caller, so list order is the order the menu shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace Brimezo.Client.Shared.Navegacion;
/// <summary>
/// Static entry point for the catalogue; it keeps no per-user state, so every caller gets the same
/// answer for the same user and route.
/// </summary>
public static class MenuNavegacion
{
    /// <summary>
    /// Each Id here is the key that OpcionMenu.GrupoId points at; an option whose GrupoId is absent
    /// from this list, such as "usuario", falls back to a fixed section name in Seccion.
    /// </summary>
    public static IReadOnlyList<GrupoMenu> Grupos { get; } =
    [
        new("ventas", "Ventas", "fas fa-funnel-dollar"),
        new("compras", "Compras", "fas fa-truck-loading"),
        new("inventario", "Productos e inventario", "fas fa-box-open"),
        new("finanzas", "Finanzas", "fas fa-wallet"),
        new("proyectos", "Proyectos y tareas", "fas fa-tasks"),
        new("atencion", "Atención y comunicación", "fas fa-headset"),
        new("nomina", "Personal y nómina", "fas fa-users"),
        new("configuracion", "Configuración", "fas fa-cog"),
    ];

    /// <summary>
    /// Arguments are positional up to palabrasClave, then optional; entries that pass roles
    /// positionally must fill empresa, apartado and rutasRelacionadas with null first, as the
    /// restaurant entry does.
    /// </summary>
    public static IReadOnlyList<OpcionMenu> Opciones { get; } =
    [
        new("Inicio", "inicio", null, "fas fa-chart-pie", "dashboard tablero"),
        new("Bandeja inteligente", "documentos-inteligentes", null, "fas fa-brain", "documentos imágenes clasificar importar"),
        new("Clientes", "indice-clientes/true", "ventas", "fas fa-users", "contactos facturación", true),
        new("Leads", "leads", "ventas", "fas fa-user-plus", "prospectos", true),
        new("Oportunidades", "oportunidades", "ventas", "fas fa-bullseye", "negocios seguimiento", true),
        new("Listado de cotizaciones", "indice-ordenes/false", "ventas", "fas fa-file-invoice", "cotizacion presupuesto orden", true),
        new("Tablero de cotizaciones", "cotizar2", "ventas", "fas fa-funnel-dollar", "cotizar 2 pipeline presupuesto", true),
        new("Listado de órdenes", "indice-ordenes/true", "ventas", "fas fa-file-invoice", "ordenes pedidos", true),
        new("Seguimiento de pedidos", "ordenes2", "ventas", "fas fa-dolly", "ordenes 2 reserva surtir embarcar entrega", true),
        new("Mercado Libre", "mercadolibre", "ventas", "fas fa-store", "marketplace ventas pedidos importar integración mercadolibre", true),
        new("Restaurante (piloto)", "restaurante", "ventas", "fas fa-utensils", "mesas comandas cocina barra restaurante", false, null, null, null, new[] { "admin", "restaurante_mesero", "restaurante_cocina", "restaurante_caja" }),
        new("Proveedores", "indice-clientes/false", "compras", "fas fa-users", "proveedor contactos", true),
        new("Compras", "compras2", "compras", "fas fa-truck-loading", "pedidos proveedores conciliación pago", true),
        new("Productos", "lista-producto", "inventario", "fas fa-archive", "producto catálogo artículos", apartado: "Catálogo", rutasRelacionadas: ["crear-producto", "editar-producto", "detalles-producto", "producto-grid"]),
        new("Catálogo Seldeza", "seldeza-catalogo", "inventario", "fas fa-shopping-cart", "productos tienda", empresa: "Seldeza", apartado: "Catálogo"),
        new("Precios inconsistentes", "productos/precios-inconsistentes", "inventario", "fas fa-balance-scale-right", "revisión precios costos", true, apartado: "Catálogo"),
        new("Existencias", "indice-existencias", "inventario", "fas fa-search", "stock productos", true, apartado: "Almacén"),
        new("Recepciones", "indice-recepciones", "inventario", "fas fa-truck-loading", "entrada entradas", true, apartado: "Almacén"),
        new("Recibos de importación", "recibos-importacion", "inventario", "fas fa-dolly", "recibos importacion", true, apartado: "Almacén"),
        new("Movimientos", "indice-movimientos", "inventario", "fas fa-exchange-alt", "traspaso ajuste", true, apartado: "Almacén"),
        new("Almacenes", "indice-almacenes", "inventario", "fas fa-warehouse", "almacén bodegas contenedores", true, apartado: "Almacén"),
        new("Faltantes", "faltantes-almacen", "inventario", "fas fa-exclamation-triangle", "faltantes almacén stock", true, apartado: "Almacén"),
        new("OCR de etiquetas", "herramientas/etiqueta-ocr", "inventario", "fas fa-barcode", "ocr etiquetas captura escanear", true, apartado: "Captura OCR"),
        new("Solicitudes OCR", "herramientas/etiqueta-ocr/solicitudes", "inventario", "fas fa-tasks", "ocr seguimiento etiquetas", true, apartado: "Captura OCR"),
        new("Cuentas por cobrar", "cuentasxcobrar", "finanzas", "fas fa-file-invoice", "cuentas x cobrar cxc facturas pagos"),
        new("Auditoría de pagos", "auditoria-pagos", "finanzas", "fas fa-search-dollar", "revisar pagos cobros"),
        new("Reporte de adeudo", "reporte-adeudo", "finanzas", "fas fa-file-invoice-dollar", "deuda clientes saldos"),
        new("Conciliación bancaria", "bancos/conciliacion", "finanzas", "fas fa-university", "bancos transferencias movimientos"),
        new("Gastos y servicios", "gastos", "finanzas", "fas fa-file-invoice-dollar", "gastos mensuales servidores ionos google gsuite totalplay internet nómina sucursal facturas pagos", true),
        new("Caja chica", "caja-chica", "finanzas", "fas fa-cash-register", "gastos fondo efectivo centros costos fletes guias dolares tipo cambio", true),
        new("Reporte mensual", "monthly-report", "finanzas", "fas fa-calendar-alt", "reporte mensual calendario facturas pagos"),
        new("Contabilidad", "dash-contabilidad", "finanzas", "fas fa-calculator", "pólizas cuentas bancos", false, null, null, ["indice-cuentascontables", "indice-bancos", "indice-polizas"]),
        new("Cancelar CFDI", "cancelar-cfdi", "finanzas", "fas fa-ban", "cancelación factura", true),
        new("Proyectos", "dash-proyecto", "proyectos", "fas fa-tasks", "proyecto tareas actividades", false, null, null, ["proyectos-lista", "proyectos-grid", "detalles-proyecto", "crear-proyectos", "editar-proyecto", "indice-etapas", "indice-plantillas"]),
        new("Tareas asignadas", "work-items", "proyectos", "fas fa-clipboard-list", "work items mis tareas asignadas seguimiento pendientes"),
        new("Pendientes", "pendientes", "proyectos", "fas fa-clipboard-list", "semanal kanban tablero empleados servicios pagos luz celular internet renta", true),
        new("Herramientas", "herramientas", "proyectos", "fas fa-tools", "activos préstamo salida material proyecto", true),
        new("Órdenes de trabajo", "ordenes-trabajo", "atencion", "fas fa-headset", "llamadas mensajes responsables interacciones", true),
        new("Correo", "indice-correo", "atencion", "fas fa-envelope", "email mensajes", true),
        new("WhatsApp", "whatsapp", "atencion", "fab fa-whatsapp", "mensajes chat", true),
        new("Empleados", "indice-personas", "nomina", "fas fa-users", "personas asistencia nómina"),
        new("Calcular nómina", "calcular-nomina", "nomina", "fas fa-file-invoice-dollar", "nomina salarios"),
        new("SUA (IMSS)", "registros-patronales", "nomina", "fas fa-shield-alt", "registros patronales seguridad social", true),
        new("Periodos SUA", "periodos-sua", "nomina", "fas fa-hand-holding-usd", "imss periodos", true),
        new("Recibos de nómina faltantes", "nomina-faltantes", "nomina", "fas fa-clipboard-check", "nómina faltantes cfdi recibos pendientes", true),
        new("Incidencias de nómina", "incidencias-nomina", "nomina", "fas fa-calendar-day", "faltas permisos vacaciones", true),
        new("Configuración inicial", "onboarding", "configuracion", "fas fa-clipboard-check", "inicio configurar onboarding", true),
        new("Empresa", "dash-empresa", "configuracion", "fas fa-building", "ajustes empresa sucursales departamentos bancos"),
        new("Cuentas bancarias", "cuentas-bancarias-empresas", "configuracion", "fas fa-university", "bancos cuentas clabe empresas conciliación", true),
        new("Usuarios", "usuario", "configuracion", "fas fa-user-shield", "roles permisos seguridad", true),
        new("Portal de clientes", "portal-clientes", "configuracion", "fas fa-id-card", "portal clientes accesos altas cuentas", true),
        new("Configuración de productos", "dash-producto", "configuracion", "fas fa-archive", "producto categorías impuestos tipos matriz utilidades", false, null, null, ["indice-categorias", "indice-impuesto", "indice-matrizdeutilidades"]),
        new("Desarrollo", "dash-desarrollo", "configuracion", "fas fa-code", "consola configuración"),
        new("Monitor de usuarios", "monitor-usuarios", "configuracion", "fas fa-satellite-dish", "presencia sesiones actividad", true),
        new("Perfil", "perfil", "usuario", "fas fa-user", "cuenta usuario"),
        new("Carrito", "indice-carrito", "usuario", "fas fa-shopping-cart", "pedido compra checkout"),
    ];

    /// <summary>
    /// Returns a new list on each call, in catalogue order, keeping only options whose EsVisible
    /// check passes for this user; an unauthenticated user gets an empty list.
    /// </summary>
    public static List<OpcionMenu> ObtenerOpciones(ClaimsPrincipal usuario)
        => [.. Opciones.Where(x => x.EsVisible(usuario))];

    /// <summary>
    /// Returns null when nothing matches, including for a null or empty route, because every shown
    /// Href is non-empty.
    /// </summary>
    public static OpcionMenu? ObtenerActiva(IEnumerable<OpcionMenu> opciones, string ruta)
    {
        // Drops query and fragment, then trims slashes, so "/indice-ordenes/true?x=1#a" becomes
        // "indice-ordenes/true" before matching.
        ruta = (ruta ?? string.Empty).Split('?', '#')[0].Trim('/');

        // Longest match wins: for "herramientas/etiqueta-ocr/solicitudes", "herramientas" scores
        // 12, "herramientas/etiqueta-ocr" scores 25 and the exact route scores 37, so Solicitudes
        // OCR is chosen. On equal lengths the stable sort keeps the earlier option from the given
        // sequence.
        return opciones
            .Select(x => new { Opcion = x, Longitud = x.Coincidencia(ruta) })
            .Where(x => x.Longitud > 0)
            .OrderByDescending(x => x.Longitud)
            .Select(x => x.Opcion)
            .FirstOrDefault();
    }
}

/// <summary>
/// Id must be unique for Seccion to find the intended title, since it takes the first match.
/// </summary>
public sealed record GrupoMenu(string Id, string Titulo, string Icono);

/// <summary>
/// Immutable menu entry built from the constructor arguments; optional filters left null or empty
/// impose no restriction.
/// </summary>
public sealed class OpcionMenu(
    string titulo,
    string href,
    string? grupoId,
    string icono,
    string palabrasClave,
    bool soloAdmin = false,
    string? empresa = null,
    string? apartado = null,
    string[]? rutasRelacionadas = null,
    string[]? roles = null
)
{
    /// <summary>
    /// Text shown in the menu.
    /// </summary>
    public string Titulo { get; } = titulo;
    /// <summary>
    /// Route without a leading slash, matched against the cleaned address in Coincidencia.
    /// </summary>
    public string Href { get; } = href;
    /// <summary>
    /// Key into MenuNavegacion.Grupos; null places the option in the "Principal" section.
    /// </summary>
    public string? GrupoId { get; } = grupoId;
    public string Icono { get; } = icono;
    /// <summary>
    /// Space-separated search terms.
    /// </summary>
    public string PalabrasClave { get; } = palabrasClave;
    /// <summary>
    /// When true, EsVisible requires the "admin" role on top of any other check.
    /// </summary>
    public bool SoloAdmin { get; } = soloAdmin;
    /// <summary>
    /// When set, the user must carry an "Empresa" claim with exactly this value.
    /// </summary>
    public string? Empresa { get; } = empresa;
    /// <summary>
    /// Optional subheading within a group, such as "Catálogo" or "Almacén".
    /// </summary>
    public string? Apartado { get; } = apartado;
    /// <summary>
    /// Null becomes an empty list so Coincidencia can always prepend Href without a null check.
    /// </summary>
    public IReadOnlyList<string> RutasRelacionadas { get; } = rutasRelacionadas ?? [];
    /// <summary>
    /// Null becomes empty, which EsVisible treats as no role restriction.
    /// </summary>
    public IReadOnlyList<string> Roles { get; } = roles ?? [];

    /// <summary>
    /// Looks up the group title on each read; GrupoId "usuario" yields "Usuario", and null or any
    /// other unknown id yields "Principal".
    /// </summary>
    public string Seccion =>
        MenuNavegacion.Grupos.FirstOrDefault(x => x.Id == GrupoId)?.Titulo
        ?? (GrupoId == "usuario" ? "Usuario" : "Principal");

    /// <summary>
    /// Every check must pass; the first failing one returns false.
    /// </summary>
    public bool EsVisible(ClaimsPrincipal? usuario)
    {
        // A null user, a null identity or an unauthenticated one all fail here, which also makes
        // usuario non-null for the checks below.
        if (usuario?.Identity?.IsAuthenticated != true)
            return false;

        // SoloAdmin and Roles are independent: an option could need admin and also one listed
        // role.
        if (SoloAdmin && !usuario.IsInRole("admin"))
            return false;

        // Any one listed role is enough; the restaurant entry lets "admin" or any of its three
        // staff roles through.
        if (Roles.Count > 0 && !Roles.Any(usuario.IsInRole))
            return false;

        // Options without Empresa are shown to every user who got this far.
        return Empresa is null || usuario.HasClaim("Empresa", Empresa);
    }

    /// <summary>
    /// Scores the route against Href and each related route: an exact match or a match followed by
    /// "/" scores that route's length, case-insensitively, and no match scores 0. The trailing "/"
    /// keeps "herramientas" from matching "herramientasx".
    /// </summary>
    public int Coincidencia(string ruta)
        => Enumerable.Prepend(RutasRelacionadas, Href)
            .Where(x => string.Equals(ruta, x, StringComparison.OrdinalIgnoreCase)
                || ruta.StartsWith(x + "/", StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Length)
            .DefaultIfEmpty(0)
            .Max();
}
