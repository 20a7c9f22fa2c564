/*
 * Stand-in for SQL Server's bit columns as T-SQL compares them (Activo = 1): reads from the
 * PostgreSQL catalog which columns are boolean, so the translator can write TRUE/FALSE for them.
 * The catalog is read on first use per database and again when a name not seen before turns up.
 */
using System.Collections.Concurrent;
using System.Data;
using Npgsql;

namespace SqlServer.Stub;

internal static class Catalogo
{
    private static readonly ConcurrentDictionary<string, byte> leidos = new(StringComparer.OrdinalIgnoreCase);

    public static Func<string, bool> Booleanas(NpgsqlConnection conexion, NpgsqlTransaction transaccion)
    {
        if (conexion == null || conexion.State != ConnectionState.Open) return TSql.EsColumnaBooleana;
        var clave = conexion.DataSource + "/" + conexion.Database;
        if (leidos.TryAdd(clave, 0)) Leer(conexion, transaccion);
        return nombre =>
        {
            if (!TSql.Conoce(nombre) && leidos.TryAdd(clave + "/" + nombre, 0)) Leer(conexion, transaccion);
            return TSql.EsColumnaBooleana(nombre);
        };
    }

    private static void Leer(NpgsqlConnection conexion, NpgsqlTransaction transaccion)
    {
        using var cmd = new NpgsqlCommand(
            "SELECT column_name, data_type = 'boolean' FROM information_schema.columns WHERE table_schema = current_schema()",
            conexion, transaccion);
        using var lector = cmd.ExecuteReader();
        while (lector.Read())
            TSql.RegistrarColumna(lector.GetString(0), lector.GetBoolean(1));
    }
}
