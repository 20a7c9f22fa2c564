/*
 * Adds a nullable text column to the cart-items table when applied and removes it when reverted;
 * the attributes tie this migration to ApplicationDbContext.
 */
#pragma warning disable CA1861, CS0618, IDE0053
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260706051038_ArticuloCarritoEspecificacion")]
    public partial class ArticuloCarritoEspecificacion : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable means rows already in the table simply hold NULL, so no default value is
            // needed.
            migrationBuilder.AddColumn<string>(
                name: "Especificacion",
                table: "ArticuloCarritos",
                type: "nvarchar(max)",
                nullable: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored specification text is lost on revert.
            migrationBuilder.DropColumn(
                name: "Especificacion",
                table: "ArticuloCarritos");
        }
    }
}
