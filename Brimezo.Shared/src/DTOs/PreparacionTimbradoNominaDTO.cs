/*
 * Gathers what has been prepared for stamping one employee's payroll receipt for a period, and
 * works out the totals and whether stamping can go ahead from the lists it holds. The totals are
 * computed on every read and never stored. Adding to or clearing Percepciones, Deducciones or
 * OtrosPagos therefore changes Neto and PuedeTimbrar straight away. Faltantes blocks stamping,
 * while Advertencias only informs.
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs
{
    public class PreparacionTimbradoNominaDTO
    {
        public Guid EmpleadoId { get; set; }
        public Guid RegistroPatronalId { get; set; }

        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        public DateTime FechaPago { get; set; }
        public int DiasPagados { get; set; }

        public int FolioSugerido { get; set; }
        /// <summary>
        /// Starts as "N" unless the sender sets another series.
        /// </summary>
        public string Serie { get; set; } = "N";

        public string? PlantillaUuid { get; set; }
        public bool UsaPlantilla { get; set; }

        public ConfiguracionNominaEmpleadoDTO? Configuracion { get; set; }

        public List<PercepcionNominaDTO> Percepciones { get; set; } = new();
        public List<DeduccionNominaDTO> Deducciones { get; set; } = new();
        public List<OtroPagoNominaDTO> OtrosPagos { get; set; } = new();
        public List<string> Faltantes { get; set; } = new();
        public List<string> Advertencias { get; set; } = new();

        public decimal AjusteBaseGravable { get; set; }
        public int DiasCotizados { get; set; }

        public List<IncidenciaNominaDTO> Incidencias { get; set; } = new();
        public List<HorasExtraNominaDTO> HorasExtras { get; set; } = new();
        public List<IncapacidadNominaDTO> Incapacidades { get; set; } = new();

        /// <summary>
        /// Each perception counts both its taxed and its exempt part: 1000 taxed plus 200 exempt
        /// adds 1200. An empty list gives 0.
        /// </summary>
        public decimal TotalPercepciones =>
            Percepciones.Sum(x => x.ImporteGravado + x.ImporteExento);

        public decimal TotalDeducciones =>
            Deducciones.Sum(x => x.Importe);

        public decimal TotalOtrosPagos =>
            OtrosPagos.Sum(x => x.Importe);

        /// <summary>
        /// Example: perceptions 1200 plus other payments 50 minus deductions 300 gives 950.
        /// </summary>
        public decimal Neto =>
            TotalPercepciones + TotalOtrosPagos - TotalDeducciones;

        /// <summary>
        /// True only when nothing is listed as missing, perceptions are above zero and the net is
        /// not negative. With perceptions 1200 and deductions 1300, Neto is -100, so this is false.
        /// </summary>
        public bool PuedeTimbrar =>
            Faltantes.Count == 0 &&
            TotalPercepciones > 0 &&
            Neto >= 0;
    }
}
