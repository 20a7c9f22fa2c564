/*
 * Up and Down mirror each other on the Clase_Contrato_At_Cl table, so reverting after applying
 * restores its earlier shape, though any dates stored in the two columns are lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;
using System;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211006213019_ClaseContrato2")]
    public partial class ClaseContrato2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CLR type is DateTime but the store type is datetimeoffset; being nullable,
            // existing rows get NULL and need no default.
            migrationBuilder.AddColumn<DateTime>(
                name: "Aviso_Suscripcion_Hasta",
                table: "Clase_Contrato_At_Cl",
                type: "datetimeoffset",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "Suscripcion_Hasta",
                table: "Clase_Contrato_At_Cl",
                type: "datetimeoffset",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Either drop can run first, since neither column depends on the other.
            migrationBuilder.DropColumn(
                name: "Aviso_Suscripcion_Hasta",
                table: "Clase_Contrato_At_Cl");

            migrationBuilder.DropColumn(
                name: "Suscripcion_Hasta",
                table: "Clase_Contrato_At_Cl");
        }
    }
}
