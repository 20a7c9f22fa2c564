/*
 * Reverses the schema step that merged employees into a shared Personas table, undoing it in
 * dependency order so SQL Server accepts each statement. It first drops every foreign key that
 * points into or out of Personas, then the lookup tables those keys targeted, then the Personas
 * primary key, its indexes and its person and employee columns. Only then is the table renamed to
 * Empleados, EmpleadoId made required and turned back into the primary key, and the Direcciones
 * and Ordenes links re-created against it. Rows are kept throughout; only columns, lookup tables
 * and their values are discarded.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Brimezo.Server.Migrations
{
    public partial class ClasesPersonaEmpleado : Migration
    {
        /// <summary>
        /// Statements run in the order written; dropping an object before whatever depends on it,
        /// or adding a key before its column is ready, makes SQL Server reject the migration.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The links from Direcciones and Ordenes go first because the Personas primary key
            // they reference is dropped below, and SQL Server will not drop a key that a foreign
            // key still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_Direcciones_Personas_EmpleadoPersonaId",
                table: "Direcciones");

            migrationBuilder.DropForeignKey(
                name: "FK_Ordenes_Personas_EmpleadoId",
                table: "Ordenes");

            // Foreign keys from Personas to lookup tables go next; FrecuenciaPagos, Imss, Turnos
            // and Vacaciones can only be dropped once nothing references them, and the Id columns
            // that held these keys are dropped further down.
            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Bancos_BancosId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_CuentasBancarias_CuentasBancariasId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Departamentos_DepartamentoId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_FormasdePago_FormadePagoId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_FrecuenciaPagos_FrecuenciaPagoId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Imss_ImssId",
                table: "Personas");

            // This is a self-reference from a person row to its supervisor row, so it must go
            // before SupervisorPersonaId and the key it points at are removed.
            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Personas_SupervisorPersonaId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_RegimenFiscal_RegimenFiscalId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Turnos_TurnosId",
                table: "Personas");

            migrationBuilder.DropForeignKey(
                name: "FK_Personas_Vacaciones_VacacionesId",
                table: "Personas");

            // These tables are dropped along with all their rows, and nothing copies that data
            // anywhere else.
            migrationBuilder.DropTable(
                name: "FrecuenciaPagos");

            migrationBuilder.DropTable(
                name: "Imss");

            migrationBuilder.DropTable(
                name: "Justificante");

            migrationBuilder.DropTable(
                name: "Turnos");

            migrationBuilder.DropTable(
                name: "Vacaciones");

            migrationBuilder.DropTable(
                name: "Asistencia");

            // The key is dropped before the PersonaId column and before the rename, so that
            // EmpleadoId can carry a new key named for the Empleados table.
            migrationBuilder.DropPrimaryKey(
                name: "PK_Personas",
                table: "Personas");

            // SQL Server will not drop a column that an index still covers, so each index on a
            // foreign-key column is removed before the DropColumn calls.
            migrationBuilder.DropIndex(
                name: "IX_Personas_BancosId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_CuentasBancariasId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_DepartamentoId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_FormadePagoId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_FrecuenciaPagoId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_ImssId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_RegimenFiscalId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_SupervisorPersonaId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_TurnosId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_VacacionesId",
                table: "Personas");

            // Every column from here on is dropped together with its data; rows survive but keep
            // only EmpleadoId and any columns not listed here.
            migrationBuilder.DropColumn(
                name: "PersonaId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Activo",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Antiguedad",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Ap_Materno",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Ap_Paterno",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "BancosId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Celular",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Comentarios",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "ComentariosMotivosdebaja",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Contrato",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "CuentasBancariasId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "DepartamentoId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "DerechoaPTU",
                table: "Personas");

            // Discriminator told the kinds of rows in the shared table apart. No rows are deleted
            // here, so after this drop every remaining row is treated as an employee.
            migrationBuilder.DropColumn(
                name: "Discriminator",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Email",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Es_Sindicalizado",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Es_Supervisor",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Fecha_Alta",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Fecha_Baja",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Fecha_Nacimiento",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "FormadePagoId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Foto",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "FrecuenciaPagoId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "ImssId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "InquilinoId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Jornada",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "MotivosdeBaja",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Nombre",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Num_Empleado",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Num_SupervisorId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "RegimenFiscalId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Registra_Asistencia",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "RiesgodePuesto",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "SupervisorPersonaId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "Telefono",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "TipodePuesto",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "TurnosId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "VacacionesId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "sexo",
                table: "Personas");

            // Renaming keeps the rows and the remaining columns in place; the primary key is
            // re-added under the new table name afterwards.
            migrationBuilder.RenameTable(
                name: "Personas",
                newName: "Empleados");

            // The Direcciones column goes back to EmpleadoId, the same name Ordenes already uses,
            // so both foreign keys below point at Empleados.EmpleadoId the same way.
            migrationBuilder.RenameColumn(
                name: "EmpleadoPersonaId",
                table: "Direcciones",
                newName: "EmpleadoId");

            // The index is renamed rather than rebuilt, so its contents are kept while its name
            // follows the IX_<table>_<column> pattern for the renamed column.
            migrationBuilder.RenameIndex(
                name: "IX_Direcciones_EmpleadoPersonaId",
                table: "Direcciones",
                newName: "IX_Direcciones_EmpleadoId");

            // A primary-key column cannot be nullable, so EmpleadoId is made required before
            // AddPrimaryKey. Null rows receive the defaultValue given here, and if two rows end up
            // sharing a value, creating the key fails.
            migrationBuilder.AlterColumn<Guid>(
                name: "EmpleadoId",
                table: "Empleados",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Both foreign keys below reference this key, so it must exist before they are added.
            migrationBuilder.AddPrimaryKey(
                name: "PK_Empleados",
                table: "Empleados",
                column: "EmpleadoId");

            // Sets the ConcurrencyStamp of one seeded AspNetRoles row back to a fixed value, so
            // the stored seed data matches the model for this schema.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "29d3a3a2-39e5-4930-876a-0582b4c28e29");

            // With Restrict, deleting an employee fails while addresses still reference it instead
            // of cascading. Every existing non-null Direcciones value must match an EmpleadoId, or
            // adding the constraint fails.
            migrationBuilder.AddForeignKey(
                name: "FK_Direcciones_Empleados_EmpleadoId",
                table: "Direcciones",
                column: "EmpleadoId",
                principalTable: "Empleados",
                principalColumn: "EmpleadoId",
                onDelete: ReferentialAction.Restrict);

            // Ordenes.EmpleadoId kept its name throughout, so only the constraint is re-created.
            // It uses the same Restrict rule and the same requirement that every existing non-null
            // value matches an employee row.
            migrationBuilder.AddForeignKey(
                name: "FK_Ordenes_Empleados_EmpleadoId",
                table: "Ordenes",
                column: "EmpleadoId",
                principalTable: "Empleados",
                principalColumn: "EmpleadoId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
