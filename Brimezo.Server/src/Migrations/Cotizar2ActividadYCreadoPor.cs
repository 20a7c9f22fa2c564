using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
    [Migration("20260706065625_Cotizar2ActividadYCreadoPor")]
    public partial class Cotizar2ActividadYCreadoPor : Migration
    {
    }
}
