/*
 * Applies one Entity Framework Core migration step with paired directions: Up adds a nullable,
 * unbounded text column and overwrites one Identity role's stamp, while Down reverses both,
 * dropping the column and writing back the earlier stamp literal.
 */
namespace Brimezo.Server.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore;
    using Brimezo.Server.Contexts;

    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260428000835_AddLogsToSolicitudFactura")]
    public partial class AddLogsToSolicitudFactura : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows simply receive NULL, so no default
            // value is needed on a table that already holds data.
            migrationBuilder.AddColumn<string>(
                name: "Logs",
                table: "SolicitudFacturas",
                type: "nvarchar(max)",
                nullable: true);

            // ConcurrencyStamp is the Identity optimistic-concurrency token, so any copy of this
            // role loaded before the change fails its next save.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "35e70c4c-5396-4cba-98c2-87adfb229e8f");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored log text; running Up again recreates it
            // empty.
            migrationBuilder.DropColumn(
                name: "Logs",
                table: "SolicitudFacturas");

            // Writes back the stamp that Up replaced, matching the role row to its pre-Up state.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "032b33e0-7aa6-4aa9-b1c8-cbc293e6dc00");
        }
    }
}
