/*
 * Applies schema changes to the RegistrosAuditoria table through EF Core's migration runner, which
 * calls Up when this migration is applied and Down when it is reverted. The attributes bind the
 * migration to ApplicationDbContext and give the identifier EF Core records in its migrations
 * history table, so each step runs once per database.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260901065616_EnhanceRegistroAuditoriaContext")]
    public partial class EnhanceRegistroAuditoriaContext : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three new columns are nullable, so rows already in the table simply get NULL and
            // no default value is needed.
            migrationBuilder.AddColumn<string>(
                name: "MetodoHttp",
                table: "RegistrosAuditoria",
                type: "nvarchar(16)",
                maxLength: 16,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Ruta",
                table: "RegistrosAuditoria",
                type: "nvarchar(1024)",
                maxLength: 1024,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "TraceId",
                table: "RegistrosAuditoria",
                type: "nvarchar(128)",
                maxLength: 128,
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_RegistrosAuditoria_FechaHora",
                table: "RegistrosAuditoria",
                column: "FechaHora");

            // InquilinoId leads the composite key, so per-tenant queries filtered or ordered by
            // FechaHora can use it, while the single-column index above covers time ranges across
            // all tenants.
            migrationBuilder.CreateIndex(
                name: "IX_RegistrosAuditoria_InquilinoId_FechaHora",
                table: "RegistrosAuditoria",
                columns: new[] { "InquilinoId", "FechaHora" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_RegistrosAuditoria_FechaHora",
                table: "RegistrosAuditoria");

            migrationBuilder.DropIndex(
                name: "IX_RegistrosAuditoria_InquilinoId_FechaHora",
                table: "RegistrosAuditoria");

            // Dropping these columns discards any method, route and trace values written since Up
            // ran.
            migrationBuilder.DropColumn(
                name: "MetodoHttp",
                table: "RegistrosAuditoria");

            migrationBuilder.DropColumn(
                name: "Ruta",
                table: "RegistrosAuditoria");

            migrationBuilder.DropColumn(
                name: "TraceId",
                table: "RegistrosAuditoria");
        }
    }
}
