/*
 * Exposes the expense endpoints under api/gastos to Bearer-authenticated callers in the admin
 * role. Every action passes a one-line lambda to Ejecutar, which resolves the caller's user id and
 * active company, calls the matching GastosService method with them, and turns the result or a
 * known failure into an HTTP response. Only actions that record who acted use the user id.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Server.Services.Gastos;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Gastos;

namespace Brimezo.Server.Controllers.Pendientes;

[ApiController]
[Route("api/gastos")]
[Authorize(AuthenticationSchemes="Bearer", Roles="admin")]
public class GastosController(GastosService gastos, ApplicationDbContext db, UserManager<ApplicationUser> users):ControllerBase
{
 /// <summary>
 /// Answers Unauthorized when the token has no user id or that user no longer exists, and Forbid
 /// when no company can be settled.
 /// </summary>
 private async Task<ActionResult<T>> Ejecutar<T>(Func<Guid,string,Task<T>> action)
 {
  string? userId=users.GetUserId(User);
  if(userId is null)return Unauthorized();
  var usuario=await db.Users.Include(x=>x.Inquilino).FirstOrDefaultAsync(x=>x.Id==userId);
  if(usuario is null)return Unauthorized();
  // The user's own tenant is the default company; a user with no tenant starts at Guid.Empty.
  Guid id=usuario.Inquilino?.InquilinoId??Guid.Empty;
  // An InquilinoId claim switches the company. It must parse as a Guid and be either the user's
  // own tenant or one linked to the user by an active UsuarioEmpresas row, otherwise the request
  // is forbidden.
  string? selected=User.FindFirst("InquilinoId")?.Value;
  if(selected is not null){
   if(!Guid.TryParse(selected,out Guid active))return Forbid();
   if(active!=id && !await db.UsuarioEmpresas.AnyAsync(x=>x.UserId==userId && x.InquilinoId==active && x.Activo))return Forbid();
   id=active;
  }
  // Reached when there is no claim and the user has no tenant.
  if(id==Guid.Empty)return Forbid();
  // DbUpdateConcurrencyException derives from DbUpdateException, so it must be caught first to get
  // its own 409 message. InvalidOperationException messages go back to the client as 400 text.
  try{return Ok(await action(id,userId));}
  catch(InvalidOperationException ex){return BadRequest(ex.Message);}
  catch(DbUpdateConcurrencyException){return Conflict("El gasto cambió. Actualiza la página antes de reintentar.");}
  catch(DbUpdateException){return Conflict("No se guardó el cambio. Puede existir la factura o el pago; actualiza y revisa antes de reintentar.");}
 }

 [HttpGet("catalogos")]public Task<ActionResult<GastosCatalogosDTO>> Catalogos()=>Ejecutar((t,_)=>gastos.Catalogos(t));
 [HttpGet("mes/{anio:int}/{mes:int}")]public Task<ActionResult<GastosMesDTO>> Mes(int anio,int mes)=>Ejecutar((t,_)=>gastos.ObtenerMesAsync(t,anio,mes));
 [HttpPost("servicios")]public Task<ActionResult<Guid>> Servicio(GastoServicioDTO dto)=>Ejecutar((t,_)=>gastos.GuardarServicio(t,dto));
 [HttpPost("facturas")]public Task<ActionResult<Guid>> Factura(GuardarGastoFacturaDTO dto)=>Ejecutar((t,u)=>gastos.RegistrarFactura(t,u,dto));
 [HttpGet("facturas/{id:guid}/{anio:int}/{mes:int}")]public Task<ActionResult<GastoFacturaDTO>> Detalle(Guid id,int anio,int mes)=>Ejecutar((t,_)=>gastos.Detalle(t,id,anio,mes));
 [HttpPost("facturas/{id:guid}/clasificacion")]public Task<ActionResult<Guid>> Clasificar(Guid id,GuardarGastoFacturaDTO dto)=>Ejecutar((t,_)=>gastos.Clasificar(t,id,dto));
 [HttpPost("facturas/{id:guid}/pagos")]public Task<ActionResult<Guid>> Pago(Guid id,GuardarGastoPagoDTO dto)=>Ejecutar((t,u)=>gastos.RegistrarPago(t,u,id,dto));
 [HttpPost("facturas/{id:guid}/pagos/{pago:guid}/clasificacion")]public Task<ActionResult<Guid>> ClasificarPago(Guid id,Guid pago,GuardarGastoPagoDTO dto)=>Ejecutar((t,_)=>gastos.ClasificarPago(t,id,pago,dto));
 [HttpPost("facturas/{id:guid}/anular")]public Task<ActionResult<Guid>> Anular(Guid id,GastoMotivoDTO dto)=>Ejecutar((t,u)=>gastos.AnularFactura(t,u,id,dto.Motivo));
 [HttpPost("facturas/{id:guid}/pagos/{pago:guid}/anular")]public Task<ActionResult<Guid>> AnularPago(Guid id,Guid pago,GastoMotivoDTO dto)=>Ejecutar((t,u)=>gastos.AnularPago(t,u,id,pago,dto.Motivo));
 /// <summary>
 /// Raises the body limit to 15 MiB (15,728,640 bytes), since the attached document arrives in the
 /// request body.
 /// </summary>
 [HttpPost("facturas/{id:guid}/documentos")][RequestSizeLimit(15*1024*1024)]
 public Task<ActionResult<Guid>> Adjuntar(Guid id,GastoDocumentoDTO dto)=>Ejecutar((t,_)=>gastos.Adjuntar(t,id,dto));
 [HttpGet("documentos/{id:guid}")]public Task<ActionResult<GastoDocumentoDTO>> Documento(Guid id)=>Ejecutar((t,_)=>gastos.Documento(t,id));
 [HttpPost("configuracion")]public Task<ActionResult<Guid>> Configurar(ConfiguracionGastos dto)=>Ejecutar((t,_)=>gastos.Configurar(t,dto));
 /// <summary>
 /// clave is read from the query string, as in Contabilizar, and passed through unchanged.
 /// </summary>
 [HttpGet("facturas/{id:guid}/poliza")]public Task<ActionResult<GastoPolizaDTO>> Vista(Guid id,[FromQuery]string clave)
 =>Ejecutar((t,_)=>gastos.VistaPoliza(t,id,clave));
 [HttpPost("facturas/{id:guid}/poliza")]public Task<ActionResult<Guid>> Contabilizar(Guid id,[FromQuery]string clave)=>Ejecutar((t,u)=>gastos.Contabilizar(t,u,id,clave));
 [HttpGet("nomina/{anio:int}/{mes:int}")]public Task<ActionResult<List<GastoNominaDTO>>> Nomina(int anio,int mes)=>Ejecutar((t,_)=>gastos.Nomina(t,anio,mes));
 [HttpPost("nomina/asignacion")]public Task<ActionResult<Guid>> NominaAsignacion(GastoNominaAsignacion dto)=>Ejecutar((t,_)=>gastos.GuardarNominaAsync(t,dto));
}
