/*
 * Restaurant stations, order-line states and role names. Acceso repeats the three role strings
 * plus admin, comma-separated.
 */
namespace Brimezo.Shared.DTOs;

public enum EstacionRestaurante
{
    Cocina,
    Barra
}

public enum EstadoLineaComanda
{
    Pendiente,
    Preparando,
    Lista,
    Entregada,
    Cancelada
}

public static class RolesRestaurante
{
    public const string Mesero = "restaurante_mesero";
    public const string Cocina = "restaurante_cocina";
    public const string Caja = "restaurante_caja";
    /// <summary>
    /// This list must be edited by hand whenever a role constant above changes, or the two will
    /// disagree.
    /// </summary>
    public const string Acceso = "admin,restaurante_mesero,restaurante_cocina,restaurante_caja";
}
