/*
 * Stand-in for Microsoft.Data.SqlClient.SqlCommand: runs its T-SQL on PostgreSQL after translating it
 * (SqlServer.Stub.TSql). Commands that EF Core builds itself are PostgreSQL already and run as they are.
 * A unique violation surfaces as SqlException 2601/2627.
 */
using System.Data;
using System.Data.Common;
using Npgsql;
using SqlServer.Stub;

namespace Microsoft.Data.SqlClient;

public sealed class SqlCommand : DbCommand
{
    private readonly NpgsqlCommand interno = new();
    private readonly SqlParameterCollection parametros;
    private SqlConnection conexion;
    private SqlTransaction transaccion;

    /// <summary>False for the commands EF Core generates (set by ComandosEf).</summary>
    internal bool Traducir = true;

    public SqlCommand()
    {
        parametros = new SqlParameterCollection(interno.Parameters);
    }

    public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this()
    {
        CommandText = cmdText;
        Connection = connection;
        Transaction = transaction;
    }

    public override string CommandText { get; set; }
    public override int CommandTimeout { get => interno.CommandTimeout; set => interno.CommandTimeout = value; }
    public override CommandType CommandType { get => interno.CommandType; set => interno.CommandType = value; }
    public override UpdateRowSource UpdatedRowSource { get => interno.UpdatedRowSource; set => interno.UpdatedRowSource = value; }
    public override bool DesignTimeVisible { get; set; }

    public new SqlConnection Connection { get => conexion; set => DbConnection = value; }

    protected override DbConnection DbConnection
    {
        get => conexion;
        set
        {
            conexion = (SqlConnection)value;
            interno.Connection = conexion?.Interno;
        }
    }

    public new SqlParameterCollection Parameters => parametros;
    protected override DbParameterCollection DbParameterCollection => parametros;

    public new SqlTransaction Transaction { get => transaccion; set => DbTransaction = value; }

    protected override DbTransaction DbTransaction
    {
        get => transaccion;
        set
        {
            transaccion = (SqlTransaction)value;
            interno.Transaction = transaccion?.Interno;
        }
    }

    protected override DbParameter CreateDbParameter() => new SqlParameter();
    public override void Cancel() => interno.Cancel();

    public override void Prepare()
    {
        Preparar();
        interno.Prepare();
    }

    /// <summary>
    /// CommandText keeps the T-SQL as set. Unless Traducir is false, each execute or Prepare
    /// rewrites it into PostgreSQL in the inner command, whereas SqlClient sends the text to the
    /// server unchanged.
    /// </summary>
    private void Preparar()
    {
        if (!Traducir)
        {
            interno.CommandText = CommandText;
            return;
        }
        var booleanos = interno.Parameters
            .Where(p => p.Value is bool)
            .Select(p => p.ParameterName.StartsWith('@') ? p.ParameterName : "@" + p.ParameterName)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        interno.CommandText = TSql.Traducir(CommandText, Catalogo.Booleanas(conexion?.Interno, transaccion?.Interno), booleanos);
    }

    /// <summary>
    /// Only a PostgreSQL unique violation comes out as SqlException; every other database error
    /// leaves these Execute methods as Npgsql's own exception, whereas SqlClient raises
    /// SqlException for any server error.
    /// </summary>
    public override int ExecuteNonQuery()
    {
        Preparar();
        try { return interno.ExecuteNonQuery(); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    public override async Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
    {
        Preparar();
        try { return await interno.ExecuteNonQueryAsync(cancellationToken); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    public override object ExecuteScalar()
    {
        Preparar();
        try { return interno.ExecuteScalar(); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    public override async Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
    {
        Preparar();
        try { return await interno.ExecuteScalarAsync(cancellationToken); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
    {
        Preparar();
        try { return interno.ExecuteReader(behavior); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
    {
        Preparar();
        try { return await interno.ExecuteReaderAsync(behavior, cancellationToken); }
        catch (Exception e) when (SqlException.Desde(e) is { } s) { throw s; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) interno.Dispose();
        base.Dispose(disposing);
    }
}
