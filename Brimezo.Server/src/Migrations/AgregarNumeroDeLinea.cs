/*
 * Adds three columns to CFDImetadata and one to ArticuloCarritos, and sets one AspNetRoles row's
 * ConcurrencyStamp; Down reverses each step, so the two methods must stay exact mirrors.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

[DbContext(typeof(ApplicationDbContext))]
[Migration("20240625143522_AgregarNumeroDeLinea")]
public partial class AgregarNumeroDeLinea : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder mB)
    {
        // The column is non-nullable, so existing rows get the minimum DateTime value; datetime2
        // is needed because SQL Server's datetime type cannot store that value.
        mB.AddColumn<DateTime>("FechaEmision", "CFDImetadata", type: "datetime2", nullable: false, defaultValue: new DateTime(1, 1, 1, 0, 0, 0, 0, DateTimeKind.Unspecified));
        // Folio and Serie are nullable, so existing rows receive NULL and need no default.
        mB.AddColumn<string>("Folio", "CFDImetadata", type: "nvarchar(max)", nullable: true);
        mB.AddColumn<string>("Serie", "CFDImetadata", type: "nvarchar(max)", nullable: true);

        // Every existing cart item starts at 0, so rows already present all share the same line
        // number.
        mB.AddColumn<int>(
            name: "NumeroDeLinea",
            table: "ArticuloCarritos",
            type: "int",
            nullable: false,
            defaultValue: 0);

        // Only the ConcurrencyStamp column of the single row matching this Id changes.
        mB.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "7e03ca22-0332-405f-8231-dd25a25893e6");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder mB)
    {
        // Dropping these columns discards any values written to them since Up ran.
        mB.DropColumn("FechaEmision", "CFDImetadata");
        mB.DropColumn("Folio", "CFDImetadata");
        mB.DropColumn("Serie", "CFDImetadata");

        mB.DropColumn("NumeroDeLinea", "ArticuloCarritos");

        mB.UpdateData(
            table: "AspNetRoles",
            keyColumn: "Id",
            keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
            column: "ConcurrencyStamp",
            value: "e6a2d95c-7a01-46f5-ad32-01516184c51d");
    }
}
