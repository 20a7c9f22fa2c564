/*
 * Adds the PdfId and QuienloRealizo columns to the Contratos table, each guarded by a SQL Server
 * COL_LENGTH check so it runs only where that column is absent. Up sends two independent raw SQL
 * batches. Down does nothing, so a rollback leaves both columns in place.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <summary>
    /// Sincroniza el schema histórico de Contratos con el modelo actual.
    /// PdfId y QuienloRealizo agregan las columnas que la BD estándar no tenía.
    /// Usa guards IF COL_LENGTH(...) IS NULL — idempotente.
    /// Down() intencionalmente vacío: no se revierten alters de sync histórico.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260612221511_FixContratosColumnDrift")]
    public partial class FixContratosColumnDrift : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // COL_LENGTH returns NULL when the column is missing. The DEFAULT lets SQL Server fill
            // existing rows, which adding a NOT NULL column without one would reject on a
            // non-empty table.
            migrationBuilder.Sql(@"IF COL_LENGTH('Contratos', 'PdfId') IS NULL
                      ALTER TABLE Contratos ADD PdfId uniqueidentifier NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000';");

            // The column is nullable, so existing rows need no default. Its check is separate from
            // the first, so a database missing only this column still gets it.
            migrationBuilder.Sql(@"IF COL_LENGTH('Contratos', 'QuienloRealizo') IS NULL
                      ALTER TABLE Contratos ADD QuienloRealizo nvarchar(max) NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Intencionalmente vacío: revertir el sync de columnas históricas podría romper BD donde solo faltaba PdfId/QuienloRealizo.
        }
    }
}
