/*
 * Makes each task's stage column mandatory by dropping the foreign key, altering the column and
 * re-adding the key, and also rewrites one seeded role's concurrency stamp; Down reverses both
 * changes in the same order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211111172945_Proyecto3")]
    public partial class Proyecto3 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The constraint depends on the column, so it is dropped before the column changes and
            // re-created afterwards.
            migrationBuilder.DropForeignKey(
                name: "FK_Tareas_Etapas_EtapaId",
                table: "Tareas");

            // Turning nullable into non-nullable needs a value for rows that still hold null, and
            // the default value supplies it.
            migrationBuilder.AlterColumn<Guid>(
                name: "EtapaId",
                table: "Tareas",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldNullable: true);

            // Matches one role row by its Id and overwrites only its stamp; Down writes back the
            // earlier stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "6d75a9cf-4ea6-4e77-9f98-4381771906d7");

            // Restrict makes deleting a stage fail while any task still points to it.
            migrationBuilder.AddForeignKey(
                name: "FK_Tareas_Etapas_EtapaId",
                table: "Tareas",
                column: "EtapaId",
                principalTable: "Etapas",
                principalColumn: "EtapaId",
                onDelete: ReferentialAction.Restrict);
        }

        /// <summary>
        /// Existing stage values stay in place; the column only regains null.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Tareas_Etapas_EtapaId",
                table: "Tareas");

            migrationBuilder.AlterColumn<Guid>(
                name: "EtapaId",
                table: "Tareas",
                type: "uniqueidentifier",
                nullable: true,
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caea647b-d8c5-4e84-b9b7-7758fefb9800");

            // Same key and delete rule as in Up, so after Down only nullability differs.
            migrationBuilder.AddForeignKey(
                name: "FK_Tareas_Etapas_EtapaId",
                table: "Tareas",
                column: "EtapaId",
                principalTable: "Etapas",
                principalColumn: "EtapaId",
                onDelete: ReferentialAction.Restrict);
        }
    }
}
