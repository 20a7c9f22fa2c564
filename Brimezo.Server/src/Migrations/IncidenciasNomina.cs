/*
 * Creates the IncidenciasNomina table with an identity key, process year, month and number,
 * employee and concept keys, an amount, status and capture columns, a block of NmIncNom columns
 * and a set of Crm-prefixed tracking columns, then adds two non-unique lookup indexes. EF Core's
 * migration runner calls Up when applying this migration and Down when reverting it, and the
 * attributes bind it to ApplicationDbContext. Up must create the table before the indexes, because
 * each CreateIndex refers to the table by name.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260725150811_IncidenciasNomina")]
    public partial class IncidenciasNomina : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IncidenciaNominaId is an identity starting at 1 and stepping by 1, so inserts leave
            // it to the database. ClaveEmpleado and ClaveConcepto are nullable, so nothing here
            // forces a row to have an employee or a concept. Valor is decimal(22,6), which allows
            // 16 digits before the point and 6 after: 1234.5 is stored as 1234.500000. NmIncNom06
            // is decimal(18,2), so any value is rounded to two places. The NmIncNom date columns
            // use datetime, which is coarser than the datetime2 used by FechaCaptura and the Crm
            // dates and cannot hold dates before 1753. CrmSyncStatus is set to 1 only when an
            // insert leaves that column out. CrmSyncAttempts and both bit columns have no default,
            // so every insert must supply them.
            migrationBuilder.CreateTable(
                name: "IncidenciasNomina",
                columns: table => new
                {
                    IncidenciaNominaId = table.Column<long>(type: "bigint", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    AnioProceso = table.Column<int>(type: "int", nullable: false),
                    MesProceso = table.Column<int>(type: "int", nullable: false),
                    NumeroProceso = table.Column<int>(type: "int", nullable: false),
                    ClaveEmpleado = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    ClaveConcepto = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    Valor = table.Column<decimal>(type: "decimal(22,6)", precision: 22, scale: 6, nullable: false),
                    CveNominaProgramada = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    Situacion = table.Column<int>(type: "int", nullable: false),
                    StatusBitacora = table.Column<string>(type: "nvarchar(60)", maxLength: 60, nullable: true),
                    UsuarioCaptura = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    FechaCaptura = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CveUsuarioCancela = table.Column<string>(type: "nvarchar(100)", maxLength: 100, nullable: true),
                    NmIncNom01 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom02 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom03 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom04 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom05 = table.Column<decimal>(type: "decimal(24,8)", precision: 24, scale: 8, nullable: true),
                    NmIncNom06 = table.Column<decimal>(type: "decimal(18,2)", nullable: true),
                    NmIncNom11 = table.Column<int>(type: "int", nullable: true),
                    Conciliacion = table.Column<int>(type: "int", nullable: true),
                    NmIncNom10 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom23 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom24 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom25 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom26 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom27 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom28 = table.Column<DateTime>(type: "datetime", nullable: true),
                    NmIncNom29 = table.Column<DateTime>(type: "datetime", nullable: true),
                    DbEstado = table.Column<int>(type: "int", nullable: true),
                    CrmSyncStatus = table.Column<int>(type: "int", nullable: false, defaultValue: 1),
                    CrmLastSyncAt = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmSyncAttempts = table.Column<int>(type: "int", nullable: false),
                    CrmLastError = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CrmLastWarning = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CrmUltimoPayload = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CrmUltimoRequest = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CrmUltimoResponse = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CrmRegistroRegistradoBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaPendienteBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmRegistroEditadoBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaEditadaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmRegistroDesmarcadoBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaDesmarcadaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmRegistroBajaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaBajaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmRegistroReactivadoBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaReactivadaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmRegistroCanceladoBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmMarcaCanceladaBrimeZo = table.Column<DateTime>(type: "datetime2", nullable: true),
                    CrmSincronizacionManual = table.Column<bool>(type: "bit", nullable: false),
                    CrmOperacionManual = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true),
                    CrmSincronizacionAutomatica = table.Column<bool>(type: "bit", nullable: false),
                    CrmOperacionAutomatica = table.Column<string>(type: "nvarchar(40)", maxLength: 40, nullable: true)
                },
                constraints: table =>
                {
                    // The primary key sits on the identity column, and SQL Server makes a primary
                    // key clustered unless told otherwise, so rows are stored in insertion order
                    // of their ids.
                    table.PrimaryKey("PK_IncidenciasNomina", x => x.IncidenciaNominaId);
                });

            // The index is non-unique, so one process can have many incidents. Its column order
            // means lookups can seek on NumeroProceso alone or on NumeroProceso plus MesProceso,
            // but a filter on AnioProceso alone cannot use it for a seek.
            migrationBuilder.CreateIndex(
                name: "IX_IncidenciasNomina_NumeroProceso_MesProceso_AnioProceso",
                table: "IncidenciasNomina",
                columns: new[] { "NumeroProceso", "MesProceso", "AnioProceso" });

            // This is a non-unique single-column index, so it serves filters by Situacion whatever
            // the process or employee.
            migrationBuilder.CreateIndex(
                name: "IX_IncidenciasNomina_Situacion",
                table: "IncidenciasNomina",
                column: "Situacion");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its primary key and both indexes, so Down needs no
            // separate DropIndex calls, but every stored incident and its Crm tracking data is
            // deleted with no way to restore them.
            migrationBuilder.DropTable(
                name: "IncidenciasNomina");
        }
    }
}
