/*
 * Removes the optional link from employee positions (EmpleadoPuestos) to project templates
 * (PlantillasProyectos) by dropping its foreign key, then its index, then the PlantillaProyectoId
 * column, and rewrites the ConcurrencyStamp of one seeded AspNetRoles row. Down rebuilds the same
 * pieces in reverse order and puts the earlier stamp back.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211203152551_RenovaciondeProyectoscinco")]
    public partial class RenovaciondeProyectoscinco : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) {
            // The foreign key goes first because it depends on the column.
            migrationBuilder.DropForeignKey(
                name: "FK_EmpleadoPuestos_PlantillasProyectos_PlantillaProyectoId",
                table: "EmpleadoPuestos");

            migrationBuilder.DropIndex(
                name: "IX_EmpleadoPuestos_PlantillaProyectoId",
                table: "EmpleadoPuestos");

            // Dropping the column discards every stored template link, and Down cannot bring those
            // values back.
            migrationBuilder.DropColumn(
                name: "PlantillaProyectoId",
                table: "EmpleadoPuestos");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "eb402fd6-56c8-4fea-93a6-0fb305f8a7b1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) {
            // The column is restored as nullable, so existing rows come back with null links.
            migrationBuilder.AddColumn<Guid>(
                name: "PlantillaProyectoId",
                table: "EmpleadoPuestos",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "26967d88-af56-4d0f-8cee-e97146994f4d");

            // The index and then the key are created only after the column exists.
            migrationBuilder.CreateIndex(
                name: "IX_EmpleadoPuestos_PlantillaProyectoId",
                table: "EmpleadoPuestos",
                column: "PlantillaProyectoId");

            // Restrict blocks deleting a template that a position still references.
            migrationBuilder.AddForeignKey(
                name: "FK_EmpleadoPuestos_PlantillasProyectos_PlantillaProyectoId",
                table: "EmpleadoPuestos",
                column: "PlantillaProyectoId",
                principalTable: "PlantillasProyectos",
                principalColumn: "PlantillaProyectoId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
