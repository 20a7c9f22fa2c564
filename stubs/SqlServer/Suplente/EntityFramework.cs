/*
 * Stand-in for the SQL Server EF Core provider's behaviour, built on the Npgsql provider's services:
 * the context's connection is a SqlConnection; raw SQL (ExecuteSql*, FromSql/SqlQuery) and the
 * model's index filters, computed columns and column types are T-SQL translated to PostgreSQL;
 * string columns compare ignoring case (citext), as under SQL Server's default collation; unique
 * violations on SaveChanges come out as SqlException 2601/2627.
 */
using System.Data.Common;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.Internal;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.EntityFrameworkCore.Update.Internal;
using Npgsql;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata.Conventions;
using Npgsql.EntityFrameworkCore.PostgreSQL.Query.Internal;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;

namespace SqlServer.Stub;

/// <summary>The context's DbConnection is a SqlConnection over Npgsql's own connection.</summary>
internal sealed class ConexionSuplente(RelationalConnectionDependencies dependencies, NpgsqlDataSourceManager dataSourceManager, IDbContextOptions options)
    : NpgsqlRelationalConnection(dependencies, dataSourceManager, options)
{
    protected override DbConnection CreateDbConnection() => new SqlConnection((NpgsqlConnection)base.CreateDbConnection());
}

/// <summary>Commands EF generates are PostgreSQL already: their SqlCommand does not translate.</summary>
internal sealed class ComandosEf : DbCommandInterceptor
{
    public static readonly ComandosEf Instancia = new();

    public override DbCommand CommandCreated(CommandEndEventData eventData, DbCommand result)
    {
        if (result is SqlCommand comando) comando.Traducir = false;
        return result;
    }
}

/// <summary>ExecuteSqlRaw / ExecuteSqlInterpolated: the given T-SQL is translated before EF builds the command.</summary>
internal sealed class ConstructorSqlCrudo(IRelationalCommandBuilderFactory relationalCommandBuilderFactory, ISqlGenerationHelper sqlGenerationHelper,
    IParameterNameGeneratorFactory parameterNameGeneratorFactory, IRelationalTypeMappingSource typeMappingSource)
    : RawSqlCommandBuilder(relationalCommandBuilderFactory, sqlGenerationHelper, parameterNameGeneratorFactory, typeMappingSource)
{
    public override IRelationalCommand Build(string sql) => base.Build(TSql.Traducir(sql));
    public override RawSqlCommand Build(string sql, IEnumerable<object> parameters) => base.Build(TSql.Traducir(sql), parameters);
    public override RawSqlCommand Build(string sql, IEnumerable<object> parameters, IModel model) => base.Build(TSql.Traducir(sql), parameters, model);
}

/// <summary>FromSql / SqlQuery: the raw T-SQL inside a query is translated when the query's SQL is generated.</summary>
internal sealed class FabricaGeneradorSql(QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, INpgsqlSingletonOptions npgsqlSingletonOptions)
    : NpgsqlQuerySqlGeneratorFactory(dependencies, typeMappingSource, npgsqlSingletonOptions)
{
    public override QuerySqlGenerator Create() =>
        new GeneradorSql(dependencies, typeMappingSource, npgsqlSingletonOptions.ReverseNullOrderingEnabled, npgsqlSingletonOptions.PostgresVersion);
}

internal sealed class GeneradorSql(QuerySqlGeneratorDependencies dependencies, IRelationalTypeMappingSource typeMappingSource, bool reverseNullOrderingEnabled, Version postgresVersion)
    : NpgsqlQuerySqlGenerator(dependencies, typeMappingSource, reverseNullOrderingEnabled, postgresVersion)
{
    public override IRelationalCommand GetCommand(Expression queryExpression) => base.GetCommand(new TraductorFromSql().Visit(queryExpression));

    private sealed class TraductorFromSql : ExpressionVisitor
    {
        protected override Expression VisitExtension(Expression node) => node is FromSqlExpression f
            ? new FromSqlExpression(f.Alias, f.Table, TSql.Traducir(f.Sql), f.Arguments, f.GetAnnotations().ToDictionary(a => a.Name))
            : base.VisitExtension(node);
    }
}

