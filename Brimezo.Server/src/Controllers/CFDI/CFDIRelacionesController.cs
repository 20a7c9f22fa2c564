/*
 * Exposes three read-only GET endpoints that hand the route GUID straight to the injected relation
 * service and wrap whatever it returns in a 200 OK, so every lookup and balance rule lives in that
 * service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Server.Objects.CFDI;
using Brimezo.Shared.Models.CFDI;

namespace Brimezo.Server.Controllers.CFDI
{
    [ApiController]
    [Route("api/cfdi/relaciones")]
    [Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
    public class CFDIRelacionesController : ControllerBase
    {
        private readonly ICFDIPagoRelacionService _service;
        public CFDIRelacionesController(ICFDIPagoRelacionService service) { _service = service; }

        /// <summary>
        /// The guid route constraint keeps a non-GUID segment from matching this route, so the
        /// action never receives a malformed id.
        /// </summary>
        [HttpGet("factura/{uuid:guid}")]
        public ActionResult<IReadOnlyList<CFDIPagoRelacion>> GetPagosForFactura(Guid uuid)
            => Ok(_service.GetPagosForFactura(uuid));

        [HttpGet("pago/{uuid:guid}")]
        public ActionResult<IReadOnlyList<CFDIPagoRelacion>> GetFacturasForPago(Guid uuid)
            => Ok(_service.GetFacturasForPago(uuid));

        [HttpGet("factura/{uuid:guid}/saldo")]
        public ActionResult<decimal> GetSaldoInsoluto(Guid uuid)
            => Ok(_service.GetSaldoInsoluto(uuid));
    }
}
