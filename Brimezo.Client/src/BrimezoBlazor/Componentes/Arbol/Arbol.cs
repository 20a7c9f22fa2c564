/*
 * A tree view over Items. ChildrenBinding tells whether a node has children, OrderingBinding
 * gives them in display order, and HighLighterBinding marks the nodes drawn highlighted. Clicking
 * the arrow opens or closes a node (ExpandedNodes, bound two-way); clicking the text selects it
 * (NodoSeleccionado, bound two-way). NodeContent draws each node's text.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.Arbol
{
    /// <summary>
    /// Vista de árbol.
    /// </summary>
    public class Arbol<TItem> : ProComponentBase
    {
        protected string Classname => new CssBuilder("pro-tree")
                                          .AddClass(Class)
                                       .Build();

        [Parameter] public IEnumerable<TItem> Items { get; set; }
        /// <summary>
        /// Indica si el nodo tiene hijos.
        /// </summary>
        [Parameter] public Func<TItem, bool> ChildrenBinding { get; set; }
        /// <summary>
        /// Devuelve los hijos del nodo en el orden en que se muestran.
        /// </summary>
        [Parameter] public Func<TItem, IEnumerable<TItem>> OrderingBinding { get; set; }
        /// <summary>
        /// Indica si el nodo se muestra resaltado.
        /// </summary>
        [Parameter] public Func<TItem, bool> HighLighterBinding { get; set; }
        [Parameter] public IList<TItem> ExpandedNodes { get; set; } = new List<TItem>();
        [Parameter] public EventCallback<IList<TItem>> ExpandedNodesChanged { get; set; }
        [Parameter] public TItem NodoSeleccionado { get; set; }
        [Parameter] public EventCallback<TItem> NodoSeleccionadoChanged { get; set; }
        [Parameter] public RenderFragment<TItem> NodeContent { get; set; }

        private async Task Alternar(TItem nodo)
        {
            if (!ExpandedNodes.Remove(nodo))
                ExpandedNodes.Add(nodo);
            await ExpandedNodesChanged.InvokeAsync(ExpandedNodes);
        }

        private async Task Seleccionar(TItem nodo)
        {
            NodoSeleccionado = nodo;
            await NodoSeleccionadoChanged.InvokeAsync(nodo);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddMultipleAttributes(1, (IEnumerable<KeyValuePair<string, object>>)UserAttributes);
            builder.AddAttribute(2, "class", Classname);
            builder.AddAttribute(3, "style", Style);
            AgregarNodos(builder, Items);
            builder.CloseElement();
        }

        private void AgregarNodos(RenderTreeBuilder builder, IEnumerable<TItem> nodos)
        {
            // Each level sits in its own region, so the recursion can reuse the same sequence
            // numbers.
            builder.OpenRegion(4);
            builder.OpenElement(0, "ul");
            builder.AddAttribute(1, "class", "pro-tree-nodes");
            foreach (var nodo in nodos ?? Array.Empty<TItem>())
            {
                bool tieneHijos = ChildrenBinding?.Invoke(nodo) == true;
                bool abierto = tieneHijos && ExpandedNodes.Contains(nodo);
                builder.OpenElement(2, "li");
                builder.SetKey(nodo);
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", new CssBuilder("pro-tree-item")
                    .AddClass("pro-tree-item-selected", EqualityComparer<TItem>.Default.Equals(nodo, NodoSeleccionado))
                    .AddClass("pro-tree-item-highlighted", HighLighterBinding?.Invoke(nodo) == true)
                    .Build());
                builder.OpenElement(5, "span");
                builder.AddAttribute(6, "class", tieneHijos ? (abierto ? "pro-tree-arrow fas fa-caret-down" : "pro-tree-arrow fas fa-caret-right") : "pro-tree-arrow");
                if (tieneHijos)
                    builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Alternar(nodo)));
                builder.CloseElement();
                builder.OpenElement(8, "span");
                builder.AddAttribute(9, "class", "pro-tree-content");
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Seleccionar(nodo)));
                builder.AddContent(11, NodeContent, nodo);
                builder.CloseElement();
                builder.CloseElement();
                if (abierto)
                    AgregarNodos(builder, OrderingBinding?.Invoke(nodo));
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
