/*
 * Sets or clears an employee's employer registration within the current tenant after checking that
 * the registration belongs to the same tenant. It then optionally writes the daily integrated wage
 * onto the employee's linked Imss row. Both writes use ExecuteUpdateAsync, so each is sent to the
 * database at once without change tracking or SaveChanges.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Unicode;
using System.Threading.Tasks;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brimezo.Server.Services.Sua;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Nomina;
using Brimezo.Shared.Models.Sua;
using Hangfire;
using Brimezo.Shared.Models.Auditoria;

namespace Brimezo.Server.Controllers.Sua
{
    public partial class SuaController : ControllerBase
    {
        [HttpPost("empleados/asignar")]
        public async Task<ActionResult> AsignarRegistroPatronal(AsignarRegistroPatronalDTO dto)
        {
            // The tenant id returned here scopes every query and update below.
            var (inquilinoId, _) = await InquilinoActualAsync();

            // Only the id and ImssId are projected; ImssId is reused for the wage update.
            var emp = await context.Empleados
                .Where(x => x.EmpleadoId == dto.EmpleadoId && x.InquilinoId == inquilinoId)
                .Select(x => new { x.EmpleadoId, x.ImssId })
                .FirstOrDefaultAsync();

            if (emp == null)
                return NotFound("Empleado no encontrado");

            // When RegistroPatronalId is null the check is skipped, and the update below stores
            // null, removing the registration.
            if (dto.RegistroPatronalId.HasValue)
            {
                var valido = await context.RegistrosPatronales
                    .AnyAsync(x => x.RegistroPatronalId == dto.RegistroPatronalId && x.InquilinoId == inquilinoId);

                if (!valido)
                    return BadRequest("Registro patronal no válido");
            }

            await context.Empleados
                .Where(x => x.EmpleadoId == dto.EmpleadoId && x.InquilinoId == inquilinoId)
                .ExecuteUpdateAsync(s => s.SetProperty(e => e.RegistroPatronalId, dto.RegistroPatronalId));

            // If the employee has no Imss record, a supplied wage is ignored and the call still
            // returns 204.
            if (dto.SalarioDiarioIntegrado.HasValue && emp.ImssId.HasValue)
            {
                await context.Imss
                    .Where(i => i.ImssId == emp.ImssId.Value)
                    .ExecuteUpdateAsync(s => s.SetProperty(i => i.Salario_Integrado, dto.SalarioDiarioIntegrado.Value));
            }

            return NoContent();
        }
    }
}
