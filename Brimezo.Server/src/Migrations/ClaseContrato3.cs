/*
 * Defines an Entity Framework Core migration for ApplicationDbContext, whose identifier string
 * orders it among the other migrations; Down undoes Up step by step.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211007185323_ClaseContrato3")]
    public partial class ClaseContrato3 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the default of 0 is what gives rows already in
            // Contratos a value when the column is added.
            migrationBuilder.AddColumn<int>(
                name: "TipodeCredito",
                table: "Contratos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "8cfab6a4-a178-4111-8d28-13bf9a7fe6c4");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored value, so reapplying Up afterwards sets
            // all rows back to 0.
            migrationBuilder.DropColumn(
                name: "TipodeCredito",
                table: "Contratos");

            // Puts back the stamp value that Up replaced.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "e4795b3b-7250-4f6f-bc75-18786a9412a1");
        }
    }
}
