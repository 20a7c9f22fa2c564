/*
 * Adds an EF Core schema step whose Up method creates the PolizaconMovimiento link table, pairing
 * PolizaContable rows with MovimientoPoliza rows through two required int columns.
 */
#pragma warning disable SA1600 // Elements should be documented

namespace Brimezo.Server.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Brimezo.Server.Contexts;

    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211029192247_Poliza")]
    public partial class Poliza : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "PolizaconMovimiento",
                columns: table => new
                {
                    PolizaContableId = table.Column<int>(type: "int", nullable: false),
                    MovimientoPolizaId = table.Column<int>(type: "int", nullable: false),
                },
                constraints: table =>
                {
                    // The composite key allows each voucher and movement pair only once, so
                    // inserting a duplicate pair fails.
                    table.PrimaryKey("PK_PolizaconMovimiento", x => new { x.PolizaContableId, x.MovimientoPolizaId });
                    // Cascade means deleting a MovimientoPoliza row also deletes its link rows,
                    // and that table must already exist.
                    table.ForeignKey("FK_PolizaconMovimiento_MovimientoPoliza_MovimientoPolizaId", x => x.MovimientoPolizaId, "MovimientoPoliza", "MovimientoPolizaId", onDelete: ReferentialAction.Cascade);
                    // Deleting a PolizaContable row likewise removes its link rows.
                    table.ForeignKey("FK_PolizaconMovimiento_PolizaContable_PolizaContableId", x => x.PolizaContableId, "PolizaContable", "PolizaContableId", onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
