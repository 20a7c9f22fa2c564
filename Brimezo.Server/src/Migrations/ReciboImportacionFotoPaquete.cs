/*
 * Up adds a nullable package reference to the photos table, indexes it and binds it to the
 * packages table, while Down removes those three pieces in reverse order, so the column exists
 * before anything depends on it and outlives everything that does.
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
    [Migration("20260615054407_ReciboImportacionFotoPaquete")]
    public partial class ReciboImportacionFotoPaquete : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing photo rows stay valid and simply hold null until linked to a
            // package.
            migrationBuilder.AddColumn<Guid>(
                name: "ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_RecibosImportacionFotos_ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos",
                column: "ReciboImportacionPaqueteId");

            // NoAction makes SQL Server reject deleting a package that photos still reference,
            // instead of cascading or clearing their links.
            migrationBuilder.AddForeignKey(
                name: "FK_RecibosImportacionFotos_RecibosImportacionPaquetes_ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos",
                column: "ReciboImportacionPaqueteId",
                principalTable: "RecibosImportacionPaquetes",
                principalColumn: "ReciboImportacionPaqueteId",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the index and column because SQL Server refuses to drop a column that
            // a constraint or index still uses.
            migrationBuilder.DropForeignKey(
                name: "FK_RecibosImportacionFotos_RecibosImportacionPaquetes_ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos");

            migrationBuilder.DropIndex(
                name: "IX_RecibosImportacionFotos_ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos");

            // Any stored package links are lost here, and rerunning Up brings the column back
            // empty.
            migrationBuilder.DropColumn(
                name: "ReciboImportacionPaqueteId",
                table: "RecibosImportacionFotos");
        }
    }
}
