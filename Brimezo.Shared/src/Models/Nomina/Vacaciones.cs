/*
 * Tracks vacation entitlement by seniority: days granted, taken and scheduled, with optional start
 * and end dates; nothing here keeps taken plus scheduled days within the granted days.
 */
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class Vacaciones
    {
        public Guid VacacionesId { get; set; }
        public int Antiguedad { get; set; }
        public int Dias_Vacaciones{ get; set; }
        public int Dias_Tomados { get; set; }
        public int Dias_Programados { get; set; }
        public DateTime? Fecha_Inicio { get; set; }
        public DateTime? Fecha_Final{ get; set; }
    }
}
