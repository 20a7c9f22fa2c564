/*
 * Lines and data of a payroll receipt as the stamping screens and NominaTimbradoController pass
 * them around: perceptions, deductions and other payments keep the SAT catalog keys as text, the
 * employee's receipt data is ConfiguracionNominaEmpleado plus the employer registration, and an
 * incident is IncidenciaNomina plus the names the lists show.
 */
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Shared.DTOs
{
    public class PercepcionNominaDTO
    {
        public string TipoPercepcion { get; set; }
        public string Clave { get; set; }
        public string Concepto { get; set; }
        public decimal ImporteGravado { get; set; }
        public decimal ImporteExento { get; set; }
    }

    public class DeduccionNominaDTO
    {
        public string TipoDeduccion { get; set; }
        public string Clave { get; set; }
        public string Concepto { get; set; }
        public decimal Importe { get; set; }
    }

    public class OtroPagoNominaDTO
    {
        public string TipoOtroPago { get; set; }
        public string Clave { get; set; }
        public string Concepto { get; set; }
        public decimal Importe { get; set; }
        /// <summary>Solo el otro pago 002 (subsidio para el empleo) lo lleva.</summary>
        public decimal? SubsidioCausado { get; set; }
    }

    /// <summary>Los datos guardados del empleado más el registro patronal del emisor.</summary>
    public class ConfiguracionNominaEmpleadoDTO : ConfiguracionNominaEmpleado
    {
        public string RegistroPatronal { get; set; }
    }

    public class IncidenciaNominaDTO : IncidenciaNomina
    {
        /// <summary>Nombre del empleado para las listas.</summary>
        public string Empleado { get; set; }
        public string NombreEmpleado { get; set; }
        public Guid? RegistroPatronalId { get; set; }
        public string RfcRegistroPatronal { get; set; }
        public string TipoRegistro { get; set; }
        public string NombreTipo { get; set; }
        public string NombreTipoHoras { get; set; }
        public string NombreTipoIncapacidad { get; set; }

        public string Descripcion => Tipo == TipoIncidenciaNomina.HorasExtra
            ? $"{Horas} h {TipoHoras}"
            : $"{(Dias > 0 ? Dias : DiasNaturales)} día(s)";
    }
}
