/*
 * Defines a named work shift for a tenant; entry time, exit time and tolerance are all stored as
 * full DateTime values rather than time spans.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
   public class Turnos
    {
        public Guid TurnosId{ get; set; }
        public Guid InquilinoId { get; set; }
        public string Nombre { get; set; }
        public DateTime HoradeEntrada { get; set; }
        public DateTime HoradeSalida { get; set; }
        public DateTime Tolerancia { get; set; }
    }
}
