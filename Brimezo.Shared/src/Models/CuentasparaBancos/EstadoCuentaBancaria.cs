namespace Brimezo.Shared.Models.CuentasparaBancos;

/// <summary>
/// Estado operativo de una cuenta bancaria.
///
/// LEAN — Estados, no banderas:
///   Reemplaza `Estatus = true/false` por un enum autoexplicativo.
///   `Congelada` representa una cuenta que no se puede usar para nuevas
///   transacciones pero todavía no está cerrada.
/// </summary>
public enum EstadoCuentaBancaria
{
    /// <summary>Cuenta operativa.</summary>
    Activa,
    /// <summary>Bloqueada temporalmente. No acepta nuevas transacciones.</summary>
    Congelada,
    /// <summary>Cerrada permanentemente. No admite reactivación.</summary>
    Cerrada
}
