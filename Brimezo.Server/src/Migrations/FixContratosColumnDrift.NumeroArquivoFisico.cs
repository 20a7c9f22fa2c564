/*
 * Makes the NumeroArquivoFisico column on Contratos a nullable NVARCHAR(50), adding it when it is
 * absent, and then gives it a unique index that skips NULL values. Each step checks the system
 * catalog before acting, so running it again changes nothing. Up sends two SQL batches in order,
 * and the column batch must run first because the index is built on that column.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Brimezo.Server.Contexts;

#nullable disable

namespace Brimezo.Server.Migrations
{
    /// <summary>
    /// Corrige drift de coluna na tabela Contratos: a migration
    /// AddNumeroArquivoFisico declara a coluna como
    /// "NVARCHAR(50) NOT NULL DEFAULT ..." enquanto o seed da
    /// InitialCreate cria a mesma coluna como NULLABLE. Quando a
    /// migration foi aplicada, o IF NOT EXISTS viu a coluna já
    /// existente e nunca corrigiu a nullability.
    ///
    /// Sintoma: INSERT em Contratos sem NumeroArquivoFisico dispara
    /// SqlException 515 ("Não é possível inserir o valor nulo em...")
    /// mesmo com o migradorXmlServer mandando NULL intencionalmente.
    ///
    /// Esta migration:
    ///   1. Garante que a coluna esteja em NVARCHAR(50) NULL (idempotente)
    ///   2. Constrói o índice único filtrado se ainda não existir
    /// </summary>
    [DbContext(typeof(ApplicationDbContext))]
    [Migration("20260612221511_FixContratosColumnDrift")]
    public partial class FixContratosColumnDrift : Migration
    {
        /// <summary>
        /// The index batch looks for any unique index that covers the column, under any name. If
        /// one is found, creation is skipped. Because of the filter, any number of contracts can
        /// have no archive number, but two rows with the same non-null value are rejected.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A column that is already nullable is left as it is, whatever its length. Only a NOT
            // NULL column is altered to NVARCHAR(50) NULL, so a second run finds nothing to
            // change.
            migrationBuilder.Sql(@"
                IF EXISTS (
                    SELECT 1 FROM sys.columns c
                         JOIN sys.tables t ON t.object_id = c.object_id
                        WHERE t.name = 'Contratos'
                          AND c.name = 'NumeroArquivoFisico')
                BEGIN
                    -- Coluna existe: forçar nullability e tamanho esperados.
                    IF EXISTS (
                        SELECT 1 FROM sys.columns c
                             JOIN sys.tables t ON t.object_id = c.object_id
                            WHERE t.name = 'Contratos'
                              AND c.name = 'NumeroArquivoFisico'
                              AND c.is_nullable = 0)
                    BEGIN
                        ALTER TABLE [Contratos] ALTER COLUMN [NumeroArquivoFisico] NVARCHAR(50) NULL;
                    END
                END
                ELSE
                BEGIN
                    -- Coluna ausente: criar como NULL (DEFAULT '' seria rejeitado por NOT NULL)
                    ALTER TABLE [Contratos] ADD [NumeroArquivoFisico] NVARCHAR(50) NULL;
                END
            ");

            // Índice único filtrado em NumeroArquivoFisico (NULL ignorado)
            migrationBuilder.Sql(@"
                IF NOT EXISTS (
                    SELECT 1 FROM sys.indexes i
                         JOIN sys.tables t ON t.object_id = i.object_id
                         JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
                         JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                        WHERE t.name = 'Contratos'
                          AND c.name = 'NumeroArquivoFisico'
                          AND i.is_unique = 1)
                BEGIN
                    CREATE UNIQUE NONCLUSTERED INDEX [IX_Contratos_NumeroArquivoFisico]
                        ON [Contratos] ([NumeroArquivoFisico])
                        WHERE [NumeroArquivoFisico] IS NOT NULL;
                END
            ");
        }

        /// <summary>
        /// Reverting removes only this migration's entry from the history table. The column stays
        /// nullable and the filtered index stays in place.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback seguro não é trivial sem perder os dados que estejam
            // em Contratos com NumeroArquivoFisico preenchido. No-op intencional.
        }
    }
}
