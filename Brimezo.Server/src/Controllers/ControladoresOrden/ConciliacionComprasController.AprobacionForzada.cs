/*
 * Handles an admin-only POST that validates a manual reconciliation difference. Inside one
 * transaction it then loads the company's purchase order, finds or creates its reconciliation
 * record and adds the difference as already approved. It marks both the record and the order as
 * financially approved and logs the change. Validation runs before any database work, so a
 * rejected request writes nothing, and every lookup is limited to the session's company.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Brimezo.Server.Services;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden
{
    [ApiController]
    [Route("api/compras/conciliacion")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public partial class ConciliacionComprasController : ControllerBase
    {
        [HttpPost("{ordenId}/aprobar")]
        public async Task<ActionResult<Guid>> Aprobar(Guid ordenId, [FromBody] AprobarConciliacionCompraDTO dto)
        {
            if (dto == null)
                return BadRequest("La solicitud es inválida.");

            // ProductoId is nullable here: a null value passes this check, and only an empty Guid
            // is refused.
            if (dto.ProductoId == Guid.Empty)
                return BadRequest("Debe seleccionar un producto.");

            // Errors are gathered instead of returned one by one, so a blank comment with expected
            // and real quantities both 10 yields two messages joined by newlines.
            List<string> errores = new();

            if (string.IsNullOrWhiteSpace(dto.Comentario))
                errores.Add("Debe escribir un comentario de aprobación.");

            // Quantities must both be positive and must differ from each other.
            if (dto.Tipo == TipoDiferenciaConciliacionCompra.DiferenciaCantidad)
            {
                if (dto.CantidadEsperada <= 0)
                    errores.Add("La cantidad esperada debe ser mayor que cero.");

                if (dto.CantidadReal <= 0)
                    errores.Add("La cantidad real debe ser mayor que cero.");

                if (dto.CantidadEsperada == dto.CantidadReal)
                    errores.Add("No existe ninguna diferencia de cantidad.");
            }
            else if (dto.Tipo == TipoDiferenciaConciliacionCompra.DiferenciaMonto)
            {
                // Amounts may be zero but not negative, and they must still differ.
                if (dto.MontoEsperado < 0)
                    errores.Add("El monto esperado no puede ser negativo.");

                if (dto.MontoReal < 0)
                    errores.Add("El monto real no puede ser negativo.");

                if (dto.MontoEsperado == dto.MontoReal)
                    errores.Add("No existe ninguna diferencia monetaria.");
            }
            else if (dto.Tipo == TipoDiferenciaConciliacionCompra.ProductoSinCandidato)
            {
            }
            else
            {
                // Reached by any enum value other than the three handled ones.
                // ProductoSinCandidato skips the numeric checks and needs only the comment.
                errores.Add("Tipo de diferencia inválido.");
            }

            if (errores.Count > 0)
                return BadRequest(string.Join("\n", errores));

            var sesion = ObtenerSesion();

            return await WithTransactionAsync<Guid>(async tx =>
            {
                // A missing order for this company ends the request with NotFound before anything
                // is added to the context.
                Orden? orden = await CargarOrdenCompra(ordenId, sesion.EmpresaId, true);
                if (orden == null)
                    return NotFound();

                // Only a supplied product is checked against the company. A null product skips the
                // check and is stored as null on the difference.
                if (dto.ProductoId.HasValue)
                {
                    bool productoExiste = await context.Productos.AnyAsync(x => x.ProductoId == dto.ProductoId && x.InquilinoId == sesion.EmpresaId);
                    if (!productoExiste)
                        return BadRequest("El producto no pertenece a esta empresa.");
                }

                //1) Buscar o crear la conciliación financiera real.
                ConciliacionCompra? conciliacion = await context.ConciliacionesCompra.FirstOrDefaultAsync(x => x.OrdenId == ordenId && x.InquilinoId == sesion.EmpresaId);

                // A new record copies the company's current tolerances. It is added to the context
                // so it is inserted in the same save as the difference that references its Id.
                if (conciliacion == null)
                {
                    ConfiguracionConciliacionCompra config = await ObtenerConfiguracionEntidad(sesion.EmpresaId);
                    conciliacion = new ConciliacionCompra
                    {
                        ConciliacionCompraId = Guid.NewGuid(),
                        InquilinoId = sesion.EmpresaId,
                        OrdenId = ordenId,
                        ToleranciaCantidad = config.ToleranciaCantidad,
                        ToleranciaMonto = config.ToleranciaMonto,
                        FechaCalculo = DateTime.Now
                    };
                    context.ConciliacionesCompra.Add(conciliacion);
                }

                //2) Agregar la diferencia manual.
                DiferenciaConciliacionCompra ajuste = new DiferenciaConciliacionCompra
                {
                    DiferenciaConciliacionCompraId = Guid.NewGuid(),
                    InquilinoId = sesion.EmpresaId,
                    ConciliacionCompraId = conciliacion.ConciliacionCompraId,
                    ProductoId = dto.ProductoId,
                    Clave = $"manual:{Guid.NewGuid():N}",
                    Tipo = dto.Tipo, 
                    Estado = EstadoDecisionDiferencia.Aprobada, 
                    Descripcion = dto.Comentario.Trim(),
                    CantidadEsperada = dto.CantidadEsperada,
                    CantidadReal = dto.CantidadReal,
                    MontoEsperado = dto.MontoEsperado,
                    MontoReal = dto.MontoReal
                };
                // The key embeds a fresh 32-hex-digit Guid, so each approval adds its own
                // difference row instead of reusing an earlier one.
                context.DiferenciasConciliacionCompra.Add(ajuste);

                //3) Cambiar estado financiero a Aprobada.
                EstadoFinancieroCompra estadoAnterior = orden.EstadoFinancieroCompra;

                // The order's previous state was read before this overwrite, so the audit entry
                // records the actual transition.
                conciliacion.Estado = EstadoFinancieroCompra.Aprobada;
                orden.EstadoFinancieroCompra = EstadoFinancieroCompra.Aprobada;

                //4) Registrar auditoría de aprobación forzada.
                AgregarAuditoria(sesion, ordenId, TipoAccionAuditoriaCompra.CambioEstadoFinanciero, estadoAnterior.ToString(), EstadoFinancieroCompra.Aprobada.ToString(), dto.Comentario.Trim(),
                    diferenciaId: ajuste.DiferenciaConciliacionCompraId);

                // Saving happens before the commit, and the caller receives the new difference's
                // Id.
                await context.SaveChangesAsync();
                await tx.CommitAsync();

                return ajuste.DiferenciaConciliacionCompraId;
            });
        }
    }
}