/// <summary>SaveChanges: a unique violation met while reading a batch's results surfaces as SqlException.</summary>
internal sealed class EjecutorLotes(ICurrentDbContext currentContext, IDiagnosticsLogger<DbLoggerCategory.Update> updateLogger)
    : BatchExecutor(currentContext, updateLogger)
{
    public override int Execute(IEnumerable<ModificationCommandBatch> commandBatches, IRelationalConnection connection)
    {
        try { return base.Execute(commandBatches, connection); }
        catch (DbUpdateException e) when (e is not DbUpdateConcurrencyException && SqlException.Desde(e.InnerException) is { } s)
        {
            throw new DbUpdateException(e.Message, s, e.Entries);
        }
    }

    public override async Task<int> ExecuteAsync(IEnumerable<ModificationCommandBatch> commandBatches, IRelationalConnection connection, CancellationToken cancellationToken = default)
    {
        try { return await base.ExecuteAsync(commandBatches, connection, cancellationToken); }
        catch (DbUpdateException e) when (e is not DbUpdateConcurrencyException && SqlException.Desde(e.InnerException) is { } s)
        {
            throw new DbUpdateException(e.Message, s, e.Entries);
        }
    }
}

internal sealed class ConvencionesSqlServer(ProviderConventionSetBuilderDependencies dependencies, RelationalConventionSetBuilderDependencies relationalDependencies,
    IRelationalTypeMappingSource typeMappingSource, INpgsqlSingletonOptions npgsqlSingletonOptions)
    : NpgsqlConventionSetBuilder(dependencies, relationalDependencies, typeMappingSource, npgsqlSingletonOptions)
{
    public override ConventionSet CreateConventionSet()
    {
        var conjunto = base.CreateConventionSet();
        conjunto.Add(new ConvencionTSql());
        return conjunto;
    }
}

/// <summary>
/// Index filters and computed columns written in T-SQL ([Col] IS NULL, [Flag] = 1) and SQL Server column
/// types (nvarchar(max)) become PostgreSQL; every column's name is noted with whether it is a bit.
/// String columns are citext: they compare, sort, group and stay unique ignoring case, as under
/// SQL Server's default collation (and EF's parameters for them take that type).
/// </summary>
internal sealed class ConvencionTSql : IModelFinalizingConvention
{
    public void ProcessModelFinalizing(IConventionModelBuilder modelBuilder, IConventionContext<IConventionModelBuilder> context)
    {
        modelBuilder.HasPostgresExtension("citext");
        foreach (var entidad in modelBuilder.Metadata.GetEntityTypes())
        {
            // Tables named explicitly (Identity's AspNetUsers...) are lower case too, so unquoted T-SQL meets them;
            // EF's history table keeps the name EF's own statements give it.
            if (entidad.GetTableName() is { } tabla && tabla != tabla.ToLowerInvariant() && tabla != HistoryRepository.DefaultTableName)
                entidad.SetTableName(tabla.ToLowerInvariant());
            var booleanas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var propiedad in entidad.GetProperties())
            {
                var esBooleana = (Nullable.GetUnderlyingType(propiedad.ClrType) ?? propiedad.ClrType) == typeof(bool);
                var columna = propiedad.GetColumnName();
                if (esBooleana) booleanas.UnionWith([propiedad.Name, columna]);
                TSql.RegistrarColumna(columna, esBooleana);
                var tipo = propiedad.GetColumnType();
                if ((propiedad.GetValueConverter()?.ProviderClrType ?? propiedad.ClrType) == typeof(string) && !entidad.IsMappedToJson()
                    && (tipo == null || Regex.IsMatch(tipo, @"^(n?varchar|text)\b", RegexOptions.IgnoreCase)))
                    propiedad.SetColumnType("citext");
                else if (tipo != null && TSql.TraducirTipo(tipo) != tipo) propiedad.SetColumnType(TSql.TraducirTipo(tipo));
                // PostgreSQL computes a column only as stored (GENERATED ... STORED).
                if (propiedad.GetComputedColumnSql() is { } calculada)
                {
                    propiedad.SetComputedColumnSql(TSql.Traducir(calculada));
                    propiedad.SetIsStored(true);
                }
            }
            foreach (var indice in entidad.GetDeclaredIndexes())
            {
                var filtro = indice.GetFilter();
                if (filtro != null) indice.SetFilter(TSql.Traducir(filtro, booleanas.Contains));
            }
        }
    }
}
