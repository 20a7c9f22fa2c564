/*
 * Describes one way of collecting payment, with its name, type and currency. Every setting is held
 * as a string, including yes/no options such as giving change or opening the cash drawer and the
 * cash limit, so callers must agree on the format of each one.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class FormadeCobro
    {
        public Guid FormadeCobroId { get; set; }
        public string Nombre { get; set; }
        public string Tipo { get; set; }
        public string Moneda { get; set; }
        public string Autorizacion { get; set; }
        public string Dar_Cambio { get; set; }
        public string Abrir_Cajon { get; set; }
        public string Contar_Corte { get; set; }
        public string Clave_Fiscal { get; set; }
        public string Cuenta_Contable { get; set; }
        public string Cobrar_en_Exceso { get; set; }
        public string Alarma_Exceso_Efectivo { get; set; }
        public string Limite_Efectivo { get; set; }
        public string Detener_Venta_Exceso_Efectivo { get; set; }
    }
}
