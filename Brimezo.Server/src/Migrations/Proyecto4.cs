/*
 * Applying this migration removes the integer status column EstadoparaProyectos from Tareas,
 * Proyectos, Etapas, Entregas and Actividades, renames the two date columns of Entregas, adds
 * nullable datetime2 end-date columns, and overwrites one role's ConcurrencyStamp. Entity
 * Framework Core runs Up when the migration is applied and Down when it is reverted. Each method's
 * steps run in the order written. Down undoes Up in mirror order: it drops the added columns,
 * renames the Entregas columns back, re-adds the status columns and writes the earlier stamp back.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211111202732_Proyecto4")]
    public partial class Proyecto4 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards its stored values. Down re-creates the column with
            // default 0, so rows come back with 0 rather than their former status.
            migrationBuilder.DropColumn(
                name: "EstadoparaProyectos",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "EstadoparaProyectos",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "EstadoparaProyectos",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "EstadoparaProyectos",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "EstadoparaProyectos",
                table: "Actividades");

            // Only the name changes, so each row keeps its values. Whatever was in Inicio is read
            // as FechaInicio afterwards, and whatever was in Final is read as FechadeTermino.
            migrationBuilder.RenameColumn(
                name: "Inicio",
                table: "Entregas",
                newName: "FechaInicio");

            migrationBuilder.RenameColumn(
                name: "Final",
                table: "Entregas",
                newName: "FechadeTermino");

            // Because the column is nullable, existing rows get NULL and no default value is
            // needed.
            migrationBuilder.AddColumn<DateTime>(
                name: "FechadeTermino",
                table: "Tareas",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechadeTermino",
                table: "Proyectos",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechadeTermino",
                table: "Etapas",
                type: "datetime2",
                nullable: true);

            // Entregas gets FechaFinal instead of FechadeTermino because the rename above already
            // gave that table a FechadeTermino column; adding a second one would clash.
            migrationBuilder.AddColumn<DateTime>(
                name: "FechaFinal",
                table: "Entregas",
                type: "datetime2",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechadeTermino",
                table: "Actividades",
                type: "datetime2",
                nullable: true);

            // Only the ConcurrencyStamp of the AspNetRoles row whose Id matches keyValue is
            // changed. If no row has that Id, nothing is updated.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "44b41b2a-741c-47e0-ba28-868670f95db2");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Tareas");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Proyectos");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Etapas");

            migrationBuilder.DropColumn(
                name: "FechaFinal",
                table: "Entregas");

            migrationBuilder.DropColumn(
                name: "FechadeTermino",
                table: "Actividades");

            // The Entregas FechadeTermino column is not dropped above because it is the renamed
            // Final column; renaming it back keeps its data.
            migrationBuilder.RenameColumn(
                name: "FechadeTermino",
                table: "Entregas",
                newName: "Final");

            migrationBuilder.RenameColumn(
                name: "FechaInicio",
                table: "Entregas",
                newName: "Inicio");

            // A non-nullable int needs a default for existing rows, so every row receives 0.
            migrationBuilder.AddColumn<int>(
                name: "EstadoparaProyectos",
                table: "Tareas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EstadoparaProyectos",
                table: "Proyectos",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EstadoparaProyectos",
                table: "Etapas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EstadoparaProyectos",
                table: "Entregas",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "EstadoparaProyectos",
                table: "Actividades",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Writes the role's previous stamp value back, reversing the update made in Up.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "6d75a9cf-4ea6-4e77-9f98-4381771906d7");
        }
    }
}
