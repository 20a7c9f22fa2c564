/*
 * Finds, for one date, the reference values whose validity range contains it and returns them in
 * one DTO. It runs three separate queries one after another on the same context, each taking the
 * first row with FechaInicio <= fecha <= FechaFin (both ends inclusive).
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using Hangfire.Dashboard;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Brimezo.Server.Services;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Sua;

namespace Brimezo.Server.Controllers.Sua;

public partial class SuaController : ControllerBase
{
    private async Task<ValoresVigentesDTO> ValoresEnFecha(DateTime fecha)
    {
        // With no range covering the date, this yields the default of Valor's type rather than
        // failing.
        var uma = await context.ValoresUma
            .Where(x => x.FechaInicio <= fecha && x.FechaFin >= fecha)
            .Select(x => x.Valor)
            .FirstOrDefaultAsync();

        // The anonymous projection gives null when no row matches, which the null checks below
        // turn into zeros.
        var salario = await context.SalariosMinimos
            .Where(x => x.FechaInicio <= fecha && x.FechaFin >= fecha)
            .Select(x => new { x.ZonaGeneral, x.ZonaFrontera })
            .FirstOrDefaultAsync();

        var infonavit = await context.ValoresInfonavit
            .Where(x => x.FechaInicio <= fecha && x.FechaFin >= fecha)
            .Select(x => x.Valor)
            .FirstOrDefaultAsync();

        // For example, a date with no salary row returns both minimum wages as 0.
        return new ValoresVigentesDTO
        {
            Fecha = fecha,
            Uma = uma,
            SalarioMinimoGeneral = salario?.ZonaGeneral ?? 0m,
            SalarioMinimoFrontera = salario?.ZonaFrontera ?? 0m,
            ValorInfonavit = infonavit
        };
    }
}
