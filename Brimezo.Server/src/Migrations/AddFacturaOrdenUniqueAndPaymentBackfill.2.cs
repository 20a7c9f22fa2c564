using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260507064103_AddFacturaOrdenUniqueAndPaymentBackfill")]
    public partial class AddFacturaOrdenUniqueAndPaymentBackfill : Migration
    {
    }
}
