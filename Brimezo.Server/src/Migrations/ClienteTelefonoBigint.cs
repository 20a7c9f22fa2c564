/*
 * Widens Clientes.Telefono from int to bigint (the model's long), so a ten-digit landline fits; the
 * numbers already stored keep their values. Down narrows it back to int, which fails while a row
 * holds a number above the int range.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20261218120000_ClienteTelefonoBigint")]
public class ClienteTelefonoBigint : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<long>(name: "Telefono", table: "Clientes", type: "bigint", nullable: false,
            oldClrType: typeof(int), oldType: "int");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AlterColumn<int>(name: "Telefono", table: "Clientes", type: "int", nullable: false,
            oldClrType: typeof(long), oldType: "bigint");
    }
}
