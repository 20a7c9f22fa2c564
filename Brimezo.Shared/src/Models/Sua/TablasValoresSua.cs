/*
 * The legal tables the SUA and payroll calculators read: UMA, minimum wages, INFONAVIT value and
 * employment subsidy, each in force from FechaInicio to FechaFin (both inclusive), plus the yearly
 * ISR tariff and the yearly employer rates of cesantía y vejez by wage in UMAs.
 * TablasValoresSuaSeeder loads them and the user keeps them up to date.
 */
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Sua;

public class ValorUma
{
    [Key]
    public Guid ValorUmaId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    /// <summary>Valor diario de la UMA.</summary>
    public decimal Valor { get; set; }
}

public class SalarioMinimoVigente
{
    [Key]
    public Guid SalarioMinimoVigenteId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public decimal ZonaGeneral { get; set; }
    public decimal ZonaFrontera { get; set; }
}

public class ValorInfonavit
{
    [Key]
    public Guid ValorInfonavitId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public decimal Valor { get; set; }
}

/// <summary>Subsidio para el empleo vigente en un rango de fechas.</summary>
public class SubsidioEmpleoVigente
{
    [Key]
    public Guid SubsidioEmpleoVigenteId { get; set; }
    public DateTime FechaInicio { get; set; }
    public DateTime FechaFin { get; set; }
    public decimal MontoMensual { get; set; }
    /// <summary>Porcentaje de la UMA mensual del que sale el monto.</summary>
    public decimal PorcentajeUma { get; set; }
    /// <summary>Ingreso mensual hasta el que aplica; cero o menos, sin límite.</summary>
    public decimal LimiteIngresoMensual { get; set; }
    public string Descripcion { get; set; }
}

/// <summary>Renglón de la tarifa mensual del ISR de un año.</summary>
public class TarifaIsr
{
    [Key]
    public Guid TarifaIsrId { get; set; }
    public int Anio { get; set; }
    public decimal LimiteInferior { get; set; }
    public decimal LimiteSuperior { get; set; }
    public decimal CuotaFija { get; set; }
    /// <summary>Porcentaje sobre el excedente del límite inferior (30 = 30%).</summary>
    public decimal PorcentajeExcedente { get; set; }
}

/// <summary>Tasa patronal de cesantía y vejez de un año, por rango de salario en UMAs.</summary>
public class TarifaCesantiaVejez
{
    [Key]
    public Guid TarifaCesantiaVejezId { get; set; }
    public int Anio { get; set; }
    public decimal LimiteInferiorUma { get; set; }
    public decimal LimiteSuperiorUma { get; set; }
    public decimal PorcentajePatron { get; set; }
}
