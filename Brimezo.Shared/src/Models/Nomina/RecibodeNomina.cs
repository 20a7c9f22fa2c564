/*
 * Computes a weekly payslip from SalarioDiario and HorasTrabajadas. Apart from the stored
 * salaries, UMA and SBC, every amount is a read-only property recalculated on each read. Hours cap
 * ordinary and seventh-day pay, and two bonuses of seven tenths of a daily salary are added. ISR
 * and the worker's IMSS share are deducted, then the employment subsidy and five UMA of grocery
 * support are added for the net. Trace with SalarioDiario 400 in a 30-day month: Percepciones
 * 3360, Deducciones ≈ 407.48, SalarioNeto ≈ 3400.62.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class RecibodeNomina
    {
        public Guid RecibodeNominaId { get; set; }

        public DateTime Fecha { get; set; }

        public int FolioNomina { get; set; }

        public decimal SalarioDeseado { get; set; }

        public decimal SalarioDiario { get; set; }

        /// <summary>
        /// Assumes an 8-hour day, so a daily salary of 400 gives 50 per hour.
        /// </summary>
        public decimal SalarioHora
        {
            get
            {
                return SalarioDiario / 8;
            }
        }

        /// <summary>
        /// Pays at most 48 hours; 50 hours worked still yields 48 × 50 = 2400.
        /// </summary>
        public decimal SalarioOrdinario
        {
            get
            {
                var horasOrdinarias = HorasTrabajadas;
                if (horasOrdinarias > 48)
                {
                    return 48 * SalarioHora;
                }

                return horasOrdinarias * SalarioHora;
            }
        }

        public decimal UMA { get; set; } = 89.62M;

        public decimal SBC { get; set; } = 1882.02M;

        public decimal SalarioIMSS
        {
            get
            {
                return SalarioDiario * 1.0452M; //104.52% es el resultado del promedio de bonos que el trabajador recibió en el año
            }
        }

        /// <summary>
        /// Scales the 8 seventh-day hours by the share of 48 hours worked, so 24 hours gives 24/48
        /// × 8 = 4; anything over 48 hours is capped at 8.
        /// </summary>
        public decimal Horas7moDia
        {
            get
            {
                var horasPorDia = HorasTrabajadas / 48 * 8;
                if (horasPorDia > 8)
                {
                    return 8;
                }

                return horasPorDia;
            }
        }

        public decimal SeptimoDia
        {
            get
            {
                return SalarioHora * Horas7moDia;
            }
        }

        /// <summary>
        /// At 400 daily and 48 hours this is 2400 + 400 + 280 + 280 = 3360.
        /// </summary>
        public decimal Percepciones
        {
            get
            {
                return SalarioOrdinario + SeptimoDia + PremioporPuntualidad + PremioporAsistencia;
            }
        }

        public decimal Deducciones
        {
            get
            {
                return ImssTrabajador + ISR;
            }
        }

        public decimal PremioporPuntualidad
        {
            get
            {
                return SalarioDiario * 0.1M * 7;
            }
        }

        public decimal PremioporAsistencia
        {
            get
            {
                return SalarioDiario * 0.1M * 7;
            }
        }

        /// <summary>
        /// Subtracts one UMA, spreads the rest over seven days, taxes the daily figure and scales
        /// the result back to the week: (3360 − 89.62)/7 ≈ 467.20, taxed ≈ 52.39, so ISR ≈ 366.72.
        /// </summary>
        public decimal ISR
        {
            get
            {
                return GetISR((Percepciones - UMA) / 7) * 7;
            }
        }

        /// <summary>
        /// Tabla ISR 2024 - Quincenal o Diario
        /// </summary>
        public decimal GetISR(decimal ingreso)
        {
            // Brackets are tested from the highest lower limit down and the first one met wins,
            // returning its fixed amount plus its rate on the excess; for example 467.20 reaches
            // 440.19 and gives 46.62 + 27.01 × 0.2136 ≈ 52.39.
            var limite = 10685.70M;
            if (ingreso >= limite)
            {
                // 0.35
                return 3351.21M + (ingreso - limite) * 0.35M;
            }

            limite = 3561.91M;
            if (ingreso >= limite)
            {
                return 929.12M + (ingreso - limite) * 0.34M;
            }

            limite = 2671.43M;
            if (ingreso >= limite)
            {
                return 644.17M + (ingreso - limite) * 0.32M;
            }

            limite = 1399.27M;
            if (ingreso >= limite)
            {
                return 262.52M + (ingreso - limite) * 0.30M;
            }

            limite = 887.79M;
            if (ingreso >= limite)
            {
                return 142.22M + (ingreso - limite) * 0.2352M;
            }

            limite = 440.19M;
            if (ingreso >= limite)
            {
                return 46.62M + (ingreso - limite) * 0.2136M;
            }

            limite = 367.66M;
            if (ingreso >= limite)
            {
                return 33.62M + (ingreso - limite) * 0.1792M;
            }

            limite = 316.28M;
            if (ingreso >= limite)
            {
                return 25.40M + (ingreso - limite) * 0.16M;
            }

            limite = 179.97M;
            if (ingreso >= limite)
            {
                return 10.57M + (ingreso - limite) * 0.1088M;
            }

            limite = 21.21M;
            if (ingreso >= limite)
            {
                return 0.41M + (ingreso - limite) * 0.064M;
            }

            return (ingreso - limite) * 0.0192M;
        }

        /// <summary>
        /// Uses the current system month rather than Fecha, so the same payslip gives different
        /// IMSS amounts when read in a 28-day month and in a 31-day month.
        /// </summary>
        public int DiasDelMes
        {
            get { return System.DateTime.DaysInMonth(System.DateTime.Now.Year, System.DateTime.Now.Month); }
        }

        public decimal CuotaFija
        {
            get
            {
                return UMA * 0.20400M * DiasDelMes;
            }
        }

        /// <summary>
        /// Charges 0.4 % per day only on the part of SalarioIMSS above three UMA:
        /// (418.08 − 268.86) × 0.004 ≈ 0.60.
        /// </summary>
        public decimal ExcedenteSBCTrabajador
        {
            get
            {
                if (SalarioIMSS > UMA * 3)
                {
                    return (SalarioIMSS - (UMA * 3)) * 0.0040M;
                }

                return 0;
            }
        }

        public decimal ExtrasTrabajador
        {
            get
            {
                return SalarioIMSS * 0.0125M;
            }
        }

        /// <summary>
        /// Adds the two worker shares and multiplies by 7: (0.60 + 5.23) × 7 ≈ 40.76.
        /// </summary>
        public decimal ImssTrabajador
        {
            get
            {
                // El seguro social esta a cargo del Patron
                return (ExcedenteSBCTrabajador + ExtrasTrabajador) * 7;
            }
        }

        public decimal SalarioAntesSubsidio
        {
            get
            {
                return Percepciones - Deducciones;
            }
        }

        /// <summary>
        /// Apoyo para despensa equivalente a 5 UMA
        /// </summary>
        public decimal ApoyoDespensa
        {
            get
            {
                return 5 * UMA;
            }
        }

        /// <summary>
        /// Looks up the subsidy using the daily share of SalarioAntesSubsidio and multiplies by 7;
        /// 2952.52 / 7 ≈ 421.79 is above the top limit, so the subsidy is 0.
        /// </summary>
        public decimal SubsidioEmpleo
        {
            get
            {
                return GetSubsidio(SalarioAntesSubsidio / 7) * 7;
            }
        }

        /// <summary>
        /// Tabla 2024
        /// </summary>
        public decimal GetSubsidio(decimal ingresoDiario)
        {
            // Uses the same descending search as GetISR, but each bracket returns a fixed amount:
            // 240 gets 7.16, below 87.29 gets 13.39, and 242.85 or more gets 0.
            var limite = 242.85M;
            if (ingresoDiario >= limite)
            {
                return 0;
            }

            limite = 234.02M;
            if (ingresoDiario >= limite)
            {
                return 7.16M;
            }

            limite = 204.77M;
            if (ingresoDiario >= limite)
            {
                return 8.34M;
            }

            limite = 175.52M;
            if (ingresoDiario >= limite)
            {
                return 9.69M;
            }

            limite = 155.18M;
            if (ingresoDiario >= limite)
            {
                return 10.69M;
            }

            limite = 146.26M;
            if (ingresoDiario >= limite)
            {
                return 11.65M;
            }

            limite = 116.39M;
            if (ingresoDiario >= limite)
            {
                return 12.58M;
            }

            limite = 114.25M;
            if (ingresoDiario >= limite)
            {
                return 12.92M;
            }

            limite = 87.29M;
            if (ingresoDiario >= limite)
            {
                return 13.38M;
            }

            return 13.39M;
        }

        public decimal PercepcionesConSubsidio
        {
            get
            {
                return Percepciones + SubsidioEmpleo + ApoyoDespensa;
            }
        }

        /// <summary>
        /// 3360 + 0 + 448.10 − 407.48 = 3400.62.
        /// </summary>
        public decimal SalarioNeto
        {
            get
            {
                return PercepcionesConSubsidio - Deducciones;
            }
        }

        /// <summary>
        /// A public field rather than a property, defaulting to a full 48-hour week; every
        /// hour-based amount above reads it.
        /// </summary>
        public decimal HorasTrabajadas = 48;

        public Guid EmpleadoId { get; set; }

        public virtual Empleado Empleado { get; set; }
    }
}
