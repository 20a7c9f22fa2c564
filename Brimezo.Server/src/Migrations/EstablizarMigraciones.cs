/*
 * Up and Down are an inverse pair that Entity Framework Core runs when applying or reverting this
 * migration against the application's database. Each follows the same sequence: drop the
 * order-to-cart foreign key, change the columns, update one seeded role row, then re-create the
 * key with a different delete rule. The order of calls matters, because the key must be gone
 * before its column is altered.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(Contexts.ApplicationDbContext))]
    [Migration("20211020171242_EstablizarMigraciones")]
    public partial class EstablizarMigraciones : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQL Server will not alter a column that a foreign key depends on, so the key is
            // dropped first and re-created at the end of this method.
            migrationBuilder.DropForeignKey(
                name: "FK_OrdenParaContrato_CarritoContrato_CarritoContratoId",
                table: "OrdenParaContrato");

            // ContratoCarritoId has no constraint on it, so it can be dropped directly, and
            // CarritoContratoId remains the only link from an order to its cart.
            migrationBuilder.DropColumn(
                name: "ContratoCarritoId",
                table: "OrdenParaContrato");

            // Making the link non-nullable means every order row must reference a cart from this
            // point on.
            migrationBuilder.AlterColumn<Guid>(
                name: "CarritoContratoId",
                table: "OrdenParaContrato",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Sets the concurrency stamp of one seeded role, found by its Id; Down writes the
            // earlier stamp back.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "24727b2d-c628-4832-bd23-df3472e444b5");

            // With Cascade, deleting a cart row also deletes its orders in the database.
            migrationBuilder.AddForeignKey(
                name: "FK_OrdenParaContrato_CarritoContrato_CarritoContratoId",
                table: "OrdenParaContrato",
                column: "CarritoContratoId",
                principalTable: "CarritoContrato",
                principalColumn: "CarritoContratoId",
                onDelete: ReferentialAction.Cascade);
        }

        /// <summary>
        /// Undoes Up in the same order, so the column is again altered only while the key is
        /// absent.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_OrdenParaContrato_CarritoContrato_CarritoContratoId",
                table: "OrdenParaContrato");

            migrationBuilder.AlterColumn<Guid>(
                name: "CarritoContratoId",
                table: "OrdenParaContrato",
                type: "uniqueidentifier",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier");

            // The column returns as required, and the default fills it for every existing row.
            migrationBuilder.AddColumn<Guid>(
                name: "ContratoCarritoId",
                table: "OrdenParaContrato",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "40619348-c65d-4732-aa23-efbeecc9d0ec");

            // Restrict brings back the earlier rule: deleting a cart that still has orders fails
            // instead of removing them.
            migrationBuilder.AddForeignKey(
                name: "FK_OrdenParaContrato_CarritoContrato_CarritoContratoId",
                table: "OrdenParaContrato",
                column: "CarritoContratoId",
                principalTable: "CarritoContrato",
                principalColumn: "CarritoContratoId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
