/*
 * Extends Persona with an employee's tenant-scoped record: status and hire and leave dates, union,
 * supervisor and attendance flags, and links to payroll settings such as IMSS data, pay frequency,
 * tax regime, payment form, bank, account, vacations and shift. Each linked record appears both as
 * a virtual navigation and as a nullable Guid key, so an employee can be saved before any of them
 * exist. Addresses, department assignments and job positions start as empty lists on a new
 * instance, never null.
 */
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;
using System.ComponentModel.DataAnnotations;

namespace Brimezo.Shared.Models.Nomina
{
    public class Empleado : Persona
    {
     
        public Guid EmpleadoId { get; set; }
        public Guid InquilinoId { get; set; }
        public string? ApplicationUserId { get; set; }
        public int Num_Empleado { get; set; }
        public string Email { get; set; }
        public long Telefono { get; set; }
        /// <summary>
        /// Celular must be exactly ten digits with no spaces or prefix; "0123456789" passes and
        /// "012 345 6789" fails.
        /// </summary>
        [DataType(DataType.PhoneNumber)]
        [RegularExpression(@"^([0-9]{10})$", ErrorMessage = "Número no Válido")]
        public string Celular { get; set; }
        public bool Activo { get; set; }
        public DateTime? Fecha_Alta { get; set; }
        public DateTime? Fecha_Baja { get; set; }


        public Jornada Jornada { get; set; }
        public bool Es_Sindicalizado { get; set; }
        public bool Es_Supervisor { get; set; }
        public bool Registra_Asistencia { get; set; }
        public bool DerechoaPTU { get; set; }
        public string ComentariosMotivosdebaja { get; set; }
        public int Antiguedad { get; set; }

        public MotivosdeBaja MotivosdeBaja { get; set; }
        public TipodeContratoEmpleado Contrato { get; set; }
        public RiesgodePuesto RiesgodePuesto { get; set; }
        /// <summary>
        /// Supervisor is a self-reference to another Empleado, kept separate from this employee's
        /// own Es_Supervisor flag.
        /// </summary>
        public virtual Empleado Supervisor { get; set; }
        public virtual Imss DatosImss { get; set; }
        public virtual FrecuenciaPago FrecuenciaPago { get; set; }
        public virtual Shared.Models.Sat.FormadePago FormadePago { get; set; }
        public virtual Shared.Models.Sat.RegimenFiscal RegimenFiscal { get; set; }
        public virtual Vacaciones Vacaciones { get; set; }
        public virtual Shared.Models.CuentasparaBancos.Bancos Bancos { get; set; }
        public virtual Shared.Models.CuentasparaBancos.CuentasBancarias CuentasBancarias { get; set; }
        public virtual Turnos Turnos { get; set; }
        public Guid? ImssId { get; set; }
        public Guid? RegistroPatronalId { get; set; }
        public Guid? FrecuenciaPagoId { get; set; }
        public Guid? VacacionesId { get; set; }
        public Guid? RegimenFiscalId { get; set; }
        public Guid? FormadePagoId { get; set; }
        public Guid? BancosId { get; set; }
        public Guid? CuentasBancariasId { get; set; }
        public Guid? TurnosId { get; set; }
        public virtual List<Direccion> Direccion { get; set; } = new List<Direccion>();
        public virtual List<DepartamentoEmpleado> DepartamentosAsignados { get; set; } = new List<DepartamentoEmpleado>();
        public virtual List<EmpleadoPuestos> EmpleadoPuestos { get; set; } = new List<EmpleadoPuestos>();

        // Datos del trabajador ante el IMSS que usa el módulo SUA.
        public string? Alias { get; set; }
        public string? Registro { get; set; }
        public string? Puesto { get; set; }
        public Sexo? Sexo { get; set; }
        public string? NombresIMSS { get; set; }
        public string? CausaBaja { get; set; }
        public bool ConIncapacidad { get; set; }
        public bool EsTrabajadorCampo { get; set; }
        public ZonaSalarioMinimo ZonaSalarioMinimo { get; set; }
        public Guid? DepartamentoId { get; set; }
        public virtual Departamento? Departamento { get; set; }
        public virtual RegistroPatronal? RegistroPatronal { get; set; }

    }
}
