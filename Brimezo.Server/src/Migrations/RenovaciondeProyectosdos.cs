/*
 * Moves employee task assignments in TareaEmpleadosAsignados from a link to Etapas through EtapaId
 * to a link to Personas through EmpleadoId, and changes one AspNetRoles row's ConcurrencyStamp. Up
 * applies the change and Down undoes it, step for step in mirrored order. EmpleadoId must already
 * be a column, since Up only indexes it and adds its constraint.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211202224024_RenovaciondeProyectosdos")]
    public partial class RenovaciondeProyectosdos : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The foreign key goes first, then the index, because a column still referenced by
            // either cannot be dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_TareaEmpleadosAsignados_Etapas_EtapaId",
                table: "TareaEmpleadosAsignados");

            migrationBuilder.DropIndex(
                name: "IX_TareaEmpleadosAsignados_EtapaId",
                table: "TareaEmpleadosAsignados");

            // Dropping EtapaId discards each assignment's stage, and Down has no way to bring it
            // back.
            migrationBuilder.DropColumn(
                name: "EtapaId",
                table: "TareaEmpleadosAsignados");

            // Only the ConcurrencyStamp of this one seeded role changes, and Down writes the
            // earlier value back.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "04a42f93-cdee-4069-9d71-8151a122d72f");

            migrationBuilder.CreateIndex(
                name: "IX_TareaEmpleadosAsignados_EmpleadoId",
                table: "TareaEmpleadosAsignados",
                column: "EmpleadoId");

            // With Restrict, a Personas row cannot be deleted while any assignment still points to
            // it.
            migrationBuilder.AddForeignKey(
                name: "FK_TareaEmpleadosAsignados_Personas_EmpleadoId",
                table: "TareaEmpleadosAsignados",
                column: "EmpleadoId",
                principalTable: "Personas",
                principalColumn: "PersonaId",
                onDelete: ReferentialAction.Restrict);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_TareaEmpleadosAsignados_Personas_EmpleadoId",
                table: "TareaEmpleadosAsignados");

            migrationBuilder.DropIndex(
                name: "IX_TareaEmpleadosAsignados_EmpleadoId",
                table: "TareaEmpleadosAsignados");

            // EtapaId returns as nullable, so existing rows get null and still pass the restored
            // foreign key, though their stages stay lost.
            migrationBuilder.AddColumn<Guid>(
                name: "EtapaId",
                table: "TareaEmpleadosAsignados",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "fa0530b1-a0d7-47a2-a806-6140d6f42dc6");

            migrationBuilder.CreateIndex(
                name: "IX_TareaEmpleadosAsignados_EtapaId",
                table: "TareaEmpleadosAsignados",
                column: "EtapaId");

            // As in Up, Restrict blocks deleting an Etapas row that an assignment still
            // references.
            migrationBuilder.AddForeignKey(
                name: "FK_TareaEmpleadosAsignados_Etapas_EtapaId",
                table: "TareaEmpleadosAsignados",
                column: "EtapaId",
                principalTable: "Etapas",
                principalColumn: "EtapaId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
