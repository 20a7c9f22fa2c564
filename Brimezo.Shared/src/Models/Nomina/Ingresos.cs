/*
 * Records a tenant's money movement, which is an outflow when Es_Egreso is set: amount, payment
 * form, order type, who registered and confirmed it and when, and the client, branch and
 * department it belongs to. OrdenId is optional, while ClienteId, SucursalId and DepartamentoId
 * are non-nullable Guids. Their navigations are still declared nullable because they are only
 * filled when loaded.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Ordenes;
using System;

namespace Brimezo.Shared.Models.Nomina
{
    public class Ingresos
    {
        public Guid IngresosId { get; set; }
        public Guid InquilinoId { get; set; }

        public string NombreQuienRegistra { get; set; }
        public string NombreQuienConfirma { get; set; }
        public DateTime? FechaIngreso { get; set; }
        public DateTime? FechaRegistro { get; set; }
        public DateTime? FechaConfirmacion { get; set; }
        public string Comentarios { get; set; }
        public decimal CantidadqueIngreso { get; set; }
        public bool PagoConfirmado { get; set; }
        public bool Es_Egreso { get; set; }
        public TipoOrdenIngreso TipoOrdenIngreso { get; set; }
        public FormaPagoIngreso FormadePagoIngreso { get; set; }
        public Guid Usuario_Confirma { get; set; }
        public Guid Usuario_Registra { get; set; }
        public Guid? OrdenId { get; set; }
        public Guid ClienteId { get; set; }
        public Guid SucursalId { get; set; }
        public Guid DepartamentoId { get; set; }

        // Propiedades de navegación — nullable porque no siempre vienen cargadas

        public virtual Orden? Orden { get; set; }

        public virtual Cliente? Cliente { get; set; }
        public virtual Sucursal? Sucursal { get; set; }
        public virtual Departamento? Departamento { get; set; }
    }
}
