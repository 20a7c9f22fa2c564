/*
 * The one sale-ticket configuration row that TicketController reads and edits (TicketId Guid.Empty): header,
 * "served by" line and footer, empty until the reports page's form fills them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261215120000_SeedTicketVenta")]
    public class SeedTicketVenta : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.InsertData(
                table: "TicketVenta",
                columns: new[] { "TicketId", "Encabezado", "Atendio", "Pie" },
                values: new object[] { Guid.Empty, "", "", "" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DeleteData(table: "TicketVenta", keyColumn: "TicketId", keyValue: Guid.Empty);
        }
    }
}
