/*
 * Stand-in for Microsoft.Data.SqlClient.SqlException, SqlError and SqlErrorCollection: a PostgreSQL
 * unique violation (23505) reaches the code as SQL Server's error 2627 (primary or unique key
 * constraint) or 2601 (unique index), with the message SQL Server gives.
 */
using System.Collections;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlException : DbException
{
    private SqlException(string message, int number, Exception innerException) : base(message, innerException)
    {
        Number = number;
        Errors = new SqlErrorCollection(new SqlError(number, message));
    }

    public int Number { get; }
    public SqlErrorCollection Errors { get; }

    /// <summary>The exception SQL Server would raise for this PostgreSQL error, or null when it is not translated.</summary>
    internal static SqlException Desde(Exception e)
    {
        if (e is not PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } p) return null;
        // Key constraints: EF names them PK_/AK_ (pk_/ak_ in lower case), PostgreSQL's own names end
        // in _pkey/_key. Any other name is a unique index (EF's IX_).
        var restriccion = p.ConstraintName ?? "";
        var primaria = restriccion.StartsWith("pk_", StringComparison.OrdinalIgnoreCase) || restriccion.EndsWith("_pkey", StringComparison.OrdinalIgnoreCase);
        return primaria || restriccion.StartsWith("ak_", StringComparison.OrdinalIgnoreCase) || restriccion.EndsWith("_key", StringComparison.OrdinalIgnoreCase)
            ? new SqlException($"Violation of {(primaria ? "PRIMARY KEY" : "UNIQUE KEY")} constraint '{restriccion}'. Cannot insert duplicate key in object '{p.SchemaName}.{p.TableName}'. {p.Detail}", 2627, p)
            : new SqlException($"Cannot insert duplicate key row in object '{p.SchemaName}.{p.TableName}' with unique index '{restriccion}'. {p.Detail}", 2601, p);
    }
}

public sealed class SqlError
{
    internal SqlError(int number, string message)
    {
        Number = number;
        Message = message;
    }

    public int Number { get; }
    public string Message { get; }
}

public sealed class SqlErrorCollection : IEnumerable
{
    private readonly List<SqlError> errores;

    internal SqlErrorCollection(params SqlError[] errores) => this.errores = errores.ToList();

    public int Count => errores.Count;
    public SqlError this[int index] => errores[index];
    public IEnumerator GetEnumerator() => errores.GetEnumerator();
}
