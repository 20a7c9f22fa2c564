/*
 * Fixed text keys naming the ledger roles a tenant maps to accounts, plus a builder for keys per
 * payment method and the list of keys marked as required.
 */
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Shared.Models.Contabilidad;

public static class LlavesContables
{
    public const string Clientes = "Clientes";
    public const string Ventas = "Ventas";
    public const string IVANoCobrado = "IVANoCobrado";
    public const string IVACobrado = "IVACobrado";
    public const string AnticiposClientes = "AnticiposClientes";
    public const string OrdenPedidosDeudora = "OrdenPedidosDeudora";
    public const string OrdenPedidosAcreedora = "OrdenPedidosAcreedora";
    public const string CajaOtrosMedios = "CajaOtrosMedios";
    public const string AperturaResultados = "AperturaResultados";
    public const string RetensionIsrId = "RetencionIsr";
    // Nombres con que el estado de cuenta de la orden pide las mismas llaves.
    public const string CuentaClienteId = Clientes;
    public const string IvaPendienteId = IVANoCobrado;

    /// <summary>
    /// Builds the key from the enum member's name text, so a member named X gives Modalidad:X, and
    /// renaming a member changes its key.
    /// </summary>
    public static string Modalidad(ModalidaddePago modalidad) => $"Modalidad:{modalidad}";

    /// <summary>
    /// AperturaResultados and the Modalidad keys are not part of this list.
    /// </summary>
    public static readonly string[] Requeridas =
    [
        Clientes, Ventas, IVANoCobrado, IVACobrado, AnticiposClientes,
        OrdenPedidosDeudora, OrdenPedidosAcreedora, CajaOtrosMedios
    ];
}
