/*
 * Schema change that adds a contract cart with a lifetime, plus cart lines that tie an instalment
 * contract to a quantity and amounts with and without tax. Up creates the cart table before the
 * line table, because the line table's foreign key points at the cart. It also adds the cart link
 * column and its foreign key on Contratos, indexes the foreign-key columns and rewrites one role's
 * concurrency stamp. Down drops the foreign key on Contratos first, then both tables, then the
 * Contratos index and column, and puts the old stamp back.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211008165831_Parcialidades2")]
    public partial class Parcialidades2 : Migration
    {
        /// <summary>
        /// Applies the schema change; the ContratoenParcialidades table must already exist for the
        /// cascade key below to be created.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Cart header: UltimoAcceso holds a datetime2 with no time zone, and
            // TiempoDeVidaEnSegundos is a whole number of seconds, so 3600 stands for one hour.
            migrationBuilder.CreateTable(
                name: "CarritoContratoParcialidad",
                columns: table => new
                {
                    CarritoContratoParcialidadId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UltimoAcceso = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TiempoDeVidaEnSegundos = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The cart's Guid is the primary key.
                    table.PrimaryKey("PK_CarritoContratoParcialidad", x => x.CarritoContratoParcialidadId);
                });

            // Cart line: both amount columns are decimal(18,2), so SQL Server stores them with two
            // decimal places and rounds extra digits (12.345 becomes 12.35).
            migrationBuilder.CreateTable(
                name: "ContratoCarritos",
                columns: table => new
                {
                    ContratoCarritoId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ContratoenParcialidadesId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    VerImporteConImpuestos = table.Column<bool>(type: "bit", nullable: false),
                    Cantidad = table.Column<int>(type: "int", nullable: false),
                    ImporteSinImpuestos = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    ImporteConImpuestos = table.Column<decimal>(type: "decimal(18,2)", nullable: false),
                    CarritoContratoParcialidadId = table.Column<Guid>(type: "uniqueidentifier", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContratoCarritos", x => x.ContratoCarritoId);
                    // The cart link column is nullable, so a line can exist without a cart;
                    // Restrict makes deleting a cart fail while lines still point at it.
                    table.ForeignKey(
                        name: "FK_ContratoCarritos_CarritoContratoParcialidad_CarritoContratoParcialidadId",
                        column: x => x.CarritoContratoParcialidadId,
                        principalTable: "CarritoContratoParcialidad",
                        principalColumn: "CarritoContratoParcialidadId",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade means deleting an instalment contract also deletes every cart line
                    // that refers to it.
                    table.ForeignKey(
                        name: "FK_ContratoCarritos_ContratoenParcialidades_ContratoenParcialidadesId",
                        column: x => x.ContratoenParcialidadesId,
                        principalTable: "ContratoenParcialidades",
                        principalColumn: "ContratoenParcialidadesId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Sets a new concurrency stamp on one seeded role row, matched by its Id.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "3ad110f4-01a5-46dd-a1a8-b49052331d32");

            migrationBuilder.AddColumn<Guid>(
                name: "CarritoContratoParcialidadId",
                table: "Contratos",
                type: "uniqueidentifier",
                nullable: true);

            // Indexes the cart link column on the Contratos table.
            migrationBuilder.CreateIndex(
                name: "IX_Contratos_CarritoContratoParcialidadId",
                table: "Contratos",
                column: "CarritoContratoParcialidadId");

            migrationBuilder.AddForeignKey(
                name: "FK_Contratos_CarritoContratoParcialidad_CarritoContratoParcialidadId",
                table: "Contratos",
                column: "CarritoContratoParcialidadId",
                principalTable: "CarritoContratoParcialidad",
                principalColumn: "CarritoContratoParcialidadId",
                onDelete: ReferentialAction.Restrict);

            // Indexes the nullable cart link so lookups of a cart's lines avoid a table scan.
            migrationBuilder.CreateIndex(
                name: "IX_ContratoCarritos_CarritoContratoParcialidadId",
                table: "ContratoCarritos",
                column: "CarritoContratoParcialidadId");

            migrationBuilder.CreateIndex(
                name: "IX_ContratoCarritos_ContratoenParcialidadesId",
                table: "ContratoCarritos",
                column: "ContratoenParcialidadesId");
        }

        /// <summary>
        /// Reverses the schema change in dependency order.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The key on Contratos that references the cart table is dropped first, because the
            // cart table cannot be dropped while a foreign key points at it.
            migrationBuilder.DropForeignKey(
                name: "FK_Contratos_CarritoContratoParcialidad_CarritoContratoParcialidadId",
                table: "Contratos");

            // Cart lines go before carts because they hold the foreign key to the cart table.
            migrationBuilder.DropTable(
                name: "ContratoCarritos");

            migrationBuilder.DropTable(
                name: "CarritoContratoParcialidad");

            migrationBuilder.DropIndex(
                name: "IX_Contratos_CarritoContratoParcialidadId",
                table: "Contratos");

            migrationBuilder.DropColumn(
                name: "CarritoContratoParcialidadId",
                table: "Contratos");

            // Puts back the role's previous concurrency stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "94cb7b4d-3426-4961-b9c9-db1d6b92356a");
        }
    }
}
