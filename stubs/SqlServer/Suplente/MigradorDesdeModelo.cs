/*
 * Stand-in for SQL Server migrations: the project's migrations are written for SQL Server and do not
 * build the schema, so Database.Migrate() creates the schema from the current model (tables that
 * already exist, such as the Serilog sink's Logs, are left as they are), gives rowversion columns
 * their database-maintained value, and records every migration of the assembly as applied. On that
 * first creation it then writes the data the migrations write (InsertData/UpdateData/DeleteData and
 * the data statements of Sql), in migration order, as a SQL Server that ran them would hold it.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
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
    private readonly IDiagnosticsLogger<DbLoggerCategory.Migrations> registro;
    private readonly string proveedor;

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
        registro = logger;
        proveedor = databaseProvider.Name;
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
                // String columns are citext (ConvencionTSql), the history's too; its type is new to the connection's catalogue.
                Ejecutar(sql, "CREATE EXTENSION IF NOT EXISTS citext");
                sql.Interno.ReloadTypes();
                // A string column compared with a text value (the parameters of raw SQL and SqlCommand) ignores case too.
                Ejecutar(sql, """
                    DO $o$ BEGIN
                    IF to_regoperator('=(citext,text)') IS NULL THEN
                        CREATE FUNCTION citext_eq_text(citext, text) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 = $2::citext';
                        CREATE FUNCTION citext_ne_text(citext, text) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1 <> $2::citext';
                        CREATE FUNCTION text_eq_citext(text, citext) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1::citext = $2';
                        CREATE FUNCTION text_ne_citext(text, citext) RETURNS boolean LANGUAGE sql IMMUTABLE STRICT AS 'SELECT $1::citext <> $2';
                        CREATE OPERATOR = (LEFTARG = citext, RIGHTARG = text, FUNCTION = citext_eq_text, COMMUTATOR = =, NEGATOR = <>, RESTRICT = eqsel, JOIN = eqjoinsel);
                        CREATE OPERATOR <> (LEFTARG = citext, RIGHTARG = text, FUNCTION = citext_ne_text, COMMUTATOR = <>, NEGATOR = =, RESTRICT = neqsel, JOIN = neqjoinsel);
                        CREATE OPERATOR = (LEFTARG = text, RIGHTARG = citext, FUNCTION = text_eq_citext, COMMUTATOR = =, NEGATOR = <>, RESTRICT = eqsel, JOIN = eqjoinsel);
                        CREATE OPERATOR <> (LEFTARG = text, RIGHTARG = citext, FUNCTION = text_ne_citext, COMMUTATOR = <>, NEGATOR = =, RESTRICT = neqsel, JOIN = neqjoinsel);
                    END IF;
                    END $o$
                    """);
                // SQL Server converts a string to uniqueidentifier where one is expected (the migrations' seed statements rely on it).
                Ejecutar(sql, "DO $c$ BEGIN CREATE CAST (text AS uuid) WITH INOUT AS IMPLICIT; EXCEPTION WHEN duplicate_object THEN NULL; END $c$");
                historial.CreateIfNotExists();
                var aplicadas = historial.GetAppliedMigrations().Select(r => r.MigrationId).ToHashSet();
                if (aplicadas.Count == 0)
                {
                    // CONVERT(..., 126) as TSql translates it: immutable (to_char is only stable), so a stored computed column can use it.
                    Ejecutar(sql, """CREATE OR REPLACE FUNCTION iso8601_(timestamp) RETURNS text LANGUAGE sql IMMUTABLE STRICT AS $f$ SELECT to_char($1, 'YYYY-MM-DD"T"HH24:MI:SS') $f$""");
                    CrearEsquema(sql);
                    AplicarDatos(sql);
                }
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

    /// <summary>
    /// The data the migrations write (InsertData, UpdateData, DeleteData and the data statements of Sql),
    /// in migration order, on the schema just created from the model. Each migration names tables and
    /// columns as SQL Server does; they meet the model's lower-case names. An operation on a table or
    /// column the model no longer has is skipped, as the later migration that dropped it would have undone it.
    /// </summary>
    private void AplicarDatos(SqlConnection sql)
    {
        var modelo = modeloDiseno.Model;
        var tablas = modelo.GetRelationalModel().Tables.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);
        // A column added with a default keeps it in SQL Server (a DEFAULT constraint): rows inserted later without it take it.
        var defectos = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        var insertadas = new HashSet<ITable>();
        foreach (var (id, tipo) in ensamblado.Migrations)
        {
            IReadOnlyList<MigrationOperation> operaciones;
            try { operaciones = ensamblado.CreateMigration(tipo, proveedor).UpOperations; }
            catch (Exception e) { Aviso(id, "no se leyeron sus operaciones: " + e.Message); continue; }
            foreach (var operacion in operaciones)
            {
                MigrationOperation datos;
                ITable tabla = null;
                IColumn[] columnas = null, llaves = null;
                switch (operacion)
                {
                    case AddColumnOperation a when a.DefaultValue != null:
                        defectos[a.Table + "." + a.Name] = a.DefaultValue;
                        continue;
                    case SqlOperation s:
                        EjecutarSqlDeDatos(sql, id, s.Sql);
                        continue;
                    case InsertDataOperation o when Tabla(id, o.Table, out tabla) && Columnas(id, tabla, o.Columns, out columnas):
                        var faltantes = tabla.Columns.Where(c => !columnas.Contains(c) && RequiereValor(tabla, c)).ToArray();
                        var valores = Valores(columnas, o.Values);
                        var filas = new object[valores.GetLength(0), columnas.Length + faltantes.Length];
                        for (var f = 0; f < filas.GetLength(0); f++)
                        {
                            for (var k = 0; k < columnas.Length; k++) filas[f, k] = valores[f, k];
                            for (var k = 0; k < faltantes.Length; k++)
                                filas[f, columnas.Length + k] = Valor(faltantes[k], defectos.TryGetValue(o.Table + "." + faltantes[k].Name, out var d)
                                    ? d
                                    : faltantes[k].ProviderClrType == typeof(string) ? "" : Activator.CreateInstance(faltantes[k].ProviderClrType));
                        }
                        // Row by row: a row the model's own seed data already wrote stays as it is.
                        for (var f = 0; f < filas.GetLength(0); f++)
                        {
                            var fila = new object[1, filas.GetLength(1)];
                            for (var k = 0; k < filas.GetLength(1); k++) fila[0, k] = filas[f, k];
                            try
                            {
                                foreach (var comando in generador.Generate([new InsertDataOperation { Table = tabla.Name, Columns = columnas.Concat(faltantes).Select(c => c.Name).ToArray(), Values = fila }], modelo))
                                    Ejecutar(sql, comando.CommandText);
                            }
                            catch (SqlException e) when (e.Number is 2601 or 2627) { }
                            catch (Exception e) { Aviso(id, $"InsertData en {tabla.Name} falló: {e.Message}"); }
                        }
                        insertadas.Add(tabla);
                        continue;
                    case UpdateDataOperation o when Tabla(id, o.Table, out tabla) && Columnas(id, tabla, o.KeyColumns, out llaves) && Columnas(id, tabla, o.Columns, out columnas):
                        datos = new UpdateDataOperation
                        {
                            Table = tabla.Name, KeyColumns = llaves.Select(c => c.Name).ToArray(), KeyValues = Valores(llaves, o.KeyValues),
                            Columns = columnas.Select(c => c.Name).ToArray(), Values = Valores(columnas, o.Values)
                        };
                        break;
                    case DeleteDataOperation o when Tabla(id, o.Table, out tabla) && Columnas(id, tabla, o.KeyColumns, out llaves):
                        datos = new DeleteDataOperation { Table = tabla.Name, KeyColumns = llaves.Select(c => c.Name).ToArray(), KeyValues = Valores(llaves, o.KeyValues) };
                        break;
                    default:
                        continue;
                }
                try
                {
                    foreach (var comando in generador.Generate([datos], modelo)) Ejecutar(sql, comando.CommandText);
                }
                catch (Exception e) { Aviso(id, $"{operacion.GetType().Name} en {tabla.Name} falló: {e.Message}"); }
            }
        }

        // Keys given explicitly leave the identity behind them, as SET IDENTITY_INSERT does not in SQL Server.
        foreach (var tabla in insertadas)
        foreach (var columna in tabla.Columns.Where(c => EsIdentidad(tabla, c)))
            Ejecutar(sql, $"SELECT setval(pg_get_serial_sequence('\"{tabla.Name}\"', '{columna.Name}'), max(\"{columna.Name}\")) FROM \"{tabla.Name}\" HAVING max(\"{columna.Name}\") IS NOT NULL");

        bool Tabla(string id, string nombre, out ITable tabla)
        {
            if (tablas.TryGetValue(nombre, out tabla)) return true;
            Aviso(id, $"se omite un dato de {nombre}: el modelo ya no tiene la tabla");
            return false;
        }
    }

    private bool Columnas(string id, ITable tabla, string[] nombres, out IColumn[] columnas)
    {
        var encontradas = nombres.Select(n => tabla.Columns.FirstOrDefault(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase))).ToArray();
        columnas = encontradas;
        var faltan = nombres.Where((n, k) => encontradas[k] == null).ToList();
        if (faltan.Count == 0) return true;
        Aviso(id, $"se omite un dato de {tabla.Name}: el modelo ya no tiene {string.Join(", ", faltan)}");
        return false;
    }

    // A NOT NULL column with nothing to fill it: no default, no computed value, no identity, no rowversion.
    private static bool RequiereValor(ITable tabla, IColumn c) =>
        !c.IsNullable && c.DefaultValue == null && c.DefaultValueSql == null && c.ComputedColumnSql == null && !EsIdentidad(tabla, c)
        && !c.PropertyMappings.Any(m => m.Property.IsConcurrencyToken && m.Property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
        && (c.ProviderClrType.IsValueType || c.ProviderClrType == typeof(string));

    private static bool EsIdentidad(ITable tabla, IColumn c) => c.PropertyMappings.Any(m =>
        m.Property.GetValueGenerationStrategy(StoreObjectIdentifier.Table(tabla.Name, tabla.Schema))
            is NpgsqlValueGenerationStrategy.IdentityByDefaultColumn or NpgsqlValueGenerationStrategy.IdentityAlwaysColumn or NpgsqlValueGenerationStrategy.SerialColumn);

    private static object[,] Valores(IColumn[] columnas, object[,] valores)
    {
        var resultado = new object[valores.GetLength(0), valores.GetLength(1)];
        for (var f = 0; f < valores.GetLength(0); f++)
        for (var k = 0; k < valores.GetLength(1); k++)
            resultado[f, k] = Valor(columnas[k], valores[f, k]);
        return resultado;
    }

    // SQL Server converts a migration's value to the column's type (1 to bit, a string to uniqueidentifier).
    private static object Valor(IColumn columna, object valor)
    {
        var tipo = Nullable.GetUnderlyingType(columna.ProviderClrType) ?? columna.ProviderClrType;
        if (valor == null || valor is DBNull || tipo.IsInstanceOfType(valor)) return valor;
        if (tipo == typeof(Guid)) return Guid.Parse(valor.ToString()!);
        if (valor is Enum) valor = Convert.ChangeType(valor, Enum.GetUnderlyingType(valor.GetType()));
        return Convert.ChangeType(valor, tipo, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static readonly Regex sentenciaDeDatos = new(@"^[\s;]*(?:WITH\b.*?\)\s*|IF\s+(?:NOT\s+)?EXISTS\s*\(.*?\)\s*)?(?:INSERT|UPDATE|DELETE|MERGE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private static readonly Regex definicion = new(@"\b(?:CREATE|ALTER|DROP|TRUNCATE|EXEC|EXECUTE|sp_rename)\b", RegexOptions.IgnoreCase);

    /// <summary>A migration's Sql: data statements run translated; DDL is left out, the model already made the schema.</summary>
    private void EjecutarSqlDeDatos(SqlConnection sql, string id, string texto)
    {
        if (!sentenciaDeDatos.IsMatch(texto) || definicion.IsMatch(texto)) return;
        try
        {
            using var cmd = sql.CreateCommand();
            cmd.CommandText = texto;
            cmd.ExecuteNonQuery();
        }
        catch (Exception e) when ((e as PostgresException ?? e.InnerException as PostgresException) is { } p)
        {
            Aviso(id, p.SqlState is PostgresErrorCodes.UndefinedTable or PostgresErrorCodes.UndefinedColumn
                ? "se omite una sentencia de datos: el modelo ya no tiene " + p.MessageText
                : "una sentencia de datos falló: " + p.MessageText + Environment.NewLine + texto.Trim());
        }
    }

    private void Aviso(string id, string texto) => registro.Logger.LogWarning("Migración {Migracion}: {Texto}", id, texto);


    private static void Ejecutar(SqlConnection sql, string texto)
    {
        using var cmd = sql.CreateCommand();
        cmd.Traducir = false;
        cmd.CommandText = texto;
        cmd.ExecuteNonQuery();
    }
}
