using Microsoft.EntityFrameworkCore;
using Brimezo.Server.Contexts;

namespace Brimezo.Server.Data.interfaces;

/// <summary>Preparación de tablas que usan los controladores antes de pedir folios.</summary>
public static class crearTablasDesdeExcel
{
    public static class EnsureCreated
    {
        /// <summary>
        /// Crea el esquema (y con él la tabla de Conceptos de donde salen los folios) solo si la
        /// base de datos aún no tiene tablas; si ya existe no cambia nada.
        /// </summary>
        public static async Task ConceptoTablaAsync(ApplicationDbContext context)
            => await context.Database.EnsureCreatedAsync();
    }
}
