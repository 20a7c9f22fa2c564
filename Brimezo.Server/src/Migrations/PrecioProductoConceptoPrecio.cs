/*
 * Adds an optional link from each PrecioProductos row to a Conceptos row, made of a nullable
 * ConceptoPrecioId column, an index on it and a foreign key to Conceptos.ConceptoId. Down removes
 * these three pieces in reverse order.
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
    [Migration("20260509120000_PrecioProductoConceptoPrecio")]
    public class PrecioProductoConceptoPrecio : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable so that existing price rows need no value: they get NULL, which the foreign
            // key accepts.
            migrationBuilder.AddColumn<Guid>(
                name: "ConceptoPrecioId",
                table: "PrecioProductos",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_PrecioProductos_ConceptoPrecioId",
                table: "PrecioProductos",
                column: "ConceptoPrecioId");

            // With NoAction, deleting a Conceptos row that a price still points at fails, and
            // nothing is cascaded or set to NULL.
            migrationBuilder.AddForeignKey(
                name: "FK_PrecioProductos_Conceptos_ConceptoPrecioId",
                table: "PrecioProductos",
                column: "ConceptoPrecioId",
                principalTable: "Conceptos",
                principalColumn: "ConceptoId",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key and the index come off before the column, because SQL Server will not drop a
            // column that they depend on.
            migrationBuilder.DropForeignKey(
                name: "FK_PrecioProductos_Conceptos_ConceptoPrecioId",
                table: "PrecioProductos");

            migrationBuilder.DropIndex(
                name: "IX_PrecioProductos_ConceptoPrecioId",
                table: "PrecioProductos");

            // Any concept links stored on prices are lost here.
            migrationBuilder.DropColumn(
                name: "ConceptoPrecioId",
                table: "PrecioProductos");
        }
    }
}
