/*
 * Moves the CFDImetadata table's primary key from its own CFDImetadataId column to the renamed
 * voucher column, renames the link columns in place and drops OrigendelArchivo. It also refreshes
 * one seeded role's concurrency stamp, and Down reverses each step. Renames keep existing values,
 * so rows stay linked to the same payments and orders under new names. Order matters in both
 * methods because a key must be dropped before its column is dropped or replaced.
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
    [Migration("20230110072252_CFDIMetadata3")]
    public partial class CFDIMetadata3 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The key is removed first because its column, CFDImetadataId, is dropped next, and a
            // column inside a primary key cannot be dropped.
            migrationBuilder.DropPrimaryKey(
                name: "PK_CFDImetadata",
                table: "CFDImetadata");

            migrationBuilder.DropColumn(
                name: "CFDImetadataId",
                table: "CFDImetadata");

            // Values in this column are discarded, and Down re-adds the column without recovering
            // them.
            migrationBuilder.DropColumn(
                name: "OrigendelArchivo",
                table: "CFDImetadata");

            migrationBuilder.RenameColumn(
                name: "TransaccionArticulosId",
                table: "CFDImetadata",
                newName: "PagoId");

            migrationBuilder.RenameColumn(
                name: "OrdenId",
                table: "CFDImetadata",
                newName: "OrdenVentaId");

            migrationBuilder.RenameColumn(
                name: "InquilinoId",
                table: "CFDImetadata",
                newName: "OrdenCompraId");

            migrationBuilder.RenameColumn(
                name: "FacturaId",
                table: "CFDImetadata",
                newName: "ComprobanteId");

            // The key is rebuilt on the renamed FacturaId values, so they must already be non-null
            // and distinct per row or this step fails.
            migrationBuilder.AddPrimaryKey(
                name: "PK_CFDImetadata",
                table: "CFDImetadata",
                column: "ComprobanteId");

            // Sets the seeded role's stamp to the value the model now holds, and Down writes back
            // the earlier stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "e6a2d95c-7a01-46f5-ad32-01516184c51d");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the renames so the key can move back to CFDImetadataId once that
            // column exists again.
            migrationBuilder.DropPrimaryKey(
                name: "PK_CFDImetadata",
                table: "CFDImetadata");

            migrationBuilder.RenameColumn(
                name: "PagoId",
                table: "CFDImetadata",
                newName: "TransaccionArticulosId");

            migrationBuilder.RenameColumn(
                name: "OrdenVentaId",
                table: "CFDImetadata",
                newName: "OrdenId");

            migrationBuilder.RenameColumn(
                name: "OrdenCompraId",
                table: "CFDImetadata",
                newName: "InquilinoId");

            migrationBuilder.RenameColumn(
                name: "ComprobanteId",
                table: "CFDImetadata",
                newName: "FacturaId");

            // Both re-added columns are non-nullable, so existing rows take the given defaults.
            migrationBuilder.AddColumn<Guid>(
                name: "CFDImetadataId",
                table: "CFDImetadata",
                type: "uniqueidentifier",
                nullable: false,
                defaultValueSql: "NEWID()");

            migrationBuilder.AddColumn<bool>(
                name: "OrigendelArchivo",
                table: "CFDImetadata",
                type: "bit",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddPrimaryKey(
                name: "PK_CFDImetadata",
                table: "CFDImetadata",
                column: "CFDImetadataId");

            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "bdb8fd0b-70a2-4bf4-aadb-733ce567f3e4");
        }
    }
}
