/*
 * Up seeds three Conceptos rows per tenant with one SQL MERGE, matching existing rows on the
 * tenant and Tipo pair so that only absent pairs are inserted. Down deletes rows by the same
 * tenant IDs and Tipo values. Both run as raw SQL, so no model snapshot changes.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <summary>
    /// The Migration ID's timestamp prefix sets where EF Core applies this migration relative to
    /// the others for ApplicationDbContext.
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260420120000_SeedConceptosEmisor")]
    public class SeedConceptosEmisor : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // If a tenant already has a Tipo 33 row, the MERGE matches it and leaves its Valor
            // untouched, so only Tipo 32 and 34 get inserted. Each new row gets a NEWID() key and
            // fixed values: Jerarquia 1, Activo 1, Ordenar 0.
            migrationBuilder.Sql("""
                MERGE INTO Conceptos AS target
                USING (VALUES
                    ('4b174552-cc9a-4456-8f58-7448299a0bd2', 32, 'AAAA800101AA1',                   'RFC del Emisor'),
                    ('4b174552-cc9a-4456-8f58-7448299a0bd2', 33, 'NOMBRE EJEMPLO UNO',              'Nombre del Emisor'),
                    ('4b174552-cc9a-4456-8f58-7448299a0bd2', 34, '612',                             'Régimen Fiscal del Emisor'),
                    ('f54e6b72-2fb3-442f-20c2-08d859954c80', 32, 'BBBB850202BB2',                   'RFC del Emisor'),
                    ('f54e6b72-2fb3-442f-20c2-08d859954c80', 33, 'NOMBRE EJEMPLO DOS',              'Nombre del Emisor'),
                    ('f54e6b72-2fb3-442f-20c2-08d859954c80', 34, '612',                             'Régimen Fiscal del Emisor'),
                    ('0a8f671d-490a-422e-a1f0-c074aa697e14', 32, 'EMP010101CC3',                    'RFC del Emisor'),
                    ('0a8f671d-490a-422e-a1f0-c074aa697e14', 33, 'QUALARO',                      'Nombre del Emisor'),
                    ('0a8f671d-490a-422e-a1f0-c074aa697e14', 34, '601',                             'Régimen Fiscal del Emisor')
                ) AS source (InquilinoId, Tipo, Valor, Descripcion)
                    ON target.InquilinoId = source.InquilinoId AND target.Tipo = source.Tipo
                WHEN NOT MATCHED THEN
                    INSERT (ConceptoId, InquilinoId, Tipo, Valor, Jerarquia, Descripcion, Activo, Ordenar)
                    VALUES (NEWID(), source.InquilinoId, source.Tipo, source.Valor, 1, source.Descripcion, 1, 0);
            """);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This deletes every row of Tipo 32, 33 or 34 for these three tenants.
            migrationBuilder.Sql("""
                DELETE FROM Conceptos
                WHERE Tipo IN (32, 33, 34)
                  AND InquilinoId IN (
                      '4b174552-cc9a-4456-8f58-7448299a0bd2',
                      'f54e6b72-2fb3-442f-20c2-08d859954c80',
                      '0a8f671d-490a-422e-a1f0-c074aa697e14'
                  );
            """);
        }
    }
}
