/*
 * Describes an ongoing service obligation: what it is, who supplies it, its estimated cost and
 * currency, and when it is charged through Frecuencia, DiaLimitePago and MesCobro. Actual payments
 * are kept in Pagos as ServicioPago rows, one per year-month period. Pendiente rows can also
 * reference the service. Branch, cost centre, warehouse, expense account and catalog supplier are
 * kept as bare ids, with no navigation properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Brimezo.Shared.Models.Nomina;

namespace Brimezo.Shared.Models.Pendientes
{
    /// <summary>
    /// Servicio recurrente activo (agua, luz, internet, seguro, etc.).
    /// Cada periodo (año-mes) genera su propio pago independiente del monto base.
    /// </summary>
    public class ServicioRecurrente
    {
        [Key]
        public Guid ServicioRecurrenteId { get; set; }
        public Guid InquilinoId { get; set; }
        [Required(ErrorMessage = "El campo {0} es requerido")]
        public string Nombre { get; set; }
        public TipoServicioRecurrente Tipo { get; set; }
        /// <summary>
        /// Proveedor is free text, while ProveedorClienteId below links to a catalog entry; nothing
        /// here keeps the two in step.
        /// </summary>
        public string? Proveedor { get; set; }
        public string? Referencia { get; set; }
        public decimal MontoEstimado { get; set; }
        public string? Notas { get; set; }
        /// <summary>
        /// Activo defaults to true, so a new service counts as active until it is switched off.
        /// </summary>
        public bool Activo { get; set; } = true;

        /// <summary>Empleado responsable de dar seguimiento al servicio.</summary>
        public Guid? EmpleadoId { get; set; }
        public virtual Empleado? Empleado { get; set; }

        /// <summary>Moneda del monto (MXN / USD / EUR / CAD / JPY).</summary>
        public string Moneda { get; set; }

        /// <summary>Frecuencia de la obligación (mensual, bimestral, trimestral, semestral, anual).</summary>
        public FrecuenciaServicio Frecuencia { get; set; }

        /// <summary>Día del mes (1-31) en que el servicio se cobra.</summary>
        public int DiaLimitePago { get; set; } = 1;

        /// <summary>Mes (1-12) en el que se cobra, cuando Frecuencia &gt; Mensual. Ej. Predial en Dic; Seguro mes inicio de vigencia anual.</summary>
        public int? MesCobro { get; set; }

        /// <summary>Vigencia desde / hasta para servicios con vigencia (seguros, suscripciones).</summary>
        public DateTime? VigenciaDesde { get; set; }
        public DateTime? VigenciaHasta { get; set; }

        /// <summary>Contexto fiscal: sucursal del servicio.</summary>
        public Guid? SucursalId { get; set; }
        /// <summary>Centro de costos del servicio.</summary>
        public Guid? CentroCostosId { get; set; }
        /// <summary>Almacén del servicio (para servicios que incluyan producto/material).</summary>
        public Guid? AlmacenId { get; set; }
        /// <summary>Cuenta de gasto asignada al servicio.</summary>
        public Guid? CuentaGastoId { get; set; }
        /// <summary>Proveedor del catálogo de clientes.</summary>
        public Guid? ProveedorClienteId { get; set; }

        public virtual ICollection<ServicioPago>? Pagos { get; set; }
    }
}
