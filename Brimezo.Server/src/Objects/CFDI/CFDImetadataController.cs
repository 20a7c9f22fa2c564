/*
 * Serves admin-only, bearer-authenticated paged listings of invoice metadata. Get starts from the
 * whole table and narrows it step by step: date range, document types, issuer and receiver tax
 * IDs, cached tax-authority status, then an optional free-text search across the display columns.
 * It then sorts, counts the filtered rows and fetches one page with Skip and Take. Each filter
 * only composes the IQueryable, so nothing reaches the database until the count and the page
 * query. Both of those run against the same filtered, sorted query.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.DTOs;
using Microsoft.AspNetCore.Identity;

namespace Brimezo.Server.Objects.CFDI
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CFDImetadataController : ControllerBase
    {
        /// <summary>
        /// Database context set by the constructor; every query in Get is built on it.
        /// </summary>
        readonly ApplicationDbContext context;
        private readonly UserManager<ApplicationUser> _userManager;

        public CFDImetadataController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
        {
            this.context = context;
            _userManager = userManager;
        }

        [HttpGet]
        public async Task<ActionResult<PaginadorGenerico<CFDImetadata>>> Get(
            bool filtro = false,
            string buscar = null,
            int pagina = 1,
            string orden = "FechaEmision",
            string tipo_orden = "desc",
            int registros_por_pagina = 10,
            DateTime? fechaDesde = null,
            DateTime? fechaHasta = null,
            string tipos = null,
            string rfcEmisor = null,
            string rfcReceptor = null,
            string estado = "todos")
        {
            IQueryable<CFDImetadata> queryable = context.CFDImetadata;

            // Filtrar por rango de fechas si se especifica
            if (fechaDesde.HasValue)
            {
                // The lower bound compares the full timestamp, so a value with a time part
                // excludes earlier records of that same day.
                queryable = queryable.Where(m => m.FechaEmision >= fechaDesde.Value);
            }
            if (fechaHasta.HasValue)
            {
                // Moves the upper bound to the last tick of the given day and ignores its time
                // part. Any time on a day becomes that day at 23:59:59.9999999, so records issued
                // late on the last day are still included.
                var fechaHastaFin = fechaHasta.Value.Date.AddDays(1).AddTicks(-1);
                queryable = queryable.Where(m => m.FechaEmision <= fechaHastaFin);
            }

            // Filtrar por tipo exacto (separado por coma). Acepta P, E o ambos.
            if (!string.IsNullOrWhiteSpace(tipos))
            {
                // Splits, trims and upper-cases the list and drops blanks: "p, e" gives ["P",
                // "E"], while "," gives an empty list and therefore no filter.
                var tipoSet = tipos
                    .Split(',')
                    .Select(t => t.Trim().ToUpperInvariant())
                    .Where(t => t.Length > 0)
                    .ToList();
                if (tipoSet.Count > 0)
                {
                    // Matches without regard to case by upper-casing the stored type inside the
                    // translated query.
                    queryable = queryable.Where(m => tipoSet.Contains(m.TipoDeComprobante.ToUpper()));
                }
            }

            // Filtrar por emisor o receptor específico
            if (!string.IsNullOrWhiteSpace(rfcEmisor))
            {
                // Exact match on the tax ID, unlike the free-text search below, which matches
                // substrings.
                queryable = queryable.Where(m => m.RFCEmisor == rfcEmisor);
            }
            if (!string.IsNullOrWhiteSpace(rfcReceptor))
            {
                queryable = queryable.Where(m => m.RFCReceptor == rfcReceptor);
            }

            // Estado: "todos" → sin filtro. "vigente" → no cancelados. "cancelada" → Cancelada
            // (la cancelación y la consulta de estado al SAT la marcan).
            if (!string.IsNullOrWhiteSpace(estado) && !estado.Equals("todos", StringComparison.OrdinalIgnoreCase))
            {
                if (estado.Equals("vigente", StringComparison.OrdinalIgnoreCase))
                    queryable = queryable.Where(m => !m.Cancelada);
                else if (estado.Equals("cancelada", StringComparison.OrdinalIgnoreCase))
                    queryable = queryable.Where(m => m.Cancelada);
            }

            // The search term is ignored unless filtro is true.
            if (filtro && buscar != null)
            {
                // A row matches when buscar appears as a substring of any listed column, combined
                // with OR; DimNumPlazos is converted to text first. For the exchange rate column
                // only, commas become dots and dollar signs are removed, so "$19,5" is searched as
                // "19.5".
                queryable = queryable.Where(m => m.DimFechaEmision.Contains(buscar)
                || m.DimFormaPago.Contains(buscar)
                || m.DimMetodoPago.Contains(buscar)
                || m.DimNumPlazos.ToString().Contains(buscar)
                || m.DimTotal.Contains(buscar)
                || m.DimMoneda.Contains(buscar)
                || m.DimTipoCambio.Contains(buscar.Replace(",", ".").Replace("$", ""))
                || m.DimExportacion.Contains(buscar)
                || m.DimUsuario.Contains(buscar)
                || m.DimSerie.Contains(buscar)
                || m.DimFolio.Contains(buscar)
                || m.RFCEmisor.Contains(buscar)
                || m.Emisor_DimNombre.Contains(buscar)
                || m.Emisor_RegimenFiscal.Contains(buscar)
                || m.Expedicion_DimCodigoPostal.Contains(buscar)
                || m.RFCReceptor.Contains(buscar)
                || m.Receptor_DimNombre.Contains(buscar)
                || m.Receptor_DomicilioFiscal.Contains(buscar)
                || m.Receptor_RegimenFiscal.Contains(buscar)
                || m.DimUsoCFDI.Contains(buscar)
                || m.DimTipoDeComprobante.Contains(buscar)
                || m.DimTipoCFDI.Contains(buscar));
            }

            // Ordenar
            if (!string.IsNullOrWhiteSpace(orden) && !string.IsNullOrWhiteSpace(tipo_orden))
            {
                // Any tipo_orden other than "asc", in any letter case, sorts descending.
                bool asc = string.Equals(tipo_orden, "asc", StringComparison.OrdinalIgnoreCase);
                // orden must match a case label exactly; an unknown column falls to the default
                // arm and leaves the query with no ordering.
                queryable = orden switch
                {
                    "Serie" => asc ? queryable.OrderBy(m => m.Serie) : queryable.OrderByDescending(m => m.Serie),
                    "Folio" => asc ? queryable.OrderBy(m => m.Folio) : queryable.OrderByDescending(m => m.Folio),
                    "FechaEmision" => asc ? queryable.OrderBy(m => m.FechaEmision) : queryable.OrderByDescending(m => m.FechaEmision),
                    "FormaPago" => asc ? queryable.OrderBy(m => m.FormaPago) : queryable.OrderByDescending(m => m.FormaPago),
                    "MetodoPago" => asc ? queryable.OrderBy(m => m.MetodoPago) : queryable.OrderByDescending(m => m.MetodoPago),
                    "Total" => asc ? queryable.OrderBy(m => m.Total) : queryable.OrderByDescending(m => m.Total),
                    "Moneda" => asc ? queryable.OrderBy(m => m.Moneda) : queryable.OrderByDescending(m => m.Moneda),
                    "Emisor_Rfc" => asc ? queryable.OrderBy(m => m.RFCEmisor) : queryable.OrderByDescending(m => m.RFCEmisor),
                    "Emisor_Nombre" => asc ? queryable.OrderBy(m => m.Emisor_Nombre) : queryable.OrderByDescending(m => m.Emisor_Nombre),
                    "Receptor_Rfc" => asc ? queryable.OrderBy(m => m.RFCReceptor) : queryable.OrderByDescending(m => m.RFCReceptor),
                    "Receptor_Nombre" => asc ? queryable.OrderBy(m => m.Receptor_Nombre) : queryable.OrderByDescending(m => m.Receptor_Nombre),
                    _ => queryable
                };
            }

            // Counts after filtering but before paging, so the total covers all matching rows and
            // not just this page.
            int totalRegistros = await queryable.CountAsync();
            // Page numbers start at 1: pagina 3 with 10 per page skips 20 rows and takes the next
            // 10.
            var registros = await queryable
                .Skip((pagina - 1) * registros_por_pagina)
                .Take(registros_por_pagina)
                .ToListAsync();

            // TotalPaginas rounds up, so 25 matching rows at 10 per page give 3 pages. RegistrosPorPagina
            // carries the requested page size, not the number of rows returned, and the rows are
            // returned as they are.
            var response = new PaginadorGenerico<CFDImetadata>
            {
                TotalRegistros = totalRegistros,
                TotalPaginas = (int)Math.Ceiling(totalRegistros / (double)registros_por_pagina),
                PaginaActual = pagina,
                RegistrosPorPagina = registros_por_pagina,
                Resultado = registros
            };

            return Ok(response);
        }


    }
}
