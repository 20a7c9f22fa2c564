/*
 * Serves admin-only monitoring data over HTTP: the connected users and the performance snapshot
 * come straight from injected services, while audit records and error logs are read through the
 * database context. Both list actions add only the filters that were supplied, sort newest first,
 * pass the whole filtered query to the pagination-header helper, and only then fetch one page.
 * Every action needs a Bearer token carrying the admin role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Helpers;
using Brimezo.Server.Helpers.Presencia;
using Brimezo.Server.Services.Observability;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.DTOs.Monitor;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models.Errores;

namespace Brimezo.Server.Controllers.Monitor
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class MonitorController : ControllerBase
    {
        private readonly ApplicationDbContext context;
        private readonly IServicioPresencia presencia;
        private readonly PerformanceMetrics performanceMetrics;

        public MonitorController(ApplicationDbContext context,
            IServicioPresencia presencia, PerformanceMetrics performanceMetrics)
        {
            this.context = context;
            this.presencia = presencia;
            this.performanceMetrics = performanceMetrics;
        }

        [HttpGet("conectados")]
        public ActionResult<List<UsuarioConectadoDTO>> Conectados()
        {
            return presencia.ObtenerConectados();
        }

        [HttpGet("rendimiento")]
        public ActionResult<RendimientoDTO> Rendimiento()
        {
            return performanceMetrics.Snapshot();
        }

        [HttpGet("auditoria")]
        public async Task<ActionResult<List<RegistroAuditoria>>> Auditoria(
            [FromQuery] PaginacionDTO paginacion,
            [FromQuery] string? userId = null,
            [FromQuery] string? entidad = null,
            [FromQuery] DateTime? desde = null,
            [FromQuery] DateTime? hasta = null)
        {
            var queryable = context.RegistrosAuditoria.AsQueryable();

            // A null or empty userId skips this filter, so omitting it returns the records of all
            // users.
            if (!string.IsNullOrEmpty(userId))
            {
                queryable = queryable.Where(x => x.UserId == userId);
            }
            if (!string.IsNullOrEmpty(entidad))
            {
                queryable = queryable.Where(x => x.Entidad == entidad);
            }
            // Both date bounds are inclusive; if desde is later than hasta, no row can match and
            // an empty page is returned.
            if (desde.HasValue)
            {
                queryable = queryable.Where(x => x.FechaHora >= desde.Value);
            }
            if (hasta.HasValue)
            {
                queryable = queryable.Where(x => x.FechaHora <= hasta.Value);
            }

            // Sorting before paging keeps the pages consistent: page 1 holds the newest records
            // and page 2 the next batch.
            queryable = queryable.OrderByDescending(x => x.FechaHora);

            // The helper is given the full filtered query, not just one page, along with the page
            // size.
            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }

        [HttpGet("excepciones")]
        public async Task<ActionResult<List<Logs>>> Excepciones(
            [FromQuery] PaginacionDTO paginacion,
            [FromQuery] string? userId = null)
        {
            var queryable = context.Logs.AsQueryable();

            if (!string.IsNullOrEmpty(userId))
            {
                queryable = queryable.Where(x => x.UserId == userId);
            }

            // Uses the same newest-first rule as the audit list, here keyed on TimeStamp.
            queryable = queryable.OrderByDescending(x => x.TimeStamp);

            await HttpContext.InsertarParametrosPaginacionEnRespuesta(queryable, paginacion.CantidadRegistros);
            return await queryable.Paginar(paginacion).ToListAsync();
        }
    }
}
