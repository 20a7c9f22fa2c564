/*
 * Returns the bank catalogue to bearer-authenticated admins. Unlike branches, no tenant or user is
 * consulted, so every admin sees the same list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Microsoft.AspNetCore.Identity;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Server.Controllers.ControladoresCuentasBancarias;

[ApiController]
[Route("api/[controller]")]
[Authorize(AuthenticationSchemes = "Bearer", Roles = "admin")]
public class BancosController : ControllerBase
{
    private readonly ApplicationDbContext context;
    private readonly UserManager<ApplicationUser> _userManager;

    public BancosController(ApplicationDbContext context, UserManager<ApplicationUser> userManager)
    {
        this.context = context;
        _userManager = userManager;
    }
        
    [HttpGet]
    public async Task<ActionResult<List<Bancos>>> Get()
    {
        // Reads every row in one unpaged query, with no related data loaded.
        return await context.Bancos.ToListAsync();
    }
    
}   
