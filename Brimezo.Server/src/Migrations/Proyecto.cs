/*
 * Undoes the project schema by dropping six project-related tables and then resetting one identity
 * role's concurrency stamp, running every step in the order written.
 */
#nullable disable

namespace Brimezo.Server.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class Proyecto : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables go in this sequence, ending with Proyectos, because a referenced table cannot be
        // dropped while a table referencing it remains.
        migrationBuilder.DropTable(
            name: "Entregas");

        migrationBuilder.DropTable(
            name: "EtapaEmpleadosAsignados");

        migrationBuilder.DropTable(
            name: "Actividades");

        migrationBuilder.DropTable(
            name: "Tareas");

        migrationBuilder.DropTable(
            name: "Etapas");

        migrationBuilder.DropTable(
            name: "Proyectos");

        // Only the ConcurrencyStamp of the role row matched by this Id is reset; its other columns
        // stay unchanged.
        migrationBuilder.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "65c9c8f3-6858-4bca-aa1d-61ce3ce5b88a");
    }
}
