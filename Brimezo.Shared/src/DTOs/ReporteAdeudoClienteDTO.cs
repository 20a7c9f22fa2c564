/*
 * Builds a client's account statement across the companies (tenants) the user manages: the report
 * holds companies, each company holds documents, and the totals at both levels are computed on
 * read by summing the level below. Nothing is cached, so changing a document changes the report
 * totals the next time they are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimezo.Shared.DTOs
{
    // Reporte de estado de cuenta / facturas pendientes de un Cliente
    // a través de las empresas (Inquilinos) que el usuario administra.
    public class ReporteAdeudoClienteDTO
    {
        public string? ClienteNombre { get; set; }
        public string? ClienteRfc { get; set; }
        public DateTime FechaGeneracion { get; set; }
        public bool IncluyeTodasLasEmpresas { get; set; }
        public int? DiasFiltro { get; set; }  // null = sin filtro de antigüedad
        public List<ReporteAdeudoEmpresaDTO> Empresas { get; set; } = new();

        /// <summary>
        /// Sums the per-company totals, which sum their documents; with no companies the result is
        /// 0, and ?? 0m covers Empresas set to null. Two companies pending 300 and 200 give 500.
        /// </summary>
        public decimal TotalGeneral => Empresas?.Sum(x => x.TotalDocumentos) ?? 0m;
        public decimal TotalPagadoGeneral => Empresas?.Sum(x => x.TotalPagado) ?? 0m;
        public decimal TotalPendienteGeneral => Empresas?.Sum(x => x.TotalPendiente) ?? 0m;
    }

    // Un inquilino (empresa/emisor) dentro del reporte.
    public class ReporteAdeudoEmpresaDTO
    {
        public Guid InquilinoId { get; set; }
        public string? Empresa { get; set; }

        // Datos del Cliente para esta empresa
        public string? ClienteNombre { get; set; }
        public string? ClienteRfc { get; set; }

        public string? Mensaje { get; set; }

        public List<ReporteAdeudoDocumentoDTO> Documentos { get; set; } = new();

        /// <summary>
        /// Sums each document's stored Total, Pagado and Pendiente; Pendiente is read as stored,
        /// not recomputed as Total minus Pagado.
        /// </summary>
        public decimal TotalDocumentos => Documentos?.Sum(x => x.Total) ?? 0m;
        public decimal TotalPagado => Documentos?.Sum(x => x.Pagado) ?? 0m;
        public decimal TotalPendiente => Documentos?.Sum(x => x.Pendiente) ?? 0m;
    }

    // Un renglón del estado de cuenta/facturas.
    public class ReporteAdeudoDocumentoDTO
    {
        public Guid DocumentoId { get; set; }
        public string? Tipo { get; set; }
        public string? Folio { get; set; }
        public string? FacturaFolio { get; set; }
        public DateTime? Fecha { get; set; }
        public decimal Total { get; set; }
        public decimal Pagado { get; set; }
        public decimal Pendiente { get; set; }    // Total - Pagado
    }
}
