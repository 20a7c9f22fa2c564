/*
 * Replaces three optional catalog references in the ConfiguraciondelSistema table (FormadePagoId,
 * MetododePagoId and UsodeCfdiId, each with its index and foreign key) with a single required int
 * column, TipoConcepto. Up removes dependent objects before the columns they depend on, then adds
 * the new column and rewrites one role's ConcurrencyStamp. Down reverses each step in the opposite
 * order. Either direction changes only the schema and that one stamp. The old reference values are
 * not carried over or converted.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20210914152922_TipodeConceptos")]
    public partial class TipodeConceptos : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign keys are dropped first because SQL Server refuses to drop a column that
            // a constraint still references. These three match the three keys that Down recreates
            // by the same names.
            migrationBuilder.DropForeignKey(
                name: "FK_ConfiguraciondelSistema_FormasdePago_FormadePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropForeignKey(
                name: "FK_ConfiguraciondelSistema_MetodosdePago_MetododePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropForeignKey(
                name: "FK_ConfiguraciondelSistema_UsodeCfdis_UsodeCfdiId",
                table: "ConfiguraciondelSistema");

            // The indexes go next for the same reason: a column cannot be dropped while an index
            // still covers it.
            migrationBuilder.DropIndex(
                name: "IX_ConfiguraciondelSistema_FormadePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropIndex(
                name: "IX_ConfiguraciondelSistema_MetododePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropIndex(
                name: "IX_ConfiguraciondelSistema_UsodeCfdiId",
                table: "ConfiguraciondelSistema");

            // Dropping these columns throws away every stored reference, and Down has no way to
            // bring those values back.
            migrationBuilder.DropColumn(
                name: "FormadePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropColumn(
                name: "MetododePagoId",
                table: "ConfiguraciondelSistema");

            migrationBuilder.DropColumn(
                name: "UsodeCfdiId",
                table: "ConfiguraciondelSistema");

            // Because the column is non-nullable, defaultValue 0 lets it be added to a table that
            // already has rows. Every existing settings row starts with TipoConcepto equal to 0.
            migrationBuilder.AddColumn<int>(
                name: "TipoConcepto",
                table: "ConfiguraciondelSistema",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // This overwrites ConcurrencyStamp on the AspNetRoles row with this Id. Down writes
            // the earlier stamp back, so the two values must stay paired.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "11d28974-7eec-4ebf-9356-8a2082f7235e");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse order. The new column goes first, and then columns,
            // indexes and keys come back in the order they depend on each other.
            migrationBuilder.DropColumn(
                name: "TipoConcepto",
                table: "ConfiguraciondelSistema");

            // The column is re-added as a nullable uniqueidentifier, so after a rollback every
            // existing row holds null. A null value also satisfies the foreign key added below.
            migrationBuilder.AddColumn<System.Guid>(
                name: "FormadePagoId",
                table: "ConfiguraciondelSistema",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<System.Guid>(
                name: "MetododePagoId",
                table: "ConfiguraciondelSistema",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<System.Guid>(
                name: "UsodeCfdiId",
                table: "ConfiguraciondelSistema",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caf5751e-6c59-40a0-9efa-f3970ba1706f");

            // Indexes are created only after their columns exist, and before the foreign keys
            // built on those same columns.
            migrationBuilder.CreateIndex(
                name: "IX_ConfiguraciondelSistema_FormadePagoId",
                table: "ConfiguraciondelSistema",
                column: "FormadePagoId");

            migrationBuilder.CreateIndex(
                name: "IX_ConfiguraciondelSistema_MetododePagoId",
                table: "ConfiguraciondelSistema",
                column: "MetododePagoId");

            migrationBuilder.CreateIndex(
                name: "IX_ConfiguraciondelSistema_UsodeCfdiId",
                table: "ConfiguraciondelSistema",
                column: "UsodeCfdiId");

            // With Restrict, a FormasdePago row cannot be deleted while a settings row points to
            // it, and the two keys that follow work the same way. These names must match the ones
            // Up drops, or running Up again will fail.
            migrationBuilder.AddForeignKey(
                name: "FK_ConfiguraciondelSistema_FormasdePago_FormadePagoId",
                table: "ConfiguraciondelSistema",
                column: "FormadePagoId",
                principalTable: "FormasdePago",
                principalColumn: "FormadePagoId",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ConfiguraciondelSistema_MetodosdePago_MetododePagoId",
                table: "ConfiguraciondelSistema",
                column: "MetododePagoId",
                principalTable: "MetodosdePago",
                principalColumn: "MetododePagoId",
                onDelete: ReferentialAction.Restrict);

            migrationBuilder.AddForeignKey(
                name: "FK_ConfiguraciondelSistema_UsodeCfdis_UsodeCfdiId",
                table: "ConfiguraciondelSistema",
                column: "UsodeCfdiId",
                principalTable: "UsodeCfdis",
                principalColumn: "UsodeCfdiId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
