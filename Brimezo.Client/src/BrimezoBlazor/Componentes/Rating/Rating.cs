/*
 * A row of MaximoPuntaje stars: the first PuntajeSeleccionado are filled. Clicking a star selects
 * its number and raises OnVote with it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Rating
{
    /// <summary>
    /// Calificación con estrellas.
    /// </summary>
    public class Rating : ComponentBase
    {
        [Parameter] public int MaximoPuntaje { get; set; }
        [Parameter] public int PuntajeSeleccionado { get; set; }
        /// <summary>
        /// Se invoca con el puntaje elegido.
        /// </summary>
        [Parameter] public EventCallback<int> OnVote { get; set; }

        private Task Votar(int puntaje)
        {
            PuntajeSeleccionado = puntaje;
            return OnVote.InvokeAsync(puntaje);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            for (int i = 1; i <= MaximoPuntaje; i++)
            {
                int puntaje = i;
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", puntaje <= PuntajeSeleccionado ? "fa fa-star text-warning" : "far fa-star text-300");
                builder.AddAttribute(2, "style", "cursor: pointer");
                builder.AddAttribute(3, "title", puntaje.ToString());
                builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Votar(puntaje)));
                builder.CloseElement();
            }
        }
    }
}
