/*
 * Adds three columns to the CarritoContrato table and changes the ConcurrencyStamp of one
 * AspNetRoles row. Down mirrors Up: it drops the same three columns and writes the earlier stamp
 * back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211026163016_AjusteenCarritoContrato")]
    public partial class AjusteenCarritoContrato : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of false, so rows that already exist get a value when
            // the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "Ajuste_CuadrarCantidades",
                table: "CarritoContrato",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable and with no default, so rows that already exist hold null.
            migrationBuilder.AddColumn<string>(
                name: "ComentariosdeAjuste",
                table: "CarritoContrato",
                type: "nvarchar(max)",
                nullable: true);

            // decimal(18,2) keeps two fractional digits, and rows that already exist start at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "ImporteparaAjustar",
                table: "CarritoContrato",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Only the stamp column of the one role row matched by Id changes.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "7ec2f68d-133a-4a94-b738-718b4659ffbb");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, and running Up again re-adds the columns with
            // their defaults.
            migrationBuilder.DropColumn(
                name: "Ajuste_CuadrarCantidades",
                table: "CarritoContrato");

            migrationBuilder.DropColumn(
                name: "ComentariosdeAjuste",
                table: "CarritoContrato");

            migrationBuilder.DropColumn(
                name: "ImporteparaAjustar",
                table: "CarritoContrato");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "af2fefc8-452c-4a3e-a262-3aa946fbb4b9");
        }
    }
}
