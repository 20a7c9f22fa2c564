using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models;
using Brimezo.Shared.Models.Ordenes;

namespace Brimezo.Server.Controllers.ControladoresOrden;

[ApiController]
[Route("api/compras/conciliacion")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public partial class ConciliacionComprasController : ControllerBase
{
}
