/*
 * Returns monthly payment totals for the signed-in user's Inquilino. It resolves the user, then
 * reloads them with their Inquilino. It builds a no-tracking query over dated Pagos whose client
 * belongs to that Inquilino, optionally narrowed by client and year. It then groups by year and
 * month in one database query, newest month first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Inventario;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        // GET /api/Pagos/resumen-mensual?clienteId={guid?}&year={int?}
        [HttpGet("resumen-mensual")]
        public async Task<ActionResult<List<PagosMensualesDTO>>> GetPagosMensuales(
    Guid? clienteId = null,
    int? year = null)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user == null)
                return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");

            // The user is reloaded with Include so the Inquilino navigation is populated; without
            // it the tenant check below would always fail.
            var currentUser = await this.context.Users
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync(x => x.Id == user.Id);

            if (currentUser?.Inquilino == null)
                return BadRequest("Este usuario no pertenece a ninguna empresa");

            var inquilinoId = currentUser.Inquilino.InquilinoId;
            // Only payments with a FechaPago are kept, so the later FechaPago.Value reads in the
            // year filter and grouping always have a date.
            var query = context.Pagos.AsNoTracking()
                .Where(p => p.FechaPago.HasValue)
                .Where(p => p.Cliente.InquilinoId == inquilinoId);

            if (clienteId.HasValue)
                query = query.Where(p => p.ClienteId == clienteId.Value);

            if (year.HasValue)
                query = query.Where(p => p.FechaPago.Value.Year == year.Value);

            // Each payment is reduced to its year, month and the sum of its detail ImportePagado
            // values before grouping, so PaymentCount counts payments, not detail rows. For
            // example, two March 2024 payments with details 100+50 and 30 give TotalAmount 180 and
            // PaymentCount 2.
            var aggregated = await query
                .Select(p => new
                {
                    Year = p.FechaPago!.Value.Year,
                    Month = p.FechaPago!.Value.Month,
                    Total = p.DetalledePagos.Sum(d => d.ImportePagado)
                })
                .GroupBy(x => new { x.Year, x.Month })
                .Select(g => new PagosMensualesDTO
                {
                    Year = g.Key.Year,
                    Month = g.Key.Month,
                    TotalAmount = g.Sum(x => x.Total),
                    PaymentCount = g.Count()
                })
                .OrderByDescending(x => x.Year)
                .ThenByDescending(x => x.Month)
                .ToListAsync();

            // When nothing matches, this is an empty list with a success status, not NotFound.
            return aggregated;
        }
    }
}
