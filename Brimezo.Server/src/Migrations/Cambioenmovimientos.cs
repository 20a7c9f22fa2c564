/*
 * Applies and reverts one schema step through EF Core's MigrationBuilder, with Down undoing both
 * of Up's operations in the same order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(Contexts.ApplicationDbContext))]
    [Migration("20211101015726_Cambioenmovimientos")]
    public partial class Cambioenmovimientos : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of false, so existing rows receive false
            // rather than breaking the NOT NULL constraint when it is added.
            migrationBuilder.AddColumn<bool>(
                name: "MovimientoYaUsado",
                table: "MovimientoPoliza",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Overwrites ConcurrencyStamp on the single role row matched by this Id; Down writes
            // the earlier value back to the same key.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "8b6173a2-30ce-49d0-ac5d-f08bac17a809");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored flag, so running Up again resets all rows
            // to false.
            migrationBuilder.DropColumn(
                name: "MovimientoYaUsado",
                table: "MovimientoPoliza");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "2958e243-4552-438b-841d-b0101e2b5ee1");
        }
    }
}
