/*
 * Builds a customer's outstanding-balance report through a fixed chain of calls.
 * ConstruirReporteAdeudo resolves the signed-in user's current company and hands off to
 * ConstruirReporteAdeudoInternoAsync. That method picks the companies to scan, finds the matching
 * customer records in each, and calls ObtenerDocumentosAdeudoEmpresa once per company.
 * ObtenerDocumentosAdeudoEmpresa gathers accepted, uncancelled orders (one row per linked income
 * invoice) and service contracts, keeping only those with a positive pending amount. No state is
 * shared between calls; the EF and Mongo contexts are passed through as parameters.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Driver;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI4;
using Brimezo.Shared.Models.ClienteModel;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Ordenes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class PagosController : ControllerBase
    {
        /// <summary>
        /// Always returns exactly one non-null member: the report on success, or the HTTP error
        /// result when the session, the company or the customer check fails.
        /// </summary>
        private async Task<(ReporteAdeudoClienteDTO? reporte, ActionResult? error)> ConstruirReporteAdeudo(
            Guid clienteId,
            bool todasLasEmpresas,
            int? dias)
        {
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if (user is null)
            {
                return (null, Unauthorized("Sesión inválida, favor de iniciar sesión de nuevo"));
            }

            // Reloads the user with Include so that Inquilino is populated for the membership
            // check below.
            var applicationUser = await context.Users
                .Where(x => x.Id == user.Id)
                .Include(x => x.Inquilino)
                .FirstOrDefaultAsync();

            if (applicationUser?.Inquilino is null)
            {
                return (null, BadRequest("Este usuario no pertenece a ninguna empresa"));
            }

            var reporte = await ConstruirReporteAdeudoInternoAsync(
                context,
                db,
                user.Id,
                applicationUser.Inquilino.InquilinoId,
                clienteId,
                todasLasEmpresas,
                dias);

            // The internal builder returns null only when the customer is not found under the
            // current company.
            if (reporte is null)
            {
                return (null, BadRequest("El cliente seleccionado no pertenece a la empresa actual"));
            }

            return (reporte, null);
        }

        internal static async Task<ReporteAdeudoClienteDTO?> ConstruirReporteAdeudoInternoAsync(
            ApplicationDbContext context,
            MongoDbContext db,
            string userId,
            Guid inquilinoActualId,
            Guid clienteId,
            bool todasLasEmpresas,
            int? dias)
        {
            // Zero, negative or null days mean no date filter. For example, dias = 30 sets the
            // cutoff to local midnight 30 days before today, and documents dated on or after it
            // are kept.
            int? diasFiltro = dias is > 0 ? dias : null;
            DateTime? fechaCorte = diasFiltro.HasValue
                ? DateTime.Now.Date.AddDays(-diasFiltro.Value)
                : null;

            // The customer must belong to the current company. Its tax ID and names then serve as
            // the template for matching customers in the other companies.
            var clienteBase = await context.Clientes
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ClienteId == clienteId && x.InquilinoId == inquilinoActualId);

            if (clienteBase is null)
            {
                return null;
            }

            // The current company always comes first, so it leads the report. Others are only
            // added when requested and when TablaUsuarioEmpresasExiste returns true. Distinct plus
            // the exclusion of the current ID keep each company listed once.
            var inquilinoIds = new List<Guid> { inquilinoActualId };
            if (todasLasEmpresas && TablaUsuarioEmpresasExiste(context))
            {
                var empresasUsuario = await context.UsuarioEmpresas
                    .AsNoTracking()
                    .Where(x => x.UserId == userId && x.Activo)
                    .Select(x => x.InquilinoId)
                    .Distinct()
                    .ToListAsync();

                inquilinoIds.AddRange(empresasUsuario.Where(x => x != inquilinoActualId));
            }

            // Companies without a row here are shown as "Empresa sin nombre" in the loop below.
            var empresasPorId = await context.Inquilinos
                .AsNoTracking()
                .Where(x => inquilinoIds.Contains(x.InquilinoId))
                .ToDictionaryAsync(x => x.InquilinoId, x => x.TituloEmpresa);

            // Normalized once before the loop so every company is compared against the same keys.
            var rfcCliente = NormalizarRfc(clienteBase.Rfc);
            var nombreCliente = NormalizarNombre(clienteBase.Nombre);
            var razonSocialCliente = NormalizarNombre(clienteBase.Razon_social);

            var reporte = new ReporteAdeudoClienteDTO
            {
                ClienteNombre = clienteBase.Nombre,
                ClienteRfc = clienteBase.Rfc,
                FechaGeneracion = DateTime.Now,
                IncluyeTodasLasEmpresas = todasLasEmpresas,
                DiasFiltro = diasFiltro
            };

            // Every selected company gets an entry, even one without matches, which carries an
            // explanatory message instead of documents.
            foreach (var inquilinoId in inquilinoIds)
            {
                var empresaDto = new ReporteAdeudoEmpresaDTO
                {
                    InquilinoId = inquilinoId,
                    Empresa = empresasPorId.TryGetValue(inquilinoId, out var titulo) ? titulo : "Empresa sin nombre"
                };
                reporte.Empresas.Add(empresaDto);

                // All of the company's customers are loaded into memory because the match below
                // calls NormalizarRfc and NormalizarNombre on each record.
                var clientesEmpresa = await context.Clientes
                    .AsNoTracking()
                    .Where(x => x.InquilinoId == inquilinoId)
                    .ToListAsync();

                // A record matches on the same ID, on the same normalized tax ID (unless blank or
                // flagged by EsRfcGenerico), or on an equal normalized name or business name. The
                // length checks stop blank values from matching each other.
                var clientesCoincidentes = clientesEmpresa.Where(x =>
                    x.ClienteId == clienteBase.ClienteId ||
                    (rfcCliente.Length > 0 && !EsRfcGenerico(rfcCliente) && NormalizarRfc(x.Rfc) == rfcCliente) ||
                    (nombreCliente.Length > 0 && NormalizarNombre(x.Nombre) == nombreCliente) ||
                    (razonSocialCliente.Length > 0 && NormalizarNombre(x.Razon_social) == razonSocialCliente))
                .ToList();

                if (!clientesCoincidentes.Any())
                {
                    empresaDto.Mensaje = "No se encontró un cliente con el mismo RFC o nombre en esta empresa";
                    continue;
                }

                // Only the first match supplies the displayed name and tax ID, but the documents
                // of every matching record are collected.
                var clienteEmpresa = clientesCoincidentes.First();
                empresaDto.ClienteNombre = clienteEmpresa.Nombre;
                empresaDto.ClienteRfc = clienteEmpresa.Rfc;
                empresaDto.Documentos = await ObtenerDocumentosAdeudoEmpresa(
                    context,
                    db,
                    inquilinoId,
                    clientesCoincidentes.Select(x => x.ClienteId).ToList(),
                    fechaCorte);
            }

            return reporte;
        }

        private static async Task<List<ReporteAdeudoDocumentoDTO>> ObtenerDocumentosAdeudoEmpresa(
            ApplicationDbContext context,
            MongoDbContext db,
            Guid inquilinoId,
            List<Guid> clienteIds,
            DateTime? fechaCorte)
        {
            var documentos = new List<ReporteAdeudoDocumentoDTO>();

            var ordenesQuery = context.Ordenes
                .AsNoTracking()
                .Include(x => x.Cliente)
                .Include(x => x.Carrito)
                .ThenInclude(x => x.Articulos)
                .Include(x => x.ListaDePagos)
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x => clienteIds.Contains(x.ClienteId))
                .Where(x => x.Aceptada == true)
                .Where(x => x.Cancelada == false);

            if (fechaCorte.HasValue)
            {
                // An order's date falls back from order date to quote date to creation date. The
                // same chain is used for the displayed date.
                ordenesQuery = ordenesQuery.Where(x => (x.FechaOrden ?? x.FechaCotizacion ?? x.FechaCreacion) >= fechaCorte.Value);
            }

            var ordenes = await ordenesQuery.ToListAsync();
            var ordenIds = ordenes.Select(x => x.OrdenId).ToList();

            // Invoice links for all orders are fetched in one query and then grouped per order in
            // memory.
            var relacionesFactura = await context.FacturaOrden
                .AsNoTracking()
                .Where(x => ordenIds.Contains(x.OrdenId))
                .ToListAsync();

            // Looks up the invoice records in Mongo by FacturaId. The result is keyed by
            // FacturaId, as the lookup below relies on.
            var comprobantes = BuscarXmlFacturas(db, relacionesFactura.Select(x => x.FacturaId));
            var facturasPorOrden = relacionesFactura
                .GroupBy(x => x.OrdenId)
                .ToDictionary(x => x.Key, x => x.ToList());

            foreach (var orden in ordenes)
            {
                // relacionesOrden stays null when the order has no invoice link.
                // FiltrarRelacionesIngreso receives it either way.
                facturasPorOrden.TryGetValue(orden.OrdenId, out var relacionesOrden);
                relacionesOrden = FiltrarRelacionesIngreso(relacionesOrden, comprobantes);

                var fecha = orden.FechaOrden ?? orden.FechaCotizacion ?? orden.FechaCreacion;
                if (relacionesOrden.Any())
                {
                    foreach (var documentoFactura in relacionesOrden)
                    {
                        comprobantes.TryGetValue(documentoFactura.FacturaId, out var comprobante);
                        // The link count is passed so that each invoice row gets its share of the
                        // order. Amounts for a single order therefore depend on how many filtered
                        // links it has.
                        var documento = CrearDocumentoPendiente(orden, documentoFactura, relacionesOrden.Count, comprobante);
                        // Fully paid or overpaid slices are dropped.
                        if (documento.Pendiente <= 0) continue;

                        documentos.Add(CrearDocumentoAdeudo(orden, documento, fecha));
                    }
                }
                else
                {
                    // An order with no remaining invoice links is reported as a single document,
                    // with no invoice folio.
                    var documento = CrearDocumentoPendiente(orden, null, 0, null);
                    if (documento.Pendiente <= 0) continue;

                    documentos.Add(CrearDocumentoAdeudo(orden, documento, fecha));
                }
            }

            var contratosQuery = context.OrdenParaContrato
                .AsNoTracking()
                .Include(x => x.CarritoContrato)
                .ThenInclude(x => x.Parcialidades)
                .Include(x => x.ListaDePagos)
                .Where(x => x.InquilinoId == inquilinoId)
                .Where(x => clienteIds.Contains(x.ClienteId));

            if (fechaCorte.HasValue)
            {
                contratosQuery = contratosQuery.Where(x => x.FechaCreacion >= fechaCorte.Value);
            }

            var contratos = await contratosQuery.ToListAsync();
            foreach (var ordenContrato in contratos)
            {
                // A contract without a cart counts as total 0, so it is always skipped as having
                // nothing pending.
                var totalRequerido = ordenContrato.CarritoContrato?.Total ?? 0;
                // Payments are summed only when their OrdenParaContratoId equals this contract's.
                // Example: total 1000 with payments 400 and 300 leaves 300 pending, and the
                // contract is listed.
                var pagado = (ordenContrato.ListaDePagos ?? new List<DetallePago>())
                    .Where(d => d.OrdenParaContratoId == ordenContrato.OrdenParaContratoId)
                    .Sum(d => d.ImportePagado);

                var pendiente = totalRequerido - pagado;
                if (pendiente <= 0) continue;

                documentos.Add(new ReporteAdeudoDocumentoDTO
                {
                    DocumentoId = ordenContrato.OrdenParaContratoId,
                    Tipo = "Contrato",
                    Folio = ordenContrato.FolioOrdenParaContrato.ToString(),
                    Fecha = ordenContrato.FechaCreacion,
                    Total = totalRequerido,
                    Pagado = pagado,
                    Pendiente = pendiente
                });
            }

            // Orders and contracts are merged in date order. Documents with a null date sort
            // first.
            return documentos
                .OrderBy(x => x.Fecha)
                .ToList();
        }

        /// <summary>
        /// Maps an order's pending slice to a report row. Every row for the same order shares the
        /// order ID and folio and differs by invoice folio and amounts.
        /// </summary>
        private static ReporteAdeudoDocumentoDTO CrearDocumentoAdeudo(Orden orden, DocumentoPendientePagoDTO documento, DateTime? fecha)
        {
            return new ReporteAdeudoDocumentoDTO
            {
                DocumentoId = orden.OrdenId,
                Tipo = "Orden",
                Folio = orden.FolioOrden.ToString(),
                FacturaFolio = documento.FacturaFolio,
                Fecha = fecha,
                Total = documento.Total,
                Pagado = documento.Pagado,
                Pendiente = documento.Pendiente
            };
        }

        /// <summary>
        /// Trims the name, collapses runs of spaces and upper-cases it invariantly, so "  juan
        /// pérez " becomes "JUAN PÉREZ". Only spaces are collapsed; tabs are kept. Null or blank
        /// input yields an empty string, which the match treats as "no name".
        /// </summary>
        private static string NormalizarNombre(string nombre)
        {
            return string.IsNullOrWhiteSpace(nombre)
                ? string.Empty
                : string.Join(" ", nombre.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
        }
    }
}
