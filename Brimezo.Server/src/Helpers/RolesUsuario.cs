/*
 * Resolves the role names used at login, preferring company-specific role assignments and falling
 * back to the user's Identity roles.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Server.Helpers;

public static class RolesUsuario
{
    public static async Task<List<string>> ObtenerParaLoginAsync(
        ApplicationDbContext context,
        UserManager<ApplicationUser> userManager,
        ApplicationUser usuario,
        bool tablaUsuarioEmpresasExiste)
    {
        // If the user has any active assignment in any tenant, only assignments for the user's
        // current tenant are used, so the result can be empty.
        if (tablaUsuarioEmpresasExiste && await context.UsuarioEmpresas.AnyAsync(x => x.UserId == usuario.Id && x.Activo))
        {
            var rolesEmpresa = await context.UsuarioEmpresas
                .Where(x => x.UserId == usuario.Id && x.InquilinoId == usuario.Inquilino.InquilinoId && x.Activo)
                .Select(x => x.RoleId)
                .ToListAsync();

            return await ObtenerNombresAsync(context, rolesEmpresa);
        }

        var roles = await userManager.GetRolesAsync(usuario);
        return roles.ToList();
    }

    public static async Task<List<string>> ObtenerNombresAsync(ApplicationDbContext context, IEnumerable<string> roleIds)
    {
        var ids = roleIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
        if (ids.Count == 0)
        {
            return new List<string>();
        }

        // Each stored value may be a role id or a role name, so both are matched; blank and
        // duplicate values are dropped beforehand.
        return await context.Roles
            .Where(x => ids.Contains(x.Id) || ids.Contains(x.Name!))
            .Select(x => x.Name!)
            .Distinct()
            .ToListAsync();
    }
}
