/*
 * Adds three nullable attachment columns to OrdenTrabajoInteracciones when applied and drops them
 * on rollback; EF Core picks Up or Down by the migration identifier.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations;

/// <summary>
/// EF Core orders migrations by identifier, so this timestamp prefix runs it after
/// AddInteraccionCategoria.
/// </summary>
[DbContext(typeof(ApplicationDbContext))]
[Migration("20260906120000_AddInteraccionAdjunto")]
public class AddInteraccionAdjunto : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing interaction rows simply get NULL and no default value is needed.
        migrationBuilder.AddColumn<Guid>(
            name: "ArchivoId",
            table: "OrdenTrabajoInteracciones",
            type: "uniqueidentifier",
            nullable: true);

        // nvarchar(max) puts no length limit on stored file names or types.
        migrationBuilder.AddColumn<string>(
            name: "ArchivoNombre",
            table: "OrdenTrabajoInteracciones",
            type: "nvarchar(max)",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ArchivoTipo",
            table: "OrdenTrabajoInteracciones",
            type: "nvarchar(max)",
            nullable: true);
    }

    /// <summary>
    /// Removes exactly the three columns Up adds, discarding any attachment data they hold.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ArchivoId",
            table: "OrdenTrabajoInteracciones");

        migrationBuilder.DropColumn(
            name: "ArchivoNombre",
            table: "OrdenTrabajoInteracciones");

        migrationBuilder.DropColumn(
            name: "ArchivoTipo",
            table: "OrdenTrabajoInteracciones");
    }
}
