/*
 * Stand-in for Microsoft.Data.SqlClient.SqlParameter and SqlParameterCollection: Npgsql parameters
 * that also take the SqlDbType the code names.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Data.SqlClient;

public sealed class SqlParameter : NpgsqlParameter
{
    private SqlDbType tipo;

    public SqlParameter()
    {
    }

    public SqlParameter(string parameterName, SqlDbType dbType)
    {
        ParameterName = parameterName;
        SqlDbType = dbType;
    }

    public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType)
    {
        Size = size;
    }

    /// <summary>
    /// Types outside this switch, such as Xml or TinyInt, throw NotSupportedException, unlike
    /// SqlClient. Left unset, the getter gives BigInt, the enum's zero, where SqlClient reports
    /// NVarChar or a type inferred from Value.
    /// </summary>
    public SqlDbType SqlDbType
    {
        get => tipo;
        set
        {
            tipo = value;
            NpgsqlDbType = value switch
            {
                SqlDbType.UniqueIdentifier => NpgsqlDbType.Uuid,
                SqlDbType.DateTime or SqlDbType.DateTime2 or SqlDbType.SmallDateTime => NpgsqlDbType.Timestamp,
                SqlDbType.Date => NpgsqlDbType.Date,
                SqlDbType.NVarChar or SqlDbType.VarChar or SqlDbType.NChar or SqlDbType.Char or SqlDbType.NText or SqlDbType.Text => NpgsqlDbType.Text,
                SqlDbType.Int => NpgsqlDbType.Integer,
                SqlDbType.BigInt => NpgsqlDbType.Bigint,
                SqlDbType.SmallInt => NpgsqlDbType.Smallint,
                SqlDbType.Bit => NpgsqlDbType.Boolean,
                SqlDbType.Decimal or SqlDbType.Money => NpgsqlDbType.Numeric,
                SqlDbType.Float => NpgsqlDbType.Double,
                SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image => NpgsqlDbType.Bytea,
                _ => throw new NotSupportedException($"SqlDbType {value} no tiene equivalente en el suplente de SQL Server.")
            };
        }
    }
}

public sealed class SqlParameterCollection : DbParameterCollection
{
    private readonly NpgsqlParameterCollection interno;

    internal SqlParameterCollection(NpgsqlParameterCollection interno) => this.interno = interno;

    /// <summary>
    /// A null value becomes DBNull.Value here, so it is sent as NULL; SqlClient keeps null, and the
    /// command then fails because the parameter counts as not supplied.
    /// </summary>
    public SqlParameter AddWithValue(string parameterName, object value)
    {
        var parametro = new SqlParameter { ParameterName = parameterName, Value = value ?? DBNull.Value };
        interno.Add(parametro);
        return parametro;
    }

    public SqlParameter Add(SqlParameter value)
    {
        interno.Add(value);
        return value;
    }

    public SqlParameter Add(string parameterName, SqlDbType sqlDbType, int size) => Add(new SqlParameter(parameterName, sqlDbType, size));

    public override int Count => interno.Count;
    public override object SyncRoot => ((ICollection)interno).SyncRoot;
    public override int Add(object value) => interno.Add(value);
    public override void AddRange(Array values) => interno.AddRange(values);
    public override void Clear() => interno.Clear();
    public override bool Contains(object value) => interno.Contains(value);
    public override bool Contains(string value) => interno.Contains(value);
    public override void CopyTo(Array array, int index) => interno.CopyTo(array, index);
    public override IEnumerator GetEnumerator() => interno.GetEnumerator();
    public override int IndexOf(object value) => interno.IndexOf(value);
    public override int IndexOf(string parameterName) => interno.IndexOf(parameterName);
    public override void Insert(int index, object value) => interno.Insert(index, value);
    public override void Remove(object value) => interno.Remove(value);
    public override void RemoveAt(int index) => interno.RemoveAt(index);
    public override void RemoveAt(string parameterName) => interno.RemoveAt(parameterName);
    protected override DbParameter GetParameter(int index) => interno[index];
    protected override DbParameter GetParameter(string parameterName) => interno[parameterName];
    protected override void SetParameter(int index, DbParameter value) => interno[index] = (NpgsqlParameter)value;
    protected override void SetParameter(string parameterName, DbParameter value) => interno[parameterName] = (NpgsqlParameter)value;
}
