/*
 * Stand-in for Microsoft.EntityFrameworkCore.SqlServer: UseSqlServer and its options builder. The
 * context runs on PostgreSQL through Npgsql, with the schema named in lower case (so the product's
 * unquoted T-SQL names meet it), T-SQL translated where the code or the model writes it, and
 * Migrate() creating the schema from the model (SqlServer.Stub.MigradorDesdeModelo).
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Npgsql.EntityFrameworkCore.PostgreSQL.Infrastructure;
using Npgsql.EntityFrameworkCore.PostgreSQL.Storage.Internal;
using SqlServer.Stub;

namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerDbContextOptionsExtensions
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString,
            Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
        {
            optionsBuilder
                .UseNpgsql(connectionString == null ? null : Postgres.Cadena(connectionString),
                    npgsql => sqlServerOptionsAction?.Invoke(new SqlServerDbContextOptionsBuilder(npgsql)))
                .UseLowerCaseNamingConvention()
                .AddInterceptors(ComandosEf.Instancia)
                .ReplaceService<INpgsqlRelationalConnection, ConexionSuplente>()
                .ReplaceService<IRawSqlCommandBuilder, ConstructorSqlCrudo>()
                .ReplaceService<IQuerySqlGeneratorFactory, FabricaGeneradorSql>()
                .ReplaceService<IBatchExecutor, EjecutorLotes>()
                .ReplaceService<IProviderConventionSetBuilder, ConvencionesSqlServer>()
                .ReplaceService<IMigrator, MigradorDesdeModelo>();
            return optionsBuilder;
        }

        public static DbContextOptionsBuilder<TContext> UseSqlServer<TContext>(this DbContextOptionsBuilder<TContext> optionsBuilder,
            string connectionString, Action<SqlServerDbContextOptionsBuilder> sqlServerOptionsAction = null)
            where TContext : DbContext =>
            (DbContextOptionsBuilder<TContext>)UseSqlServer((DbContextOptionsBuilder)optionsBuilder, connectionString, sqlServerOptionsAction);
    }
}

namespace Microsoft.EntityFrameworkCore.Infrastructure
{
    public class SqlServerDbContextOptionsBuilder
    {
        private readonly NpgsqlDbContextOptionsBuilder npgsql;

        internal SqlServerDbContextOptionsBuilder(NpgsqlDbContextOptionsBuilder npgsql) => this.npgsql = npgsql;

        /// <summary>
        /// Retries transient failures. errorNumbersToAdd names SQL Server error numbers, which PostgreSQL
        /// never reports (it reports SQLSTATE codes), so only PostgreSQL's own transient errors are retried.
        /// </summary>
        public virtual SqlServerDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount, TimeSpan maxRetryDelay, IEnumerable<int> errorNumbersToAdd)
        {
            npgsql.EnableRetryOnFailure(maxRetryCount, maxRetryDelay, null);
            return this;
        }
    }
}
