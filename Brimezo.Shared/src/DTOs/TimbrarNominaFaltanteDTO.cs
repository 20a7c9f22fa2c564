/*
 * Request to stamp a payroll receipt from explicitly given perceptions, deductions and other
 * payments for one employee, employer registration and period. It also carries flags for a test
 * run and for confirming the amounts. All three lists start empty rather than null.
 */
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.DTOs
{
    public class TimbrarNominaFaltanteDTO
    {
        public Guid EmpleadoId { get; set; }
        public Guid RegistroPatronalId { get; set; }

        public DateTime Inicio { get; set; }
        public DateTime Fin { get; set; }
        public DateTime FechaPago { get; set; }
        public int DiasPagados { get; set; }

        /// <summary>
        /// Defaults to "03" when the sender leaves it unset, just as Serie defaults to "N".
        /// </summary>
        public string PeriodicidadPago { get; set; } = "03";
        public string Serie { get; set; } = "N";

        public List<PercepcionNominaDTO> Percepciones { get; set; } = new();
        public List<DeduccionNominaDTO> Deducciones { get; set; } = new();
        public List<OtroPagoNominaDTO> OtrosPagos { get; set; } = new();

        public bool Pruebas { get; set; }
        public bool ConfirmoImportes { get; set; }
    }
}
