/*
 * Helpers for the payments controller that match normalized tax IDs against two fixed generic
 * values and query the SQL Server catalog for the UsuarioEmpresas table.
 */
using AutoMapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CFDI;
using Brimezo.Shared.Models.Ordenes;
using System.Security.Claims;

namespace Brimezo.Server.Controllers.ControladoresOrden;

public partial class PagosController : ControllerBase
{
    // Copia repetida: se compila el campo context de PagosController.cs
#if false
    private readonly ApplicationDbContext context;
#endif

    /// <summary>
    /// The comparison is exact and case-sensitive, so callers must pass an already normalized
    /// value.
    /// </summary>
    private static bool EsRfcGenerico(string rfcNormalizado)
    {
        return rfcNormalizado == "XAXX010101000" || rfcNormalizado == "XEXX010101000";
    }

    private bool TablaUsuarioEmpresasExiste()
    {
        return TablaUsuarioEmpresasExiste(context);
    }

    private static bool TablaUsuarioEmpresasExiste(ApplicationDbContext context)
    {
        // EF Core maps a scalar raw-query result from a column named Value. The match is on table
        // name only, in any schema.
        var count = context.Database
            .SqlQueryRaw<int>("SELECT COUNT(*) AS Value FROM sys.tables WHERE name = 'UsuarioEmpresas'")
            .AsEnumerable()
            .FirstOrDefault();

        return count > 0;
    }

    /// <summary>
    /// Pairs an invoice id with an amount.
    /// </summary>
    private class AplicacionFacturaAuditoria
    {
        public Guid FacturaId { get; set; }

        public decimal Importe { get; set; }
    }
}
