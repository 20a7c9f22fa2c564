/*
 * Adds an optional ledger-account link to bank movements and creates the per-tenant bank
 * classification rules table, each step in an order the database accepts. Up adds the column,
 * builds the rules table with its own foreign key, adds indexes, and only then constrains the
 * movements column. Down undoes this in reverse, removing each dependent object before what it
 * depends on.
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
    [Migration("20260708061931_InbursaYReglasClasificacion")]
    public partial class InbursaYReglasClasificacion : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing movements simply get NULL and need no default value or
            // backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "CuentaContableId",
                table: "MovimientosBancarios",
                type: "uniqueidentifier",
                nullable: true);

            // CuentaContableId is nullable here too, so a rule can exist without a target account.
            // Motivo has no length limit, while Patron is capped at 200 characters and is
            // required.
            migrationBuilder.CreateTable(
                name: "ReglasClasificacionBancaria",
                columns: table => new
                {
                    ReglaClasificacionBancariaId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    InquilinoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Patron = table.Column<string>(type: "nvarchar(200)", maxLength: 200, nullable: false),
                    AplicaA = table.Column<int>(type: "int", nullable: false),
                    Accion = table.Column<int>(type: "int", nullable: false),
                    CuentaContableId = table.Column<Guid>(type: "uniqueidentifier", nullable: true),
                    Motivo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Activa = table.Column<bool>(type: "bit", nullable: false),
                    Prioridad = table.Column<int>(type: "int", nullable: false),
                    FechaCreacion = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // The rule's Guid id is the key, and nothing makes a pattern unique per
                    // tenant, so duplicate patterns are allowed.
                    table.PrimaryKey("PK_ReglasClasificacionBancaria", x => x.ReglaClasificacionBancariaId);
                    // With NoAction, deleting a ledger account that a rule still points to fails
                    // instead of cascading or nulling the rule's reference.
                    table.ForeignKey(
                        name: "FK_ReglasClasificacionBancaria_CuentasContables_CuentaContableId",
                        column: x => x.CuentaContableId,
                        principalTable: "CuentasContables",
                        principalColumn: "CuentasContablesId",
                        onDelete: ReferentialAction.NoAction);
                });

            // Indexes the foreign key column so lookups and delete checks against CuentasContables
            // do not need to scan every movement.
            migrationBuilder.CreateIndex(
                name: "IX_MovimientosBancarios_CuentaContableId",
                table: "MovimientosBancarios",
                column: "CuentaContableId");

            migrationBuilder.CreateIndex(
                name: "IX_ReglasClasificacionBancaria_CuentaContableId",
                table: "ReglasClasificacionBancaria",
                column: "CuentaContableId");

            // InquilinoId comes first, so this index serves queries that filter by tenant alone or
            // by tenant plus active flag.
            migrationBuilder.CreateIndex(
                name: "IX_ReglasClasificacionBancaria_InquilinoId_Activa",
                table: "ReglasClasificacionBancaria",
                columns: new[] { "InquilinoId", "Activa" });

            // Added last, after the column and its index exist, and with NoAction like the rules
            // table's key.
            migrationBuilder.AddForeignKey(
                name: "FK_MovimientosBancarios_CuentasContables_CuentaContableId",
                table: "MovimientosBancarios",
                column: "CuentaContableId",
                principalTable: "CuentasContables",
                principalColumn: "CuentasContablesId",
                onDelete: ReferentialAction.NoAction);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Must come first, because SQL Server will not drop a column or its index while a
            // constraint still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_MovimientosBancarios_CuentasContables_CuentaContableId",
                table: "MovimientosBancarios");

            // Dropping the table also removes its own foreign key and indexes, so they need no
            // separate steps.
            migrationBuilder.DropTable(
                name: "ReglasClasificacionBancaria");

            migrationBuilder.DropIndex(
                name: "IX_MovimientosBancarios_CuentaContableId",
                table: "MovimientosBancarios");

            // Dropped only after its index, since SQL Server refuses to drop a column that an
            // index still uses; any stored account links are lost.
            migrationBuilder.DropColumn(
                name: "CuentaContableId",
                table: "MovimientosBancarios");
        }
    }
}
