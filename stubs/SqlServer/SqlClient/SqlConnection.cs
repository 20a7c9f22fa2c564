/*
 * Stand-in for Microsoft.Data.SqlClient.SqlConnection: a connection to the PostgreSQL database that
 * stands in for SQL Server. Commands created from it translate their T-SQL (see SqlCommand). EF Core
 * uses it too, through UseSqlServer, so GetDbConnection() hands the code a SqlConnection.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using SqlServer.Stub;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnection : DbConnection
{
    internal readonly NpgsqlConnection Interno;

    public SqlConnection(string connectionString) : this(new NpgsqlConnection(Postgres.Cadena(connectionString)))
    {
    }

    internal SqlConnection(NpgsqlConnection interno)
    {
        Interno = interno;
        interno.StateChange += (_, e) => OnStateChange(e);
    }

    /// <summary>
    /// The getter returns the PostgreSQL form made by Postgres.Cadena, not the string as set, and
    /// Database, DataSource and ServerVersion below report the PostgreSQL server rather than the
    /// SQL Server values SqlClient gives.
    /// </summary>
    public override string ConnectionString
    {
        get => Interno.ConnectionString;
        set => Interno.ConnectionString = Postgres.Cadena(value);
    }

    public override string Database => Interno.Database;
    public override string DataSource => Interno.DataSource;
    public override string ServerVersion => Interno.ServerVersion;
    public override ConnectionState State => Interno.State;
    public override int ConnectionTimeout => Interno.ConnectionTimeout;

    public override void ChangeDatabase(string databaseName) => Interno.ChangeDatabase(databaseName);
    public override void Open() => Postgres.Abrir(Interno);
    public override Task OpenAsync(CancellationToken cancellationToken) => Postgres.AbrirAsync(Interno, cancellationToken);
    public override void Close() => Interno.Close();
    public override Task CloseAsync() => Interno.CloseAsync();

    public new SqlTransaction BeginTransaction() => (SqlTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
        new SqlTransaction(this, Interno.BeginTransaction(isolationLevel));

    protected override async ValueTask<DbTransaction> BeginDbTransactionAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken) =>
        new SqlTransaction(this, await Interno.BeginTransactionAsync(isolationLevel, cancellationToken));

    public new SqlCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    protected override void Dispose(bool disposing)
    {
        if (disposing) Interno.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => Interno.DisposeAsync();
}
