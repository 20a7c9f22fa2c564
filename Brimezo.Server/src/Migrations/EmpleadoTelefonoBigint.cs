/*
 * Widens Personas.Telefono (the employee's phone) from int to bigint (the model's long), so a
 * ten-digit phone fits; the numbers already stored keep their values. Down narrows it back to int,
 * which fails while a row holds a number above the int range.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20261218130000_EmpleadoTelefonoBigint")]
public class EmpleadoTelefonoBigint : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<long>(name: "Telefono", table: "Personas", type: "bigint", nullable: true,
            oldClrType: typeof(int), oldType: "int", oldNullable: true);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<int>(name: "Telefono", table: "Personas", type: "int", nullable: true,
            oldClrType: typeof(long), oldType: "bigint", oldNullable: true);
    }
}
