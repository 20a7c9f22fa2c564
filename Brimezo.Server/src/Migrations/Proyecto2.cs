/*
 * Applies one EF Core migration to the SQL Server schema. Up deletes three decimal columns from
 * Etapas and rewrites one role's stamp. Down re-adds those columns and puts the stamp back. After
 * Up and then Down, the columns and stamp are restored, but the column data is not.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211111162924_Proyecto2")]
    public partial class Proyecto2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column throws away the values it stores, so Down can only recreate it
            // empty.
            migrationBuilder.DropColumn(
                name: "MontoNoUsado",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "MontoUsado",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "Presupuesto",
                table: "Etapas");

            // Only the ConcurrencyStamp of the AspNetRoles row whose Id equals this key is
            // overwritten.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caea647b-d8c5-4e84-b9b7-7758fefb9800");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each restored column is non-nullable decimal(18,2), so every existing Etapas row
            // gets the zero default.
            migrationBuilder.AddColumn<decimal>(
                name: "MontoNoUsado",
                table: "Etapas",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "MontoUsado",
                table: "Etapas",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "Presupuesto",
                table: "Etapas",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Writes back the stamp this row had before Up ran.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "26dac95f-a073-43c6-bd14-0df7d09425c2");
        }
    }
}
