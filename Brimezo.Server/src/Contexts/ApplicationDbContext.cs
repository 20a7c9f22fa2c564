/*
 * Sets up the Identity-backed EF Core context, capturing the optional request accessor, the
 * optional logger and an auditing flag when it is built.
 */
using Microsoft.AspNetCore.Http;
using Brimezo.Shared.Models.Auditoria;
using Brimezo.Shared.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Brimezo.Server.Contexts;

public partial class ApplicationDbContext : IdentityDbContext<ApplicationUser>
{
    private readonly IHttpContextAccessor? _httpContextAccessor;
    private readonly bool _auditoriaHabilitada;
    private readonly ILogger<ApplicationDbContext>? _logger;

    /// <summary>
    /// Every parameter after options defaults to null, so the context can also be created with
    /// options alone.
    /// </summary>
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options, IHttpContextAccessor? httpContextAccessor = null, IConfiguration? configuration = null, ILogger<ApplicationDbContext>? logger = null)
        : base(options) {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        // A null configuration or a missing key gives null here, which falls back to true, so
        // auditing stays on unless the key is set to false.
        _auditoriaHabilitada = configuration?.GetValue<bool?>("Auditoria:Habilitada") ?? true;
    }
}
