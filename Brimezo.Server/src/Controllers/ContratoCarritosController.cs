/*
 * Exposes an HTTP PUT at the absolute route api/ContratoCarritos that receives a contract cart
 * line.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class ContratoCarritosController : ControllerBase
    {
        [HttpPut("/api/ContratoCarritos")]
        public async Task<IActionResult> ModificarAsync(CarritoContrato contrato)
        {
            // Always answers 200 OK without reading, validating or storing the received cart line.
            return Ok();
        }
    }
}
