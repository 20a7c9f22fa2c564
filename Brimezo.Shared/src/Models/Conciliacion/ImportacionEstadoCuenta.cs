/*
 * Header of one imported bank statement for a tenant: file name, import time and user, optional
 * bank account, statement period, opening and closing balances, and its movements.
 */
using System.ComponentModel.DataAnnotations;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Shared.Models.Conciliacion;

public class ImportacionEstadoCuenta
{
    [Key]
    public Guid ImportacionEstadoCuentaId { get; set; }
    public Guid InquilinoId { get; set; }
    public Guid? CuentasBancariasId { get; set; }
    public string? NombreArchivo { get; set; }
    public DateTime FechaImportacion { get; set; }
    public string? ImportadoPorUserId { get; set; }
    public DateTime? PeriodoInicio { get; set; }
    public DateTime? PeriodoFin { get; set; }
    public decimal? SaldoInicial { get; set; }
    public decimal? SaldoFinal { get; set; }

    public virtual CuentasBancarias? CuentasBancarias { get; set; }
    /// <summary>
    /// Not initialized, so it is null until loaded or assigned.
    /// </summary>
    public virtual List<MovimientoBancario> Movimientos { get; set; }
}
