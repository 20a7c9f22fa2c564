/*
 * Entity Framework Core runs this schema step against SQL Server. Up renames the name column of
 * project references, then creates three link tables with composite keys, joining stages to
 * employees, stages to templates and tasks to employees. It indexes their lookup columns and
 * finally rewrites every stored reference name with a chain of SQL updates. The rename must come
 * first because the SQL refers to the new column name, and each update sees the result of the ones
 * before it. Down drops only the three link tables.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211202204605_RenovaciondeProyectos")]
    public partial class RenovaciondeProyectos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Renaming keeps the existing values in place; the SQL batch at the end then shortens
            // them.
            migrationBuilder.RenameColumn(
                name: "NombreGenerado",
                table: "ReferenciasProyectos",
                newName: "Nombre");

            migrationBuilder.CreateTable(
                name: "EtapaEmpleadosAsignados",
                columns: table => new
                {
                    EtapaId = table.Column<int>(type: "int", nullable: false),
                    EmpleadoId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key makes each stage–employee pair unique, and with cascade on
                    // both foreign keys the rows are removed when either the stage or the person
                    // is deleted.
                    table.PrimaryKey("PK_EtapaEmpleadosAsignados", x => new { x.EtapaId, x.EmpleadoId });
                    table.ForeignKey(
                        name: "FK_EtapaEmpleadosAsignados_Etapas_EtapaId",
                        column: x => x.EtapaId,
                        principalTable: "Etapas",
                        principalColumn: "EtapaId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_EtapaEmpleadosAsignados_Personas_EmpleadoId",
                        column: x => x.EmpleadoId,
                        principalTable: "Personas",
                        principalColumn: "PersonaId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "PlantillaEtapas",
                columns: table => new
                {
                    PlantillaProyectoId = table.Column<int>(type: "int", nullable: false),
                    EtapaId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // One row per template–stage pair; inserting the same pair twice is rejected
                    // by the key.
                    table.PrimaryKey("PK_PlantillaEtapas", x => new { x.PlantillaProyectoId, x.EtapaId });
                    table.ForeignKey(
                        name: "FK_PlantillaEtapas_Etapas_EtapaId",
                        column: x => x.EtapaId,
                        principalTable: "Etapas",
                        principalColumn: "EtapaId",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_PlantillaEtapas_PlantillasProyectos_PlantillaProyectoId",
                        column: x => x.PlantillaProyectoId,
                        principalTable: "PlantillasProyectos",
                        principalColumn: "PlantillaProyectoId",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "TareaEmpleadosAsignados",
                columns: table => new
                {
                    TareaId = table.Column<int>(type: "int", nullable: false),
                    EmpleadoId = table.Column<int>(type: "int", nullable: false),
                    EtapaId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed by task and employee only, so an employee can be assigned to a task
                    // once; EtapaId is stored alongside but is not part of the key.
                    table.PrimaryKey("PK_TareaEmpleadosAsignados", x => new { x.TareaId, x.EmpleadoId });
                    // Restrict on the stage link means deleting a stage still referenced here
                    // fails until these rows are removed, unlike the cascading task link below.
                    table.ForeignKey(
                        name: "FK_TareaEmpleadosAsignados_Etapas_EtapaId",
                        column: x => x.EtapaId,
                        principalTable: "Etapas",
                        principalColumn: "EtapaId",
                        onDelete: ReferentialAction.Restrict);
                    table.ForeignKey(
                        name: "FK_TareaEmpleadosAsignados_Tareas_TareaId",
                        column: x => x.TareaId,
                        principalTable: "Tareas",
                        principalColumn: "TareaId",
                        onDelete: ReferentialAction.Cascade);
                });

            // The primary key index already leads with EtapaId, so only the second key column
            // needs its own index for lookups by employee.
            migrationBuilder.CreateIndex(
                name: "IX_EtapaEmpleadosAsignados_EmpleadoId",
                table: "EtapaEmpleadosAsignados",
                column: "EmpleadoId");

            // PlantillaProyectoId leads the primary key, so EtapaId gets a separate index for
            // lookups by stage.
            migrationBuilder.CreateIndex(
                name: "IX_PlantillaEtapas_EtapaId",
                table: "PlantillaEtapas",
                column: "EtapaId");

            // EtapaId is outside this table's key, so it needs an index of its own.
            migrationBuilder.CreateIndex(
                name: "IX_TareaEmpleadosAsignados_EtapaId",
                table: "TareaEmpleadosAsignados",
                column: "EtapaId");

            // A bare _ in LIKE matches any one character, while [_] matches a literal underscore.
            // The 'RUTA' update keeps positions 4 through three before the marker: with the marker
            // at 12 the length is 6, so positions 4–9 remain. Its > 0 test skips names without the
            // marker, where CHARINDEX returns 0. Prefix rules meet at the second digit: 'RP12_X'
            // and 'PEP12_X' become '2_X', while 'PEP_12_X' becomes '_12_X' and then '2_X' via
            // '_[0-9][0-9]_%'. Suffix rules cut before the first marker match, which their LIKE
            // guarantees exists, so the length is never negative.
            migrationBuilder.Sql(@"
                UPDATE dbo.ReferenciasProyectos 
                SET Nombre = SUBSTRING(Nombre, 4, (CHARINDEX('RUTA', Nombre) - 6))
                WHERE (CHARINDEX('RUTA', Nombre) - 6) > 0;

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 4, 36)
                WHERE CHARINDEX('REMODELACION', Nombre) = 0 AND Nombre LIKE 'RP[0-9][0-9]_%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, CHARINDEX('REMODELACION', Nombre), 100)
                WHERE CHARINDEX('REMODELACION', Nombre) <> 0;

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 4, 100) 
                WHERE Nombre LIKE 'PEP[_][0-9][0-9][_]%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 5, 100)
                WHERE Nombre LIKE 'PEP[0-9][0-9][_]%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 9, 100)
                WHERE Nombre LIKE 'ProcSoft_[0-9][0-9][_]%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 3, 100)
                WHERE Nombre LIKE '_[0-9][0-9]_%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 2, 100)
                WHERE Nombre LIKE '-[0-9][0-9]_%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_SUCURSAL', Nombre) - 1)
                WHERE Nombre LIKE '%[_]SUCURSAL%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_SUC', Nombre) - 1)
                WHERE Nombre LIKE '%[_]SUC%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 3, LEN(Nombre))
                WHERE Nombre LIKE '[_]%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_CLIENT', Nombre) - 1)
                WHERE Nombre LIKE '%[_]CLIENT%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_SALIDA', Nombre) - 1)
                WHERE Nombre LIKE '%[_]SALIDA%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_VALIDACION', Nombre) - 1)
                WHERE Nombre LIKE '%[_]VALIDACION%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_PCROM', Nombre) - 1)
                WHERE Nombre LIKE '%[_]PCROM%';

                UPDATE dbo.ReferenciasProyectos SET Nombre = SUBSTRING(Nombre, 1, CHARINDEX('_RENOVACION', Nombre) - 1)
                WHERE Nombre LIKE '%[_]RENOVACION%';
            ");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the tables discards every assignment row; none of the three references
            // another, so the drop order does not matter.
            migrationBuilder.DropTable(
                name: "EtapaEmpleadosAsignados");

            migrationBuilder.DropTable(
                name: "PlantillaEtapas");

            migrationBuilder.DropTable(
                name: "TareaEmpleadosAsignados");
        }
    }
}
