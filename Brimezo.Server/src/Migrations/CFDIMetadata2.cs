/*
 * Up renames two CFDImetadata columns, adds one nullable column and writes a fixed
 * ConcurrencyStamp into one AspNetRoles row; Down reverses each step, dropping the added column
 * before renaming the others back.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20230110070116_CFDIMetadata2")]
    public partial class CFDIMetadata2 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A rename keeps each row's stored value, so whatever Receptor held is read as
            // VersionCFDI afterwards, with no conversion.
            migrationBuilder.RenameColumn(
                name: "Receptor",
                table: "CFDImetadata",
                newName: "VersionCFDI");

            migrationBuilder.RenameColumn(
                name: "Emisor",
                table: "CFDImetadata",
                newName: "RFCReceptor");

            // Nullable with no default, so existing rows get null here and need no value supplied.
            migrationBuilder.AddColumn<string>(
                name: "RFCEmisor",
                table: "CFDImetadata",
                type: "nvarchar(max)",
                nullable: true);

            // Only the row with this Id changes, and the stamp is a literal rather than one
            // generated when the migration runs.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "bdb8fd0b-70a2-4bf4-aadb-733ce567f3e4");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping this column discards any values written to it since Up ran.
            migrationBuilder.DropColumn(
                name: "RFCEmisor",
                table: "CFDImetadata");

            migrationBuilder.RenameColumn(
                name: "VersionCFDI",
                table: "CFDImetadata",
                newName: "Receptor");

            migrationBuilder.RenameColumn(
                name: "RFCReceptor",
                table: "CFDImetadata",
                newName: "Emisor");

            // This targets the same role row as in Up but writes a different literal stamp.
            migrationBuilder.UpdateData(
                table: "AspNetRoles",
                keyColumn: "Id",
                keyValue: "f2e8377a-a95f-4e57-ac21-392bb3240cb4",
                column: "ConcurrencyStamp",
                value: "92561246-f794-4d3e-88c7-638a64e67071");
        }
    }
}
