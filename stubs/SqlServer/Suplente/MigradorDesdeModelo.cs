/*
 * Stand-in for SQL Server migrations: the project's migrations are written for SQL Server and do not
 * build the schema, so Database.Migrate() creates the schema from the current model (tables that
 * already exist, such as the Serilog sink's Logs, are left as they are), gives rowversion columns
 * their database-maintained value, and records every migration of the assembly as applied.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql.EntityFrameworkCore.PostgreSQL.Migrations.Internal;

namespace SqlServer.Stub;

internal sealed class MigradorDesdeModelo : NpgsqlMigrator
{
    private readonly IMigrationsAssembly ensamblado;
    private readonly IHistoryRepository historial;
    private readonly IMigrationsSqlGenerator generador;
    private readonly IMigrationCommandExecutor ejecutor;
    private readonly IRelationalConnection conexion;
    private readonly IMigrationsModelDiffer diferencias;
    private readonly IDesignTimeModel modeloDiseno;

    public MigradorDesdeModelo(IMigrationsAssembly migrationsAssembly, IHistoryRepository historyRepository, IDatabaseCreator databaseCreator,
        IMigrationsSqlGenerator migrationsSqlGenerator, IRawSqlCommandBuilder rawSqlCommandBuilder, IMigrationCommandExecutor migrationCommandExecutor,
        IRelationalConnection connection, ISqlGenerationHelper sqlGenerationHelper, ICurrentDbContext currentContext,
        IModelRuntimeInitializer modelRuntimeInitializer, IDiagnosticsLogger<DbLoggerCategory.Migrations> logger,
        IRelationalCommandDiagnosticsLogger commandLogger, IDatabaseProvider databaseProvider, IMigrationsModelDiffer migrationsModelDiffer,
        IDesignTimeModel designTimeModel, IDbContextOptions contextOptions, IExecutionStrategy executionStrategy)
        : base(migrationsAssembly, historyRepository, databaseCreator, migrationsSqlGenerator, rawSqlCommandBuilder, migrationCommandExecutor,
            connection, sqlGenerationHelper, currentContext, modelRuntimeInitializer, logger, commandLogger, databaseProvider,
            migrationsModelDiffer, designTimeModel, contextOptions, executionStrategy)
    {
        ensamblado = migrationsAssembly;
        historial = historyRepository;
        generador = migrationsSqlGenerator;
        ejecutor = migrationCommandExecutor;
        conexion = connection;
        diferencias = migrationsModelDiffer;
        modeloDiseno = designTimeModel;
    }

    public override Task MigrateAsync(string targetMigration, CancellationToken cancellationToken = default)
    {
        Migrate(targetMigration);
        return Task.CompletedTask;
    }

    public override void Migrate(string targetMigration)
    {
        conexion.Open();
        try
        {
            var sql = (SqlConnection)conexion.DbConnection;
            // One migrator at a time per database, as EF's own migration lock does.
            Ejecutar(sql, "SELECT pg_advisory_lock(hashtext('__EFMigrationsHistory'))");
            try
            {
                historial.CreateIfNotExists();
                var aplicadas = historial.GetAppliedMigrations().Select(r => r.MigrationId).ToHashSet();
                if (aplicadas.Count == 0) CrearEsquema(sql);
                foreach (var id in ensamblado.Migrations.Keys.Where(id => !aplicadas.Contains(id)))
                    Ejecutar(sql, historial.GetInsertScript(new HistoryRow(id, ProductInfo.GetVersion())));
            }
            finally
            {
                Ejecutar(sql, "SELECT pg_advisory_unlock(hashtext('__EFMigrationsHistory'))");
            }
        }
        finally
        {
            conexion.Close();
        }
    }

    private void CrearEsquema(SqlConnection sql)
    {
        var modelo = modeloDiseno.Model;
        var existentes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = sql.CreateCommand())
        {
            cmd.Traducir = false;
            cmd.CommandText = "SELECT tablename FROM pg_catalog.pg_tables WHERE schemaname = current_schema()";
            using var lector = cmd.ExecuteReader();
            while (lector.Read()) existentes.Add(lector.GetString(0));
        }

        var operaciones = diferencias.GetDifferences(null, modelo.GetRelationalModel())
            .Where(o => o switch
            {
                CreateTableOperation t => !existentes.Contains(t.Name),
                CreateIndexOperation i => !existentes.Contains(i.Table),
                AddForeignKeyOperation f => !existentes.Contains(f.Table),
                _ => true
            })
            .ToList();
        ejecutor.ExecuteNonQuery(generador.Generate(operaciones, modelo, MigrationsSqlGenerationOptions.Default), conexion);

        // rowversion: a database-wide counter stamped on every insert and update, as SQL Server does.
        foreach (var entidad in modelo.GetEntityTypes())
        {
            var tabla = entidad.GetTableName();
            if (tabla == null || existentes.Contains(tabla)) continue;
            var almacen = StoreObjectIdentifier.Table(tabla, entidad.GetSchema());
            foreach (var propiedad in entidad.GetDeclaredProperties().Where(p =>
                         p.IsConcurrencyToken && p.ValueGenerated == ValueGenerated.OnAddOrUpdate && p.ClrType == typeof(byte[])))
            {
                var columna = propiedad.GetColumnName(almacen);
                Ejecutar(sql, $"""
                    CREATE SEQUENCE IF NOT EXISTS rowversion_;
                    CREATE OR REPLACE FUNCTION "rowversion_{columna}"() RETURNS trigger LANGUAGE plpgsql AS $f$
                    BEGIN NEW."{columna}" := int8send(nextval('rowversion_')); RETURN NEW; END $f$;
                    CREATE OR REPLACE TRIGGER "{tabla}_{columna}" BEFORE INSERT OR UPDATE ON "{tabla}"
                    FOR EACH ROW EXECUTE FUNCTION "rowversion_{columna}"();
                    """);
            }
        }
    }

    private static void Ejecutar(SqlConnection sql, string texto)
    {
        using var cmd = sql.CreateCommand();
        cmd.Traducir = false;
        cmd.CommandText = texto;
        cmd.ExecuteNonQuery();
    }
}
