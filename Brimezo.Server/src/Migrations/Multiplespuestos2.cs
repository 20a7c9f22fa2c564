/*
 * Up removes two columns from the Personas table and overwrites the ConcurrencyStamp of one
 * AspNetRoles row picked by its Id. Down mirrors each step in reverse, so migrating back gives the
 * same schema shape. Data is not restored: rows come back with empty columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20211130204027_Multiplespuestos2")]
    public partial class Multiplespuestos2 : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every value stored in it, and Down cannot recover them.
            migrationBuilder.DropColumn(
                name: "Num_SupervisorId",
                table: "Personas");

            migrationBuilder.DropColumn(
                name: "TipodePuesto",
                table: "Personas");

            // Only the role row whose Id equals keyValue is changed.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "40908543-fe6f-441f-9a45-63ad9cc2e64e");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable and has no default, existing rows can take it and
            // hold NULL.
            migrationBuilder.AddColumn<Guid>(
                name: "Num_SupervisorId",
                table: "Personas",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "TipodePuesto",
                table: "Personas",
                type: "int",
                nullable: true);

            // This writes back the stamp value the row held before Up ran.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "de49ff48-ebeb-40a0-80b8-a583023c5dd9");
        }
    }
}
