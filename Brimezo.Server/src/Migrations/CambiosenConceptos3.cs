/*
 * Applies and reverses one schema step on the MatrizdeUtilidades table: it indexes two Conceptos
 * reference columns, binds each to Conceptos with its own delete rule, and rewrites one
 * AspNetRoles row's ConcurrencyStamp. Up builds the indexes before the constraints, and Down
 * removes them in the opposite order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210913201450_CambiosenConceptos3")]
    public partial class CambiosenConceptos3 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Up writes a new stamp and Down writes back the earlier value, so the row matches
            // whichever migration state is applied.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caf5751e-6c59-40a0-9efa-f3970ba1706f");

            migrationBuilder.CreateIndex(
                name: "IX_MatrizdeUtilidades_TipoEspecialidadId",
                table: "MatrizdeUtilidades",
                column: "TipoEspecialidadId");

            migrationBuilder.CreateIndex(
                name: "IX_MatrizdeUtilidades_TipoPrecioId",
                table: "MatrizdeUtilidades",
                column: "TipoPrecioId");

            // With Cascade, deleting a Conceptos row also deletes every matrix row whose
            // TipoEspecialidadId points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoEspecialidadId",
                table: "MatrizdeUtilidades",
                column: "TipoEspecialidadId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.Cascade);

            // With Restrict, deleting a Conceptos row fails while any matrix row still refers to
            // it through TipoPrecioId.
            migrationBuilder.AddForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoPrecioId",
                table: "MatrizdeUtilidades",
                column: "TipoPrecioId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Undoes Up in reverse, so each foreign key is gone before the index on its column is
        /// dropped.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoEspecialidadId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropForeignKey(
                name: "FK_MatrizdeUtilidades_Conceptos_TipoPrecioId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropIndex(
                name: "IX_MatrizdeUtilidades_TipoEspecialidadId",
                table: "MatrizdeUtilidades");

            migrationBuilder.DropIndex(
                name: "IX_MatrizdeUtilidades_TipoPrecioId",
                table: "MatrizdeUtilidades");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "4031448c-f714-4823-9d28-fc8556bdffc2");
        }
    }
}
