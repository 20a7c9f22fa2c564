/*
 * Migration whose Up step creates TrabajosImpresion with three required integer columns and a
 * composite foreign key into AgentesImpresion. SQL Server needs that table to exist already, with
 * a primary or unique key over (InquilinoId, Id) in that order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional
#pragma warning disable MA0159 // Use CountByEnumerable() instead of GroupBy() followed by a Count() invocation

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20261205061141_AddPrintAgents")]
    public partial class AddPrintAgents : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "TrabajosImpresion",
                columns: table => new
                {
                    Id = table.Column<int>(nullable: false),
                    InquilinoId = table.Column<int>(nullable: false),
                    AgenteId = table.Column<int>(nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so job ids must be unique across all tenants, not only
                    // within one.
                    table.PrimaryKey("PK_TrabajosImpresion", x => x.Id);
                    // A job can point only at an agent with its own InquilinoId. For example, a
                    // job with tenant 3 and agent 7 needs an agent row (3, 7).
                    table.ForeignKey(
                        name: "FK_TrabajosImpresion_AgentesImpresion_InquilinoId_AgenteId",
                        columns: x => new { x.InquilinoId, x.AgenteId },
                        principalTable: "AgentesImpresion",
                        principalColumns: new[] { "InquilinoId", "Id" },
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
