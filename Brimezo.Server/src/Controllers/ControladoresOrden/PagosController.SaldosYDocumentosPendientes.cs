/*
 * Reports, for the signed-in user's company, what was invoiced and collected through each bank
 * account, and lists the documents still awaiting payment. Both endpoints first resolve the user
 * and their Inquilino, and every query afterwards is scoped by that InquilinoId. Balances are
 * computed in memory: payments are loaded once, and invoice XML is looked up once for all
 * accounts. The pending-documents list is gathered by ObtenerDocumentosPendientesInternoAsync,
 * then filtered, sorted and capped here.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.Configuraciones;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class PagosController : ControllerBase
{
    [HttpGet("saldos-por-cuenta")]
    public async Task<ActionResult<List<SaldoCuentaBancariasDTO>>> GetSaldosPorCuenta()
    {
        // A session whose claims resolve to no user gets 401 instead of a company error.
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
        }

        // The user is reloaded with Inquilino included so the company can be read; a user with no
        // company gets 400.
        var userActual = await context.Users
                                .Include(x => x.Inquilino)
                                .Where(x => x.Id == user.Id)
                                .FirstOrDefaultAsync();

        if (userActual?.Inquilino == null)
        {
            return BadRequest("Este usuario no pertenece a ninguna empresa");
        }

        var inquilinoId = userActual.Inquilino.InquilinoId;
        
        // Obtener todas las cuentas bancarias del inquilino
        var cuentas = await context.CuentasBancarias
            .AsNoTracking()
            .Where(c => c.InquilinoId == inquilinoId)
            .Include(c => c.Bancos)
            .ToListAsync();

        // Obtener todos los pagos relacionados con las cuentas bancarias del inquilino
        var pagos = await context.Pagos
            .AsNoTracking()
            .Where(p => p.CuentasBancariasId != null && p.Cliente.InquilinoId == inquilinoId)
            .Include(p => p.DetalledePagos)
                .ThenInclude(d => d.Orden)
            .Include(p => p.DetalledePagos)
                .ThenInclude(d => d.FacturaOrden)
            .ToListAsync();

        // Details that have an invoice are gathered across all accounts so their XML can be
        // fetched in one batch and reused for every account below.
        var detallesConFactura = pagos
            .SelectMany(p => p.DetalledePagos ?? new List<DetallePago>())
            .Where(d => d.FacturaOrden != null)
            .ToList();

        var xmlsPorFactura = BuscarXmlFacturas(detallesConFactura.Select(d => d.FacturaOrden!.FacturaId));

        // Calcular los saldos por cuenta bancaria
        var saldos = cuentas.Select(cuenta =>
        {
            // Accounts with no payments still appear, with both totals at zero.
            var pagosCuenta = pagos.Where(p => p.CuentasBancariasId == cuenta.CuentasBancariasId).ToList();
            
            // Only payments whose effect is Cobro count as collected; for example, details of 100
            // and 50 on one such payment give 150. Payments with other effects still feed the
            // invoiced total.
            var totalPagadoXmlIndividual = pagosCuenta
                .Where(p => p.EfectoDelPago == EfectoDelPago.debe)
                .Sum(p => p.DetalledePagos?.Sum(d => d.ImportePagado) ?? 0);

            // Only details whose Orden is accepted count. Grouping by document key counts a
            // document once per account even when it was paid in several details: two installments
            // of 500 on the same order form one group, whose total comes from its first detail. A
            // document paid through two accounts is counted in both.
            var totalFacturado = pagosCuenta
                .SelectMany(p => p.DetalledePagos ?? new List<DetallePago>())
                .Where(d => d.Orden != null && d.Orden.Aceptada)
                .GroupBy(ObtenerLlaveDocumento)
                .Sum(g => ObtenerTotalDocumento(g.First(), xmlsPorFactura));

            // A missing bank gives an empty BancoNombre.
            return new SaldoCuentaBancariasDTO
            {
                CuentasBancariasId = cuenta.CuentasBancariasId,
                Nombre = cuenta.Nombre,
                BancoNombre = cuenta.Bancos?.Nombre ?? string.Empty,
                TotalFacturado = totalFacturado,
                TotalCobrado = totalPagadoXmlIndividual
            };
        }).ToList();

        return saldos;
    }

    [HttpGet("documentos-pendientes")]
    public async Task<ActionResult<List<DocumentoPendientePagoDTO>>> GetDocumentosPendientes([FromQuery] Guid? clienteId = null, [FromQuery] string? buscar = null, [FromQuery] Guid? excludePagoId = null)
    {
        // The same user and company checks as the balance endpoint apply here.
        var user = await _userManager.GetUserAsync(HttpContext.User);
        if (user == null)
        {
            return Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo");
        }

        var userActual = await context.Users
                                .Include(x => x.Inquilino)
                                .Where(x => x.Id == user.Id)
                                .FirstOrDefaultAsync();

        if (userActual?.Inquilino == null)
        {
            return BadRequest("Este usuario no pertenece a ninguna empresa");
        }

        var inquilinoId = userActual.Inquilino.InquilinoId;
        var documentosPendientes = await ObtenerDocumentosPendientesInternoAsync(context, db, inquilinoId, clienteId, excludePagoId);

        // Aplicar filtro de búsqueda si existe
        if (!string.IsNullOrWhiteSpace(buscar))
        {
            // The trimmed text is matched as a case-insensitive substring against the order folio,
            // invoice folio, invoice id and client name; a match on any one keeps the document.
            var filtro = buscar.Trim();
            documentosPendientes = documentosPendientes
                .Where(x => x.FolioOrden.ToString().Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                           (x.FacturaFolio != null && x.FacturaFolio.Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                           (x.FacturaId != null && x.FacturaId.ToString().Contains(filtro, StringComparison.OrdinalIgnoreCase)) ||
                           (x.ClienteNombre != null && x.ClienteNombre.Contains(filtro, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        // The cap of 100 applies after the search, so a search can reach documents beyond the
        // first hundred. Null client names sort first.
        return documentosPendientes
            .OrderBy(x => x.ClienteNombre)
            .ThenBy(x => x.FolioOrden)
            .Take(100)
            .ToList();
    }
}
