/*
 * Moves the link between people and departments from a single column on Personas to a separate
 * DepartamentoEmpleado table, so one employee can have several departments. Up removes the old
 * column and builds the new table, and Down reverses each step in the opposite order. Existing
 * department assignments are not copied in either direction, so both tables start without links
 * after the switch.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211129180334_asignarmultiplesdepartamentos")]
    public partial class asignarmultiplesdepartamentos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first because the index and column it depends on cannot be
            // removed while it exists.
            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Departamentos_DepartamentoId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_DepartamentoId",
                table: "Personas");

            // Dropping the column discards every person's current department.
            migrationBuilder.DropColumn(
                name: "DepartamentoId",
                table: "Personas");

            // Each row pairs one department with one employee, and both values are required.
            migrationBuilder.CreateTable(
                name: "DepartamentoEmpleado",
                columns: table => new
                {
                    DepartamentoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    EmpleadoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false)
                });

            // Refreshes the concurrency stamp on a seeded role row; Down writes its earlier value
            // back.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "e7046df4-8521-46a7-aa20-e57e1e850abe");

            // Indexes EmpleadoId so looking up an employee's departments avoids a full table scan.
            migrationBuilder.CreateIndex(
                name: "IX_DepartamentoEmpleado_EmpleadoId",
                table: "DepartamentoEmpleado",
                column: "EmpleadoId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every employee–department pairing.
            migrationBuilder.DropTable(
                name: "DepartamentoEmpleado");

            // Nullable, so existing rows can take the column and are left with no department.
            migrationBuilder.AddColumn<Guid>(
                name: "DepartamentoId",
                table: "Personas",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "59909806-cc3d-4b96-bb63-5ff86445951b");

            migrationBuilder.CreateIndex(
                name: "IX_Personas_DepartamentoId",
                table: "Personas",
                column: "DepartamentoId");

            // Added last, after the column and its index exist; Restrict blocks deleting a
            // department that any person still references.
            migrationBuilder.AddForeignKey(
                name: "FK_Personas_Departamentos_DepartamentoId",
                table: "Personas",
                column: "DepartamentoId",
                principalTable: "Departamentos",
                principalColumn: "DepartamentoId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
