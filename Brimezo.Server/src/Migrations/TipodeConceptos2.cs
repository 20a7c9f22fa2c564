/*
 * Swaps the TipoConcepto table's ConfiguraciondelSistema column for a non-null int
 * ConfiguracionAjustes column and overwrites one AspNetRoles row's ConcurrencyStamp. Down undoes
 * both steps in the same order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210914161822_TipodeConceptos2")]
    public partial class TipodeConceptos2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The old column is dropped before the new one is added and no values are copied, so
            // every existing row reads 0 in ConfiguracionAjustes.
            migrationBuilder.DropColumn(
                name: "ConfiguraciondelSistema",
                table: "TipoConcepto");

            migrationBuilder.AddColumn<int>(
                name: "ConfiguracionAjustes",
                table: "TipoConcepto",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Changes only the AspNetRoles row with this Id; Down writes a different stamp back to
            // the same row.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "6bbbeaad-8b8d-4b62-84e8-e5fd513b44ee");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ConfiguracionAjustes",
                table: "TipoConcepto");

            // The old column comes back as a non-null int defaulting to 0, so rolled-back rows
            // read 0 rather than their earlier values.
            migrationBuilder.AddColumn<int>(
                name: "ConfiguraciondelSistema",
                table: "TipoConcepto",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "11d28974-7eec-4ebf-9356-8a2082f7235e");
        }
    }
}
