/*
 * Checks and tidies a bank-account save request, and defines small contracts for selecting and
 * activating ledger accounts. Validar walks the fields in a fixed order and returns the first
 * error message, or null when every rule passes. It measures lengths on trimmed text without
 * changing the object. Normalizar is what writes the trimmed values back and turns blank optional
 * fields into null.
 */
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.DTOs;

public static class ValidadorCuentaBancaria
{
    /// <summary>
    /// Stops at the first failing rule, so a request with several problems reports only one.
    /// Example: a blank Nombre together with a bad CLABE returns the name message and never reaches
    /// the CLABE check.
    /// </summary>
    public static string? Validar(GuardarCuentaBancariaDTO? cuenta)
    {
        if (cuenta == null)
            return "Debe proporcionar los datos de la cuenta bancaria.";

        if (cuenta.InquilinoId == Guid.Empty)
            return "Debe seleccionar una empresa.";

        if (string.IsNullOrWhiteSpace(cuenta.Nombre))
            return "El nombre de la cuenta es obligatorio.";

        if (cuenta.Nombre.Trim().Length > 100)
            return "El nombre de la cuenta no puede exceder 100 caracteres.";

        if (string.IsNullOrWhiteSpace(cuenta.NumeroCuenta))
            return "El número de cuenta es obligatorio.";

        if (cuenta.NumeroCuenta.Trim().Length > 50)
            return "El número de cuenta no puede exceder 50 caracteres.";

        // CLABE is optional: null or whitespace skips the check. Otherwise the trimmed value must
        // be exactly 18 ASCII digits, so " 012345678901234567 " passes, while a 17-digit or
        // hyphenated value fails.
        if (!string.IsNullOrWhiteSpace(cuenta.Clabe))
        {
            var clabe = cuenta.Clabe.Trim();

            if (clabe.Length != 18 || !EsNumerica(clabe))
                return "La CLABE debe contener exactamente 18 dígitos.";
        }

        // Enum.IsDefined rejects integer values cast to the enum that match no named member, which
        // plain deserialization would accept.
        if (!Enum.IsDefined(typeof(TipodeCuentaBancaria), cuenta.TipoCuenta))
            return "El tipo de cuenta no es válido.";

        if (cuenta.BancosId == Guid.Empty)
            return "Debe seleccionar un banco.";

        if (cuenta.CuentasContablesId == Guid.Empty)
            return "Debe seleccionar una cuenta contable.";

        if (cuenta.MonedaId == Guid.Empty)
            return "Debe seleccionar una moneda.";

        if (cuenta.NumeroCheque < 0)
            return "El número de cheque no puede ser negativo.";

        if (!Enum.IsDefined(typeof(PropositoCuentaBancaria), cuenta.Proposito))
            return "El propósito de la cuenta no es válido.";

        // A nonzero opening balance needs a date, while a zero balance may have none; a date sent
        // with a zero balance is still checked against today below.
        if (cuenta.SaldoInicial != 0 &&
            cuenta.FechaSaldoInicial == null)
        {
            return "Debe indicar la fecha del saldo inicial.";
        }

        if (cuenta.FechaSaldoInicial.HasValue)
        {
            // Compares calendar dates with the local DateTime.Today, so any time later today
            // passes and only tomorrow onward fails.
            if (cuenta.FechaSaldoInicial.Value.Date > DateTime.Today)
                return "La fecha del saldo inicial no puede estar en el futuro.";
        }

        // When Comentario is null the null-conditional gives a null length, the comparison is
        // false, and the check passes.
        if (cuenta.Comentario?.Trim().Length > 500)
            return "El comentario no puede exceder 500 caracteres.";

        return null;
    }

    /// <summary>
    /// Nombre and NumeroCuenta that are blank become empty strings after trimming, while a blank
    /// Clabe or Comentario becomes null.
    /// </summary>
    public static void Normalizar(GuardarCuentaBancariaDTO? cuenta)
    {
        if (cuenta == null)
            return;

        cuenta.Nombre =
            cuenta.Nombre?.Trim();

        cuenta.NumeroCuenta =
            cuenta.NumeroCuenta?.Trim();

        cuenta.Clabe =
            string.IsNullOrWhiteSpace(cuenta.Clabe)
                ? null
                : cuenta.Clabe.Trim();

        cuenta.Comentario =
            string.IsNullOrWhiteSpace(cuenta.Comentario)
                ? null
                : cuenta.Comentario.Trim();
    }

    /// <summary>
    /// Compares character ranges directly, so only ASCII '0' to '9' count. An empty string returns
    /// true, but the caller has already required 18 characters.
    /// </summary>
    private static bool EsNumerica(string valor)
    {
        foreach (var c in valor)
            if (c < '0' || c > '9')
                return false;

        return true;
    }
}

/// <summary>
/// Inherits every member of the CuentasContables model and adds the Es_seleccionado flag.
/// </summary>
public class CuentasContablesDTO : CuentasContables
{
    public bool Es_seleccionado { get; set; }
}

public class ActivacionCuentaContableDTO
{
    public Guid CuentasContablesId { get; set; }

    public bool Activa { get; set; }
}

public class ActivacionCuentaContableResultadoDTO
{
    public bool Activa { get; set; }
    /// <summary>
    /// Starts empty, so a result that affected no accounts still carries a list.
    /// </summary>
    public List<Guid> CuentasAfectadas { get; set; } = new();
}
