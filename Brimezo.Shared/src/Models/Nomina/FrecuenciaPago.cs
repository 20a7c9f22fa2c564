/*
 * Defines a pay period: its length in days, the days contributed and the net days, the SAT
 * periodicity key, and switches for the seventh-day breakdown, ISR and IMSS calculation and
 * adjustment. Some options are booleans, while others, such as Septimo_Dia, Tarifa_Isr and
 * Hacer_Devolucion, and the accounting accounts for cash, transfer and in-kind payments, are free
 * strings that nothing here constrains.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class FrecuenciaPago
    {
        public Guid FrecuenciaPagoId { get; set; }
        public int Dias_Periodo { get; set; }
        public int Dias_A_Cotizar { get; set; }
        public string Nombre_Periodicidad{ get; set; }
        public string Clave_Periodicidad_Sat { get; set; }
        public string Septimo_Dia { get; set; }
        public int Dias_Neto { get; set; }
        public bool Desglose_Septimo { get; set; }
        public string Incapacidad_Septimo { get; set; }
        public string Tarifa_Isr { get; set; }
        public bool Hacer_Ajuste { get; set; }
        public string Hacer_Devolucion { get; set; }
        public bool Calcular_Isr { get; set; }
        public bool Calcular_Imss { get; set; }
        public string Cuentas_Pagos_Efectivo { get; set; }
        public string Cuentas_Pagos_Transferencia { get; set; }
        public string Cuentas_Pagos_Especie { get; set; }
        public string Tipo_Poliza { get; set; }

    }
}
