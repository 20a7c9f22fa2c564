/*
 * Applies an Entity Framework Core schema step. Up adds a nullable FacturaFolio text column to
 * Ordenes and rewrites one AspNetRoles row's ConcurrencyStamp. Down reverses both.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations; 

[DbContext(typeof(ApplicationDbContext))]
[Migration("20240629152915_Orden.Factura.Folio")]
public partial class OrdenFacturaFolio : Migration {
    protected override void Up(MigrationBuilder migrationBuilder) {
        // Nullable, so existing order rows need no default value; nvarchar(max) sets no length
        // limit.
        migrationBuilder.AddColumn<string>(
            name: "FacturaFolio",
            table: "Ordenes",
            type: "nvarchar(max)",
            nullable: true);

        // Targets the role row only by its Id key value.
        migrationBuilder.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "bd83f6fe-2f02-4545-a991-5a4d58f31f1c");
    }

    protected override void Down(MigrationBuilder migrationBuilder) {
        // Dropping the column discards any folio values already stored.
        migrationBuilder.DropColumn(
            name: "FacturaFolio",
            table: "Ordenes");

        // Writes back the stamp value that Up replaced.
        migrationBuilder.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "7e03ca22-0332-405f-8231-dd25a25893e6");
    }
}
