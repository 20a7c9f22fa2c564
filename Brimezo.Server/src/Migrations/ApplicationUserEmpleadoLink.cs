/*
 * Adds a nullable ApplicationUserId column to Personas, indexes it, and ties it to AspNetUsers
 * with a foreign key. Down removes these in reverse order, so the column is dropped only after
 * everything that references it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260518075800_ApplicationUserEmpleadoLink")]
    public partial class ApplicationUserEmpleadoLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The type has to match the referenced AspNetUsers Id for the foreign key to be
            // created. Existing rows get NULL.
            migrationBuilder.AddColumn<string>(
                name: "ApplicationUserId",
                table: "Personas",
                type: "nvarchar(450)",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Personas_ApplicationUserId",
                table: "Personas",
                column: "ApplicationUserId");

            // The NOT NULL filter lets one tenant have many unlinked persons. For example, two
            // rows with InquilinoId 1 and a NULL account are allowed, but two rows with
            // InquilinoId 1 and the same account are rejected.
            migrationBuilder.CreateIndex(
                name: "IX_Personas_InquilinoId_ApplicationUserId",
                table: "Personas",
                columns: new[] { "InquilinoId", "ApplicationUserId" },
                unique: true,
                filter: "[ApplicationUserId] IS NOT NULL");

            // SetNull only works because the column is nullable.
            migrationBuilder.AddForeignKey(
                name: "FK_Personas_AspNetUsers_ApplicationUserId",
                table: "Personas",
                column: "ApplicationUserId",
                principalTable: "AspNetUsers",
                principalColumn: "Id",
                onDelete: ReferentialAction.SetNull);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // SQL Server refuses to drop a column while a constraint or index still uses it.
            migrationBuilder.DropForeignKey(
                name: "FK_Personas_AspNetUsers_ApplicationUserId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_ApplicationUserId",
                table: "Personas");

            migrationBuilder.DropIndex(
                name: "IX_Personas_InquilinoId_ApplicationUserId",
                table: "Personas");

            // Any stored person-to-account links are lost here.
            migrationBuilder.DropColumn(
                name: "ApplicationUserId",
                table: "Personas");
        }
    }
}
