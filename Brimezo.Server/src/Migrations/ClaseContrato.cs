/*
 * Adds a contract-class link to every currency and creates the table those classes live in, then
 * rewrites the two known currency rows and seeds one class. Up runs the schema steps before the
 * data steps, because the row updates write the new column. Down removes the table and the column
 * in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211005191142_ClaseContrato")]
    public partial class ClaseContrato : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every existing currency row receives 0, because the column is non-nullable and rows
            // already present need a value. No foreign key is declared here.
            migrationBuilder.AddColumn<int>(
                name: "ClaseContratoID",
                table: "BIMONEDAS",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // No identity option is set on id, so each insert must supply its own key, as the seed
            // below does with 1. The numeric(6,2) rates hold up to four integer digits and two
            // decimals, e.g. 1.33.
            migrationBuilder.CreateTable(
                name: "CLASECONTRATOS",
                columns: table => new
                {
                    id = table.Column<int>(type: "int", nullable: false),
                    detalle = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    DIAGRA = table.Column<int>(type: "int", nullable: false),
                    IMPPENA = table.Column<int>(type: "int", nullable: false),
                    IMPREJ = table.Column<int>(type: "int", nullable: false),
                    PSTAFI = table.Column<decimal>(type: "numeric(6,2)", nullable: false, defaultValue: 0m),
                    PSTAFS = table.Column<decimal>(type: "numeric(6,2)", nullable: false, defaultValue: 0m),
                    PSTATR = table.Column<decimal>(type: "numeric(6,2)", nullable: false, defaultValue: 0m)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CLASECONTRATOS", x => x.id);
                });

            // Row 1 also gets exchange rate 1.0, while row 2 keeps its current rate.
            migrationBuilder.UpdateData(
                table: "BIMONEDAS",
                keyColumn: "BIMONEDAID",
                keyValue: 1,
                columns: new[] { "ClaseContratoID", "DESCRIPCIONMONEDA", "SIMBOLOMONEDA", "TASACAMBIOMONEDA" },
                values: new object[] { 0, "BOLIVIANOS", "Bs", 1.0 });

            migrationBuilder.UpdateData(
                table: "BIMONEDAS",
                keyColumn: "BIMONEDAID",
                keyValue: 2,
                columns: new[] { "ClaseContratoID", "DESCRIPCIONMONEDA", "SIMBOLOMONEDA" },
                values: new object[] { 0, "DOLARES", "USD" });

            // The seeded class has 6 grace days, penalty flag 1 and rejection flag 0. PSTAFS is
            // 1.33 and the other two rates are 0.
            migrationBuilder.InsertData(
                table: "CLASECONTRATOS",
                columns: new[] { "id", "DIAGRA", "IMPPENA", "IMPREJ", "PSTAFI", "PSTAFS", "PSTATR", "detalle" },
                values: new object[] { 1, 6, 1, 0, 0m, 1.33m, 0m, "TRABAJOS EJECUTADOS DEL 6 AL 5 DE CADA MES" });
        }

        /// <summary>
        /// Only the schema is reversed. The currency descriptions, symbols and rate written by Up
        /// stay as they are, and the seeded row goes with the dropped table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "CLASECONTRATOS");

            migrationBuilder.DropColumn(
                name: "ClaseContratoID",
                table: "BIMONEDAS");
        }
    }
}
