/*
 * Schema migration that adds two non-nullable columns to the Tareas table and overwrites one
 * AspNetRoles row's ConcurrencyStamp. Down reverses both changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211203191155_RenovaciondeProyectosseis")]
    public partial class RenovaciondeProyectosseis : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows cannot hold null in a non-nullable column, so each existing task gets
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "AsignarHoras",
                table: "Tareas",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // decimal(18,2) keeps two places after the point, so 7.5 is stored as 7.50. Existing
            // tasks start at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "HorasAsignadas",
                table: "Tareas",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            // Overwrites the stamp of the single role row with this Id.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "92561246-f794-4d3e-88c7-638a64e67071");
        }

        /// <summary>
        /// Dropping the columns discards any stored hours values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AsignarHoras",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "HorasAsignadas",
                table: "Tareas");

            // Puts back the stamp value that Up replaced.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "eb402fd6-56c8-4fea-93a6-0fb305f8a7b1");
        }
    }
}
