/*
 * Removes the Conceptos table from the schema. Up drops the three foreign keys that point at it
 * from ConfiguracionAjustes and MatrizdeUtilidades, then the table, then the indexes behind those
 * keys, and rewrites one role's concurrency stamp. Down rebuilds the table and primary key, then
 * recreates the indexes and foreign keys. The attributes tie the migration to
 * ApplicationDbContext and give the identifier Entity Framework Core records once Up has run.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210913173847_CambiosenConceptos")]
    public partial class CambiosenConceptos : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The keys must go before the table, because SQL Server refuses to drop a table that a
            // foreign key constraint still references.
            migrationBuilder.DropForeignKey(
                name: "FK_ConfiguracionAjustes_Conceptos_ConceptoId",
                table: "ConfiguracionAjustes");

            migrationBuilder.DropForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoEspecialidadId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoPrecioId",
                table: "MatrizdeUtilidades");

            // Dropping the table discards every row in it, and Down recreates only the empty
            // structure.
            migrationBuilder.DropTable(
                name: "Conceptos");

            // These indexes sit on the referencing tables, so they outlive the table drop and are
            // removed separately while their columns stay.
            migrationBuilder.DropIndex(
                name: "IX_MatrizdeUtilidades_TipoEspecialidadId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropIndex(
                name: "IX_MatrizdeUtilidades_TipoPrecioId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropIndex(
                name: "IX_ConfiguracionAjustes_ConceptoId",
                table: "ConfiguracionAjustes");

            // Only the ConcurrencyStamp of the single AspNetRoles row with this key is
            // overwritten.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "c8d50bb1-2214-4016-bdad-2a6f09c8c4ac");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every column is non-nullable, so rows inserted later must supply all eight values.
            migrationBuilder.CreateTable(
                name: "Conceptos",
                columns: table => new
                {
                    ConceptoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Activo = table.Column<bool>(type: "bit", nullable: false),
                    Descripcion = table.Column<string>(type: "nvarchar(max)", nullable: false),
                    InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Jerarquia = table.Column<int>(type: "int", nullable: false),
                    Ordenar = table.Column<int>(type: "int", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    Valor = table.Column<string>(type: "nvarchar(max)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Conceptos", x => x.ConceptoId);
                });

            // Down writes a different stamp than Up, so each direction leaves the row with its own
            // fixed value.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "eb1f1531-bc18-4cd9-81d0-0d21a4dad41b");

            // The indexes keep the names Up removed and are built on the foreign key columns.
            migrationBuilder.CreateIndex(
                name: "IX_MatrizdeUtilidades_TipoEspecialidadId",
                table: "MatrizdeUtilidades",
                column: "TipoEspecialidadId");

            migrationBuilder.CreateIndex(
                name: "IX_MatrizdeUtilidades_TipoPrecioId",
                table: "MatrizdeUtilidades",
                column: "TipoPrecioId");

            migrationBuilder.CreateIndex(
                name: "IX_ConfiguracionAjustes_ConceptoId",
                table: "ConfiguracionAjustes",
                column: "ConceptoId");

            // The keys come last because they need Conceptos to exist, and since the new table is
            // empty, any existing ConceptoId value here without a matching row stops the revert.
            migrationBuilder.AddForeignKey(
                name: "FK_ConfiguracionAjustes_Conceptos_ConceptoId",
                table: "ConfiguracionAjustes",
                column: "ConceptoId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.Cascade);

            // With Cascade, deleting a Conceptos row also deletes every MatrizdeUtilidades row
            // that points at it through TipoEspecialidadId, while TipoPrecioId uses Restrict.
            migrationBuilder.AddForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoEspecialidadId",
                table: "MatrizdeUtilidades",
                column: "TipoEspecialidadId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.Cascade);

            migrationBuilder.AddForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoPrecioId",
                table: "MatrizdeUtilidades",
                column: "TipoPrecioId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
