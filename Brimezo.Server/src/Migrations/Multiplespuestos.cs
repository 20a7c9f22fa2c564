/*
 * Up creates a table of employee id and integer position type pairs, then sets a new concurrency
 * stamp on one role row. Down drops that table and writes back the stamp's earlier value, so
 * running Up then Down restores both the schema and the role row.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211130172733_Multiplespuestos")]
    public partial class Multiplespuestos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are non-nullable, so every row needs an employee id and a position
            // type.
            migrationBuilder.CreateTable(
                name: "EmpleadoPuestos",
                columns: table => new
                {
                    EmpleadoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TipoDePuesto = table.Column<int>(type: "int", nullable: false)
                });

            // Only the role row whose Id equals keyValue is changed, and its stamp is overwritten
            // with the new value.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "de49ff48-ebeb-40a0-80b8-a583023c5dd9");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every pairing stored in it, so undoing this step loses
            // that data.
            migrationBuilder.DropTable(
                name: "EmpleadoPuestos");

            // Writes back the stamp that Up replaced, on the same role row.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "e7046df4-8521-46a7-aa20-e57e1e850abe");
        }
    }
}
