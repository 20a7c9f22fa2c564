/*
 * Hands out consecutive invoice numbers per tenant and series by running raw SQL on the EF
 * context's own connection and, when there is one, its current transaction. SiguienteAsync
 * increments a FolioSecuencias row atomically and creates that row on first use.
 * SiguienteDesdeConceptoAsync increments a number stored as text in Conceptos. Both go through
 * EjecutarScalarAsync, which turns DBNull into null.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Brimezo.Server.Contexts;
using Brimezo.Shared.Models.Configuraciones;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Brimezo.Server.Services.Folios
{
    public class FolioService : IFolioService
    {
        private readonly ApplicationDbContext context;

        public FolioService(ApplicationDbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Reclama el siguiente folio de la serie de forma atomica.
        /// Opcionalmente inicializa la semilla desde el maximo actual con ultimoFolioActual.
        /// </summary>
        public async Task<int> SiguienteAsync(Guid inquilinoId, string serie, Func<Task<int>>? ultimoFolioActual = null)
        {
            if (string.IsNullOrWhiteSpace(serie))
                throw new ArgumentNullException(nameof(serie));

            // Runs at most three rounds. If another process creates the row first, the loop goes
            // back to the increment, which then finds the row.
            for (var intento = 0; intento < 3; intento++)
            {
                // 1. Camino feliz: reclamar el siguiente valor atomico.
                var valor = await EjecutarScalarAsync(
                    @"UPDATE FolioSecuencias SET UltimoFolio = UltimoFolio + 1 OUTPUT inserted.UltimoFolio WHERE InquilinoId = @inquilino AND Serie = @serie",
                    ("@inquilino", inquilinoId),
                    ("@serie", serie));

                // No value comes back when no row exists yet for this tenant and series.
                if (valor != null)
                    return Convert.ToInt32(valor);

                // 2. Primer uso: sembrar la secuencia. Si nadie la sembro todavia, arranca
                //    en el maximo actual (o en cero) para no chocar con folios ya usados.
                var semilla = ultimoFolioActual != null ? await ultimoFolioActual() : 0;

                try
                {
                    // Stores semilla + 1 and returns it, so if the current maximum is 41, the
                    // first folio handed out is 42.
                    var sembrado = await EjecutarScalarAsync(
                        @"INSERT INTO FolioSecuencias (InquilinoId, Serie, UltimoFolio) OUTPUT inserted.UltimoFolio VALUES (@inquilino, @serie, @valor)",
                        ("@inquilino", inquilinoId),
                        ("@serie", serie),
                        ("@valor", semilla + 1));

                    if (sembrado != null)
                        return Convert.ToInt32(sembrado);
                }
                catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
                {
                    // Llave duplicada: otro proceso sembro la secuencia al mismo tiempo. Reintento.
                }
            }

            // Reached only after three rounds without a value from either statement.
            throw new InvalidOperationException($"No se pudo reclamar folio para la serie '{serie}'");
        }

        /// <summary>
        /// Toma y aumenta el valor guardado en Conceptos con TipoDeConcepto indicado.
        /// Devuelve null si no existe.
        /// </summary>
        public async Task<int?> SiguienteDesdeConceptoAsync(Guid inquilinoId, TipoDeConcepto tipo)
        {
            // Picks the row with an integer value and the lowest ConceptoId, then increments it in
            // place. OUTPUT deleted returns the value from before the increment, so a stored 7
            // yields 7 and leaves 8.
            var sql = @"WITH c AS (
                    SELECT TOP(1) Valor FROM Conceptos
                    WHERE InquilinoId = @inquilino AND Tipo = @tipo AND TRY_CAST(Valor AS int) IS NOT NULL
                    ORDER BY ConceptoId)
                  UPDATE c SET Valor = CAST(CAST(Valor AS int) + 1 AS nvarchar(20))
                  OUTPUT deleted.Valor";

            var valor = await EjecutarScalarAsync(sql, ("@inquilino", inquilinoId), ("@tipo", (int)tipo));
            // Null when no row of that tenant and type holds an integer value.
            return valor != null ? Convert.ToInt32(valor) : null;
        }

        private async Task<object?> EjecutarScalarAsync(string sql, params (string Nombre, object? Valor)[] parametros)
        {
            // Opens the shared connection if needed, and this method leaves it open.
            var conexion = context.Database.GetDbConnection();
            if (conexion.State != ConnectionState.Open)
                await conexion.OpenAsync();

            await using var cmd = conexion.CreateCommand();
            cmd.CommandText = sql;
            // Joining the context's active transaction, if there is one, keeps the claim inside
            // the caller's unit of work.
            cmd.Transaction = context.Database.CurrentTransaction?.GetDbTransaction();

            foreach (var (nombre, valor) in parametros)
            {
                var p = cmd.CreateParameter();
                p.ParameterName = nombre;
                p.Value = valor;
                cmd.Parameters.Add(p);
            }

            var resultado = await cmd.ExecuteScalarAsync();
            return resultado is DBNull ? null : resultado;
        }
    }
}
