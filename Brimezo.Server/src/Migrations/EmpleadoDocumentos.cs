/*
 * Up builds a table for employee document metadata, and Down reverses it by dropping the table
 * again. Up first creates the table with its primary key and its cascade link to Personas, then
 * adds two indexes on it.
 */
namespace Brimezo.Server.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Brimezo.Server.Contexts.ApplicationDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260724233000_EmpleadoDocumentos")]
    public class EmpleadoDocumentos : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Every Guid column is non-nullable, and nothing here generates EmpleadoDocumentoId or
            // ArchivoId, so each insert must supply them. NombreArchivo and ContentType are the
            // only nullable columns.
            migrationBuilder.CreateTable(
                name: "EmpleadoDocumentos",
                columns: table => new
                {
                    EmpleadoDocumentoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    EmpleadoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    InquilinoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    Tipo = table.Column<int>(type: "int", nullable: false),
                    NombreArchivo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ContentType = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TamanoBytes = table.Column<long>(type: "bigint", nullable: false),
                    ArchivoId = table.Column<System.Guid>(type: "uniqueidentifier", nullable: false),
                    FechaDeSubida = table.Column<System.DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmpleadoDocumentos", x => x.EmpleadoDocumentoId);
                    // Only EmpleadoId references another table. InquilinoId carries no constraint
                    // here. Deleting a Personas row removes its documents through the cascade.
                    table.ForeignKey(
                        name: "FK_EmpleadoDocumentos_Personas_EmpleadoId",
                        column: x => x.EmpleadoId,
                        principalTable: "Personas",
                        principalColumn: "PersonaId",
                        onDelete: Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                });

            // This index on EmpleadoId lets the cascade and per-employee lookups find rows without
            // scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_EmpleadoDocumentos_EmpleadoId",
                table: "EmpleadoDocumentos",
                column: "EmpleadoId");

            // The index is not unique, so one employee may hold several documents of the same
            // Tipo. Putting InquilinoId first serves queries filtered by tenant.
            migrationBuilder.CreateIndex(
                name: "IX_EmpleadoDocumentos_InquilinoId_EmpleadoId_Tipo",
                table: "EmpleadoDocumentos",
                columns: new[] { "InquilinoId", "EmpleadoId", "Tipo" });
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its keys and indexes, and any stored document rows
            // are lost.
            migrationBuilder.DropTable(
                name: "EmpleadoDocumentos");
        }
    }
}
