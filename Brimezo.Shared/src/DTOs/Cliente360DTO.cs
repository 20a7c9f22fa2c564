/*
 * Bundles one client's profile, credit settings, owner, sales totals and related lists (recent
 * quotes, work orders, emails, opportunities, notes) into one view, plus a small request to change
 * the client's owner. Child rows are flat DTOs except Notas, which holds NotaCliente model objects
 * directly; EstadoOrdenTrabajo and EtapaOportunidad come from the models namespaces.
 */
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Crm;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;

namespace Brimezo.Shared.DTOs;

public class Cliente360DTO
{
    public Guid ClienteId { get; set; }
    public string Nombre { get; set; }
    public string Rfc { get; set; }
    public string Email { get; set; }
    public string Celular { get; set; }
    public long Telefono { get; set; }
    public bool Activo { get; set; }
    public bool TieneCredito { get; set; }
    /// <summary>
    /// DiasCredito and LimiteCredito are nullable and sit beside the TieneCredito flag; nothing
    /// here ties them together.
    /// </summary>
    public int? DiasCredito { get; set; }
    public decimal? LimiteCredito { get; set; }
    public DateTime? FechadeAlta { get; set; }
    public string? PropietarioUserId { get; set; }
    public string? PropietarioNombre { get; set; }

    // Cotizaciones / ventas
    public int CotizacionesTotal { get; set; }
    public int CotizacionesAceptadas { get; set; }
    public decimal MontoVendido { get; set; }
    public decimal MontoCobrado { get; set; }
    public decimal SaldoPendiente { get; set; }
    /// <summary>
    /// Every list starts empty, so a client with no activity yields empty lists rather than null.
    /// </summary>
    public List<Cliente360CotizacionDTO> UltimasCotizaciones { get; set; } = new();

    // Servicio
    public List<Cliente360OrdenTrabajoDTO> OrdenesTrabajo { get; set; } = new();

    // Correos / marketing
    public List<Cliente360CorreoDTO> Correos { get; set; } = new();

    // CRM
    public List<Cliente360OportunidadDTO> Oportunidades { get; set; } = new();
    public List<NotaCliente> Notas { get; set; } = new();
}

public class Cliente360CotizacionDTO
{
    public Guid OrdenId { get; set; }
    public int FolioCotizacion { get; set; }
    public int FolioOrden { get; set; }
    public DateTime? FechaCotizacion { get; set; }
    public DateTime? FechaVencimiento { get; set; }
    public bool Aceptada { get; set; }
    public bool Cancelada { get; set; }
    public bool EsBorrador { get; set; }
    public decimal Total { get; set; }
}

public class Cliente360OrdenTrabajoDTO
{
    public Guid OrdenTrabajoId { get; set; }
    public string Asunto { get; set; }
    public EstadoOrdenTrabajo Estado { get; set; }
    public bool Cancelada { get; set; }
    public DateTime? Fecha { get; set; }
    public int Interacciones { get; set; }
}

public class Cliente360CorreoDTO
{
    public Guid CorreoId { get; set; }
    public string Asunto { get; set; }
    /// <summary>
    /// Fecha_envio and Estado_Mensajes keep their underscore names, which matters to any serializer
    /// that binds by property name.
    /// </summary>
    public DateTime? Fecha_envio { get; set; }
    public string Estado_Mensajes { get; set; }
}

public class Cliente360OportunidadDTO
{
    public Guid OportunidadId { get; set; }
    public string Nombre { get; set; }
    public EtapaOportunidad Etapa { get; set; }
    public decimal ValorEstimado { get; set; }
    /// <summary>
    /// Plain int with no range enforced here.
    /// </summary>
    public int Probabilidad { get; set; }
    public DateTime? FechaCierreEstimada { get; set; }
}

public class CambiarPropietarioClienteDTO
{
    public Guid ClienteId { get; set; }
    /// <summary>
    /// Nullable, so the request may carry no owner.
    /// </summary>
    public string? PropietarioUserId { get; set; }
}
