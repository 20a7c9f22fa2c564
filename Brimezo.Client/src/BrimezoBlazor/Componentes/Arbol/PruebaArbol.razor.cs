/*
 * Builds a sample tree of Team nodes and lets the page move the selected node up or down among its
 * siblings. Moving swaps the node's Index with its neighbour's; Hijos itself is never reordered,
 * so display order depends on sorting by Index. OnInitialized fills Teams with a single root and
 * lists the nodes to start expanded.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;


namespace Brimezo.Client.BrimezoBlazor.Componentes.Arbol
{
    public class Team
    {
        public int Index { get; set; }
        public string Nombre { get; set; }
        public bool Habilitar { get; set; }
        public IList<Team> Hijos { get; } = new List<Team>();
        public Team? Padre { get; set; }

        public Team AgregarHijo(string nombre, bool habilitar)
        {
            // Index is read before Add, so siblings are numbered 0, 1, 2… in insertion order;
            // "Maquinado" gets 1 as the root's second child.
            var hijo = new Team() { Nombre = nombre, Habilitar = habilitar, Index = Hijos.Count, Padre = this };
            Hijos.Add(hijo);
            return hijo;
        }
    }

    [Route("/arbol")]
    public partial class PruebaArbol : ComponentBase
    {
        public Team? NodoSeleccionado { get; set; }

        public List<Team> Teams { get; set; } = new List<Team>();

        public IList<Team> NodosExpandidos { get; set; } = new List<Team>();

        protected override void OnInitialized()
        {
            var raiz = new Team() { Nombre = "Nuevo Gage" };

            var a = raiz.AgregarHijo("Diseño", false);

            a.AgregarHijo("Tarea1", false);
            a.AgregarHijo("Tarea2", true);

            var b = raiz.AgregarHijo("Maquinado", false);
            b.AgregarHijo("Tarea1", false);
            b.AgregarHijo("Tarea2", false);
            b.AgregarHijo("Tarea3", false);
            b.AgregarHijo("Tarea4", true);

            var c = b.AgregarHijo("Tarea 5", false);
            c.AgregarHijo("Actividad 1", false);

            Teams.Add(raiz);
            NodosExpandidos.Add(raiz);
            NodosExpandidos.Add(b);
            NodosExpandidos.Add(c);

            base.OnInitialized();
        }

        protected void IrArriba()
        {
            // With no selection, or with the root selected (no Padre), nothing moves.
            if (NodoSeleccionado == null || NodoSeleccionado.Padre == null) return;

            if (NodoSeleccionado.Index > 0)
            {
                // The lambda reads the node's Index before the decrement below, so it finds the
                // neighbour above. For example, selected 2 and neighbour 1 become 1 and 2.
                NodoSeleccionado.Padre.Hijos.First(c => c.Index == NodoSeleccionado.Index - 1).Index++;
                NodoSeleccionado.Index--;
            }
        }

        protected void IrAbajo()
        {
            if (NodoSeleccionado == null || NodoSeleccionado.Padre == null) return;

            // The last sibling (Index equal to Count - 1) has no neighbour below and stays put.
            if (NodoSeleccionado.Index < NodoSeleccionado.Padre.Hijos.Count - 1)
            {
                NodoSeleccionado.Padre.Hijos.First(c => c.Index == NodoSeleccionado.Index + 1).Index--;
                NodoSeleccionado.Index++;
            }
        }
    }
}
