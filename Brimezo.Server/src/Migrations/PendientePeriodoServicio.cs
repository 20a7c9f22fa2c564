/*
 * Adds nullable year and month columns to Pendientes and replaces the ServicioRecurrenteId index
 * with a unique filtered index over service, year and month. Down undoes each step in reverse
 * order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706062243_PendientePeriodoServicio")]
    public partial class PendientePeriodoServicio : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_Pendientes_ServicioRecurrenteId",
                table: "Pendientes");

            // Nullable, so existing rows keep null and stay outside the unique filter.
            migrationBuilder.AddColumn<int>(
                name: "PeriodoAnio",
                table: "Pendientes",
                type: "int",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PeriodoMes",
                table: "Pendientes",
                type: "int",
                nullable: true);

            // Two rows with the same service, year and month are rejected, but if either row has a
            // null in any of the three columns, both are accepted.
            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_ServicioRecurrenteId_PeriodoAnio_PeriodoMes",
                table: "Pendientes",
                columns: new[] { "ServicioRecurrenteId", "PeriodoAnio", "PeriodoMes" },
                unique: true,
                filter: "[ServicioRecurrenteId] IS NOT NULL AND [PeriodoAnio] IS NOT NULL AND [PeriodoMes] IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first because SQL Server refuses to drop columns that an index still
            // uses.
            migrationBuilder.DropIndex(
                name: "IX_Pendientes_ServicioRecurrenteId_PeriodoAnio_PeriodoMes",
                table: "Pendientes");

            migrationBuilder.DropColumn(
                name: "PeriodoAnio",
                table: "Pendientes");

            migrationBuilder.DropColumn(
                name: "PeriodoMes",
                table: "Pendientes");

            // Non-unique, so a service may again have many pending rows.
            migrationBuilder.CreateIndex(
                name: "IX_Pendientes_ServicioRecurrenteId",
                table: "Pendientes",
                column: "ServicioRecurrenteId");
        }
    }
}
