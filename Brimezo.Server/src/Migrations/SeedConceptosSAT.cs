/*
 * Copies two tax catalogs into every tenant's Conceptos. Each RegimenFiscal row becomes a concept
 * of Tipo 31 and each UsodeCfdis row a concept of Tipo 2, once for every Inquilinos row. Up
 * inserts only the combinations that are missing, so running it again adds no duplicates. Down
 * deletes the catalog-keyed concepts for all tenants.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260515120000_SeedConceptosSAT")]
    public class SeedConceptosSAT : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The CROSS JOIN gives one source row per tenant per catalog entry, so 3 tenants and
            // 20 regimes make 60 rows. A row counts as present when InquilinoId, Tipo and Valor
            // all match, and such rows are left as they are because there is no WHEN MATCHED. New
            // rows get a fresh NEWID, Activo 1 and Ordenar 0.
            migrationBuilder.Sql(@"
                MERGE INTO Conceptos AS target
                USING (
                    SELECT i.InquilinoId, 31 AS Tipo, rf.ClaveRegimenFiscal AS Valor, rf.Descripcion, 0 AS Jerarquia
                    FROM Inquilinos i CROSS JOIN RegimenFiscal rf
                    UNION ALL
                    SELECT i.InquilinoId, 2 AS Tipo, u.ClaveUsoCfdi AS Valor, u.Descripcion, 4 AS Jerarquia
                    FROM Inquilinos i CROSS JOIN UsodeCfdis u
                ) AS source (InquilinoId, Tipo, Valor, Descripcion, Jerarquia)
                ON  target.InquilinoId = source.InquilinoId
                AND target.Tipo        = source.Tipo
                AND target.Valor       = source.Valor
                WHEN NOT MATCHED THEN
                    INSERT (ConceptoId, InquilinoId, Tipo, Valor, Jerarquia, Descripcion, Activo, Ordenar)
                    VALUES (NEWID(), source.InquilinoId, source.Tipo, source.Valor, source.Jerarquia, source.Descripcion, 1, 0);
            ");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A row is matched only by Tipo and by Valor being a catalog key, with no check of
            // tenant or of how the row got there. Concepts with the same key that existed before
            // Up are deleted too.
            migrationBuilder.Sql(@"
                DELETE c FROM Conceptos c
                WHERE (c.Tipo = 31 AND EXISTS (SELECT 1 FROM RegimenFiscal rf WHERE rf.ClaveRegimenFiscal = c.Valor))
                   OR (c.Tipo = 2  AND EXISTS (SELECT 1 FROM UsodeCfdis   u  WHERE u.ClaveUsoCfdi       = c.Valor));
            ");
        }
    }
}
