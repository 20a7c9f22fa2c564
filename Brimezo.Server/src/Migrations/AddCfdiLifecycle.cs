/*
 * Adds nullable columns for invoice cancellation and replacement data, and removes them again on
 * rollback. Up adds one Guid column to SolicitudFacturas. On CFDImetadata it adds a
 * cancellation-request timestamp, an int cancellation reason and two Guid columns, each Guid
 * column with its own index. Down drops those two indexes before any columns. No foreign keys are
 * created, so the database does not check that a Guid points at an existing record.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations;

/// <inheritdoc />
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260901010639_AddCfdiLifecycle")]
public partial class AddCfdiLifecycle : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing rows get NULL here and no default value is needed.
        migrationBuilder.AddColumn<Guid>(
            name: "SustituyeComprobanteId",
            table: "SolicitudFacturas",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "FechaSolicitudCancelacion",
            table: "CFDImetadata",
            type: "datetime2",
            nullable: true);

        // Stored as a plain int; this migration gives no meaning to any of its values.
        migrationBuilder.AddColumn<int>(
            name: "MotivoCancelacion",
            table: "CFDImetadata",
            type: "int",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "SustituidoPorComprobanteId",
            table: "CFDImetadata",
            type: "uniqueidentifier",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "SustituyeComprobanteId",
            table: "CFDImetadata",
            type: "uniqueidentifier",
            nullable: true);

        // Separate indexes on both link columns let lookups run quickly whichever side of a
        // replacement is known.
        migrationBuilder.CreateIndex(
            name: "IX_CFDImetadata_SustituidoPorComprobanteId",
            table: "CFDImetadata",
            column: "SustituidoPorComprobanteId");

        migrationBuilder.CreateIndex(
            name: "IX_CFDImetadata_SustituyeComprobanteId",
            table: "CFDImetadata",
            column: "SustituyeComprobanteId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes go first because SQL Server refuses to drop a column that an index still uses.
        migrationBuilder.DropIndex(
            name: "IX_CFDImetadata_SustituidoPorComprobanteId",
            table: "CFDImetadata");

        migrationBuilder.DropIndex(
            name: "IX_CFDImetadata_SustituyeComprobanteId",
            table: "CFDImetadata");

        // Dropping a column discards its stored values, so rolling back and reapplying leaves
        // these columns NULL.
        migrationBuilder.DropColumn(
            name: "SustituyeComprobanteId",
            table: "SolicitudFacturas");

        migrationBuilder.DropColumn(
            name: "FechaSolicitudCancelacion",
            table: "CFDImetadata");

        migrationBuilder.DropColumn(
            name: "MotivoCancelacion",
            table: "CFDImetadata");

        migrationBuilder.DropColumn(
            name: "SustituidoPorComprobanteId",
            table: "CFDImetadata");

        migrationBuilder.DropColumn(
            name: "SustituyeComprobanteId",
            table: "CFDImetadata");
    }
}
