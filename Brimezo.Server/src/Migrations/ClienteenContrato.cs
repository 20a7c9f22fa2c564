/*
 * Links each Contrato row to an optional Cliente row through an indexed foreign key that deletes
 * contracts along with their client, and Down removes that link again.
 */
namespace Brimezo.Server.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20211012150911_ClienteenContrato")]
    public partial class ClienteenContrato : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <summary>
        /// Steps run as column, then index, then foreign key, because the index and key both refer
        /// to the new column.
        /// </summary>
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing contracts receive NULL and remain valid without a client.
            migrationBuilder.AddColumn<int>(
                name: "ClienteID",
                table: "Contrato",
                type: "int",
                nullable: true);
            migrationBuilder.CreateIndex(
                name: "IX_Contrato_ClienteID",
                table: "Contrato",
                column: "ClienteID");
            // With Cascade, deleting a Cliente row deletes every Contrato pointing to it, while
            // contracts holding NULL are untouched.
            migrationBuilder.AddForeignKey(
                name: "FK_Contrato_Cliente_ClienteID",
                table: "Contrato",
                column: "ClienteID",
                principalTable: "Cliente",
                principalColumn: "IDCliente",
                onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
        }

        /// <summary>
        /// Undoes Up in reverse order, since the column cannot be dropped while the key and index
        /// still reference it.
        /// </summary>
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropForeignKey(
                name: "FK_Contrato_Cliente_ClienteID",
                table: "Contrato");
            migrationBuilder.DropIndex(
                name: "IX_Contrato_ClienteID",
                table: "Contrato");
            // Any client links stored in this column are lost.
            migrationBuilder.DropColumn(
                name: "ClienteID",
                table: "Contrato");
        }
    }
}
