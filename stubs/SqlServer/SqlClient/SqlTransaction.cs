/*
 * Stand-in for Microsoft.Data.SqlClient.SqlTransaction: a PostgreSQL transaction on a SqlConnection.
 */
using System.Data;
using System.Data.Common;
using Npgsql;

namespace Microsoft.Data.SqlClient;

public sealed class SqlTransaction : DbTransaction
{
    internal readonly NpgsqlTransaction Interno;
    private readonly SqlConnection conexion;

    internal SqlTransaction(SqlConnection conexion, NpgsqlTransaction interno)
    {
        this.conexion = conexion;
        Interno = interno;
    }

    protected override DbConnection DbConnection => Interno.Connection == null ? null : conexion;
    public override IsolationLevel IsolationLevel => Interno.IsolationLevel;
    public override void Commit() => Interno.Commit();
    public override Task CommitAsync(CancellationToken cancellationToken = default) => Interno.CommitAsync(cancellationToken);
    public override void Rollback() => Interno.Rollback();
    public override Task RollbackAsync(CancellationToken cancellationToken = default) => Interno.RollbackAsync(cancellationToken);
    public override bool SupportsSavepoints => Interno.SupportsSavepoints;
    public override void Save(string savepointName) => Interno.Save(savepointName);
    public override Task SaveAsync(string savepointName, CancellationToken cancellationToken = default) => Interno.SaveAsync(savepointName, cancellationToken);
    public override void Rollback(string savepointName) => Interno.Rollback(savepointName);
    public override Task RollbackAsync(string savepointName, CancellationToken cancellationToken = default) => Interno.RollbackAsync(savepointName, cancellationToken);
    /// <summary>
    /// Release runs PostgreSQL's RELEASE SAVEPOINT, so a later Rollback to that savepoint fails;
    /// SQL Server has no such statement, and SqlClient leaves the savepoint usable.
    /// </summary>
    public override void Release(string savepointName) => Interno.Release(savepointName);
    public override Task ReleaseAsync(string savepointName, CancellationToken cancellationToken = default) => Interno.ReleaseAsync(savepointName, cancellationToken);

    protected override void Dispose(bool disposing)
    {
        if (disposing) Interno.Dispose();
        base.Dispose(disposing);
    }

    public override ValueTask DisposeAsync() => Interno.DisposeAsync();
}
