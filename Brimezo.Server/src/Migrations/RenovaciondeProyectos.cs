/*
 * Reshapes the project schema in one forward step: it removes the priority, cost, date, comment
 * and order columns from tasks, projects, stages, deliveries and activities, re-points stages from
 * projects to employees, and adds project templates with their stage and task-staff link tables.
 * The steps run in dependency order. Foreign keys and indexes that touch a column are dropped
 * before the column is dropped, renamed or altered. New indexes and foreign keys are created only
 * after the tables and columns they reference exist.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211202204605_RenovaciondeProyectos")]
    public partial class RenovaciondeProyectos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These four foreign keys are dropped first because SQL Server refuses to drop, rename
            // or change the nullability of a column while a constraint references it. OrdenId is
            // dropped below, TareaId is altered, ProyectoId is renamed, and DepartamentoId is
            // dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_Actividades_Ordenes_OrdenId",
                table: "Actividades");

            migrationBuilder.DropForeignKey(
                name: "FK_Actividades_Tareas_TareaId",
                table: "Actividades");

            migrationBuilder.DropForeignKey(
                name: "FK_Etapas_Proyectos_ProyectoId",
                table: "Etapas");

            migrationBuilder.DropForeignKey(
                name: "FK_Proyectos_Departamentos_DepartamentoId",
                table: "Proyectos");

            // The old stage-to-employee link table is removed entirely, so its rows are not
            // carried into the new TareaEmpleadosAsignados table.
            migrationBuilder.DropTable(
                name: "EtapaEmpleadosAsignados");

            // Both indexes cover columns that are dropped further down, and SQL Server will not
            // drop a column that an index still uses.
            migrationBuilder.DropIndex(
                name: "IX_Proyectos_DepartamentoId",
                table: "Proyectos");

            migrationBuilder.DropIndex(
                name: "IX_Actividades_OrdenId",
                table: "Actividades");

            // Dropping a column discards its data for every row. Nothing in the Up method copies
            // these values elsewhere first.
            migrationBuilder.DropColumn(
                name: "Comentarios",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "CostodeTarea",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "FechaAsignacion",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "Comentarios",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "DepartamentoId",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "FechaAutorizacion",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "MontoNoUsado",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "Presupuesto",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "Comentarios",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "FechaFinal",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "FechaInicio",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "CostodeActividad",
                table: "Actividades");

            migrationBuilder.DropColumn(
                name: "FechaAsignacion",
                table: "Actividades");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Actividades");

            migrationBuilder.DropColumn(
                name: "HoraFinal",
                table: "Actividades");

            migrationBuilder.DropColumn(
                name: "OrdenId",
                table: "Actividades");

            migrationBuilder.DropColumn(
                name: "Prioridad",
                table: "Actividades");

            // A rename keeps the stored values in place, so each stage's EmpleadoId starts out
            // holding whatever it held as ProyectoId. The foreign key added at the end then checks
            // those values against Personas.PersonaId.
            migrationBuilder.RenameColumn(
                name: "ProyectoId",
                table: "Etapas",
                newName: "EmpleadoId");

            // The index follows the column rename, so the name EF expects for the EmpleadoId index
            // already exists and is not recreated.
            migrationBuilder.RenameIndex(
                name: "IX_Etapas_ProyectoId",
                table: "Etapas",
                newName: "IX_Etapas_EmpleadoId");

            // The stored bit values carry over unchanged under the new name. A row that had
            // UsarCostoManual = 1 reads as Realizada = 1.
            migrationBuilder.RenameColumn(
                name: "UsarCostoManual",
                table: "Actividades",
                newName: "Realizada");

            // Only the name changes here. The column keeps its existing SQL type and values.
            migrationBuilder.RenameColumn(
                name: "HoradeInicio",
                table: "Actividades",
                newName: "HoraAcumuladas");

            // The non-null bit columns get a default of false, so every existing task row reads as
            // not authorized and not dependent once the migration finishes.
            migrationBuilder.AddColumn<bool>(
                name: "Autorizada",
                table: "Tareas",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "Es_Dependiente",
                table: "Tareas",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // The column is required, and it is added before the PlantillasProyectos table is
            // created. Its foreign key and index are only attached at the end, once that table
            // exists.
            migrationBuilder.AddColumn<System.Guid>(
                name: "PlantillaProyectoId",
                table: "Proyectos",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new System.Guid("00000000-0000-0000-0000-000000000000"));

            // decimal(18,2) holds up to 16 digits before the point and 2 after. SQL Server rounds
            // a value like 12.345 to 12.35 on insert. Existing stages start at 0.
            migrationBuilder.AddColumn<decimal>(
                name: "HorasAsignadas",
                table: "Etapas",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);

            // The column is nullable, unlike the one on Proyectos. An employee position can
            // therefore exist without a template, and existing rows stay NULL.
            migrationBuilder.AddColumn<System.Guid>(
                name: "PlantillaProyectoId",
                table: "EmpleadoPuestos",
                type: "uniqueidentifier",
                nullable: true);

            // Changing the column from nullable to NOT NULL is the reason its foreign key was
            // dropped at the top. The key is re-added after the alteration with Restrict.
            migrationBuilder.AlterColumn<System.Guid>(
                name: "TareaId",
                table: "Actividades",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new System.Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(System.Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // InquilinoId is required, while Nombre is unbounded nvarchar and may be NULL. The
            // primary key on PlantillaProyectoId is the target of both template foreign keys added
            // below.
            migrationBuilder.CreateTable(
                name: "PlantillasProyectos",
                columns: table => new
                {
                    PlantillaProyectoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    InquilinoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    Nombre = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PlantillasProyectos", x => x.PlantillaProyectoId);
                });

            // Existing projects hold the empty id from the default above. Each one gets a template
            // of its own, with the project's tenant and name, so the foreign key added at the end
            // finds the template its project points to.
            migrationBuilder.Sql(@"UPDATE dbo.Proyectos SET PlantillaProyectoId = NEWID();
                INSERT INTO dbo.PlantillasProyectos (PlantillaProyectoId, InquilinoId, Nombre)
                SELECT PlantillaProyectoId, InquilinoId, Nombre FROM dbo.Proyectos;");

            // The table is created with no primary key or unique constraint. The same TareaId and
            // EmpleadoId pair can therefore be inserted more than once. EtapaId may be NULL.
            migrationBuilder.CreateTable(
                name: "TareaEmpleadosAsignados",
                columns: table => new
                {
                    TareaId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    EmpleadoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    EtapaId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: true)
                });

            // Like TareaEmpleadosAsignados, this link table has no key, so duplicate
            // template-stage pairs are accepted.
            migrationBuilder.CreateTable(
                name: "PlantillaEtapas",
                columns: table => new
                {
                    PlantillaProyectoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    EtapaId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false)
                });

            // Only the concurrency stamp of one seeded role row is rewritten. ASP.NET Core
            // Identity compares this stamp on role updates, so a role object loaded before the
            // migration will fail its next update with a concurrency error.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "fa0530b1-a0d7-47a2-a806-6140d6f42dc6");

            // Each foreign-key column gets its own index. This keeps joins and the referential
            // checks run when a template or stage row is deleted from scanning the whole child
            // table.
            migrationBuilder.CreateIndex(
                name: "IX_Proyectos_PlantillaProyectoId",
                table: "Proyectos",
                column: "PlantillaProyectoId");

            migrationBuilder.CreateIndex(
                name: "IX_EmpleadoPuestos_PlantillaProyectoId",
                table: "EmpleadoPuestos",
                column: "PlantillaProyectoId");

            migrationBuilder.CreateIndex(
                name: "IX_PlantillaEtapas_EtapaId",
                table: "PlantillaEtapas",
                column: "EtapaId");

            migrationBuilder.CreateIndex(
                name: "IX_TareaEmpleadosAsignados_EtapaId",
                table: "TareaEmpleadosAsignados",
                column: "EtapaId");

            // With Restrict, a task cannot be deleted while any activity still references it. The
            // activities must be removed or moved first.
            migrationBuilder.AddForeignKey(
                name: "FK_Actividades_Tareas_TareaId",
                table: "Actividades",
                column: "TareaId",
                principalTable: "Tareas",
                principalColumn: "TareaId",
                onDelete: ReferentialAction.Restrict);

            // Restrict blocks deleting a template that an employee position still points to. This
            // differs from Proyectos below, where the delete cascades.
            migrationBuilder.AddForeignKey(
                name: "FK_EmpleadoPuestos_PlantillasProyectos_PlantillaProyectoId",
                table: "EmpleadoPuestos",
                column: "PlantillaProyectoId",
                principalTable: "PlantillasProyectos",
                principalColumn: "PlantillaProyectoId",
                onDelete: ReferentialAction.Restrict);

            // With Cascade, deleting a person from Personas also deletes every stage whose
            // EmpleadoId matches them.
            migrationBuilder.AddForeignKey(
                name: "FK_Etapas_Personas_EmpleadoId",
                table: "Etapas",
                column: "EmpleadoId",
                principalTable: "Personas",
                principalColumn: "PersonaId",
                onDelete: ReferentialAction.Cascade);

            // With Cascade, deleting a template deletes all projects built from it. Combined with
            // the Restrict on EmpleadoPuestos, a template that still has positions attached cannot
            // be deleted, so its projects are not deleted either.
            migrationBuilder.AddForeignKey(
                name: "FK_Proyectos_PlantillasProyectos_PlantillaProyectoId",
                table: "Proyectos",
                column: "PlantillaProyectoId",
                principalTable: "PlantillasProyectos",
                principalColumn: "PlantillaProyectoId",
                onDelete: ReferentialAction.Cascade);
        }
    }
}
