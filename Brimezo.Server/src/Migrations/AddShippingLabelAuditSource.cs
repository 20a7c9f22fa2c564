/*
 * Up adds a nullable uniqueidentifier column ArchivoId to ShippingLabelOcrJobs and Down drops it
 * again, so the two steps undo each other.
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
    [Migration("20260827233958_AddShippingLabelAuditSource")]
    public partial class AddShippingLabelAuditSource : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows get NULL and no default is needed; no index or foreign
            // key is created here.
            migrationBuilder.AddColumn<Guid>(
                name: "ArchivoId",
                table: "ShippingLabelOcrJobs",
                type: "uniqueidentifier",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored values are lost, and reapplying Up brings every row back as NULL.
            migrationBuilder.DropColumn(
                name: "ArchivoId",
                table: "ShippingLabelOcrJobs");
        }
    }
}
