/*
 * The Tabla that pages keep a reference to (@ref): after they add, change or delete a record in
 * the list they passed, RefrescarAlBorrar draws the rows again.
 */
using Microsoft.AspNetCore.Components;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Tabla
{
    /// <summary>
    /// Tabla que se vuelve a dibujar a petición de la página.
    /// </summary>
    public class TablaDiseño<TItem> : Tabla<TItem>
    {
        /// <summary>
        /// Vuelve a dibujar las filas con el contenido actual de la lista.
        /// </summary>
        public Task RefrescarAlBorrar() => InvokeAsync(StateHasChanged);
    }
}
