/*
 * Moves the Tareas table off its link to Personas onto a column named AspNetUserId, and rewrites
 * one seeded role's concurrency stamp. Up drops the foreign key and its index before renaming, so
 * nothing still references EmpleadoId. Down reverses the steps and rebuilds the link on the
 * restored name.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211203151236_RenovaciondeProyectoscuatro")]
    public partial class RenovaciondeProyectoscuatro : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first, since it is bound to the column about to be renamed.
            migrationBuilder.DropForeignKey(
                name: "FK_Tareas_Personas_EmpleadoId",
                table: "Tareas");

            migrationBuilder.DropIndex(
                name: "IX_Tareas_EmpleadoId",
                table: "Tareas");

            // A rename keeps the stored values, so existing rows carry their EmpleadoId values
            // into AspNetUserId; no new foreign key is added.
            migrationBuilder.RenameColumn(
                name: "EmpleadoId",
                table: "Tareas",
                newName: "AspNetUserId");

            // Down writes the earlier stamp back to this role.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "26967d88-af56-4d0f-8cee-e97146994f4d");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The old name must return before the index and foreign key below can reference it.
            migrationBuilder.RenameColumn(
                name: "AspNetUserId",
                table: "Tareas",
                newName: "EmpleadoId");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "b7dcf4c7-dbe1-4057-8e1b-cdedbbb5fb5f");

            migrationBuilder.CreateIndex(
                name: "IX_Tareas_EmpleadoId",
                table: "Tareas",
                column: "EmpleadoId");

            // With Restrict, deleting a Personas row fails while any task still points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_Tareas_Personas_EmpleadoId",
                table: "Tareas",
                column: "EmpleadoId",
                principalTable: "Personas",
                principalColumn: "PersonaId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
