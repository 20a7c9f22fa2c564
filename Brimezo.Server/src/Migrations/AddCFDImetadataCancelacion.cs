/*
 * Schema migration applied by Entity Framework Core against the ApplicationDbContext model. Up
 * changes the CFDImetadata table and one seeded role row, and Down undoes the same steps, so the
 * two must stay mirror images. Any change to one method needs the matching change in the other.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;
using System;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260505072140_AddCFDImetadataCancelacion")]
    public partial class AddCFDImetadataCancelacion : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of false, so rows already in the table receive false
            // instead of causing the add to fail.
            migrationBuilder.AddColumn<bool>(
                name: "Cancelada",
                table: "CFDImetadata",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows hold NULL here and in FechaCancelacion until written.
            migrationBuilder.AddColumn<string>(
                name: "EstadoCancelacion",
                table: "CFDImetadata",
                type: "nvarchar(max)",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FechaCancelacion",
                table: "CFDImetadata",
                type: "datetime2",
                nullable: true);

            // Changes only the ConcurrencyStamp of the role whose Id matches; the role's other
            // columns stay as they are.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "caaabcf0-3216-483a-8f14-cfe7fb758ce8");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any cancellation data stored in these columns.
            migrationBuilder.DropColumn(
                name: "Cancelada",
                table: "CFDImetadata");

            migrationBuilder.DropColumn(
                name: "EstadoCancelacion",
                table: "CFDImetadata");

            migrationBuilder.DropColumn(
                name: "FechaCancelacion",
                table: "CFDImetadata");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "85984c43-8b64-4ee2-8343-7a90acdbfc4b");
        }
    }
}
