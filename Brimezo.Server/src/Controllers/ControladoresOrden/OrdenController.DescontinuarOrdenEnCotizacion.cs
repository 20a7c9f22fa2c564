/*
 * Reverts a tenant's sales quotation by withdrawing its active quotation PDF and undoing the
 * impact of every order line. The endpoint first resolves the user and tenant, then runs all reads
 * and writes inside a serializable transaction through `TransaccionResiliente`. Accounting sync
 * runs only after that transaction returns and only when it reached the save. The action result
 * built inside the transaction is the response.
 */
using AutoMapper;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.FileProviders;
using Brimezo.Server.Contexts;
using Brimezo.Server.Dtos.ControllerDtos;
using Brimezo.Server.Helpers;
using Brimezo.Server.Models;
using Brimezo.Server.Services.Abstract;
using Brimezo.Server.Services.Class;
using Brimezo.Shared.DTOs;
namespace Brimezo.Server.Controllers.ControladoresOrden
{
    public partial class OrdenController : Controller
    {
        [HttpPost("descontinuarOrdenEnCotizacion")]
        public async Task<ActionResult> DescontinuarOrdenEnCotizaciones([FromBody] RegresarACotizacionDTO dto){
            var user = await _userManager.GetUserAsync(HttpContext.User);
            if(user == null){
                return BadRequest("Sesión inválida, favor de iniciar sesión de nuevo");
            }
            // Reloads the user with `Inquilino`, because the tenant id scopes the order query and
            // the accounting sync.
            var usercontodo = context.Users.Where(x=>x.Id == user.Id).Include(x => x.Inquilino).FirstOrDefault();
            if(usercontodo?.Inquilino == null){
                return BadRequest("Este usuario no pertenece a ninguna Empresa");
            }

            // Set only on the success path inside the transaction, so a NotFound or BadRequest
            // return leaves it null and skips the sync.
            Guid? ordenASincronizar = null;
            var result = await TransaccionResiliente.EjecutarAsync(context, System.Data.IsolationLevel.Serializable, async transaction =>
            {
                // The tenant filter makes another company's order id return NotFound; the details
                // are included for the undo loop below.
                var orden = await context.COT001_Ordenes
                    .Include(x => x.COT003_OrdenDetalle)
                    .SingleOrDefaultAsync(x => x.IdOrden == dto.IdOrdenPedido && x.InquilinoId == usercontodo.Inquilino.InquilinoId);
                if (orden == null)
                    return NotFound($"La cotización {dto.IdOrdenPedido} no existe.");

                if (orden.Estatus != EstatusOrdenConstants.Cotizacion)
                    return BadRequest(
                        $"No se puede descatalogar: la orden ya avanzó a '{orden.Estatus}'. " +
                        $"Solo las cotizaciones en estatus '{EstatusOrdenConstants.Cotizacion}' pueden revertirse.");

                // Only a quotation file with `Estatus` 1 qualifies; if several match, the first
                // one is taken.
                var archivo = await context.COT101_Archivos
                    .FirstOrDefaultAsync(
                        x => x.IdOrden == orden.IdOrden &&
                             x.TipoArchivo == TipoArchivoConstants.Cotizacion &&
                             x.Estatus == 1);
                if (archivo == null)
                    return NotFound(
                        $"La cotización {dto.IdOrdenPedido} no tiene un archivo PDF registrado para retirar.");

                await _fileStorage.EliminarAsync(FileStorage.NormalizarRuta(archivo.RutaPdf));
                context.COT101_Archivos.Remove(archivo);
                foreach(var detalle in orden.COT003_OrdenDetalle)
                {
                    // Temporary service rows whose parent is this detail are undone before the
                    // detail itself.
                    var serviciosConsumidos = await context.COT004_OrdenDetalleTemporales.Where(x => x.OrdenDetallePadreId == detalle.IdDetalle).ToListAsync();
                    foreach(var item in serviciosConsumidos)
                        await _ordenService.DeshacerImpactoDetalleAsync(orden, item, premium: false, context);

                    await _ordenService.DeshacerImpactoDetalleAsync(orden, detalle, premium: false, context);
                    // Marks the detail as modified, so the save below writes all of its
                    // properties.
                    context.Entry(detalle).State = EntityState.Modified;
                }

                await context.SaveChangesAsync();
                ordenASincronizar = orden.IdOrden;
                return Ok();
            });

            // Runs outside the transaction, once its changes are committed.
            if (ordenASincronizar.HasValue)
                await SincronizarOrdenContabilidad(usercontodo.Inquilino.InquilinoId, ordenASincronizar.Value);

            return result;
        }
    }
}
