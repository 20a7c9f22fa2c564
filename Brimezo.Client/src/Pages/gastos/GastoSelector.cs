/*
 * A labelled select over the expense catalogues (branches, cost centres, accounts, suppliers ...)
 * bound two-way through Valor and ValorChanged. The first option, Vacio, stands for no choice
 * (null). Options that name another option as PadreId are listed under it, indented.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Shared.DTOs;

namespace Brimezo.Client.Pages.gastos;

/// <summary>
/// Selector de un catálogo de gastos.
/// </summary>
public class GastoSelector : ComponentBase
{
    [Parameter] public string Etiqueta { get; set; }
    /// <summary>
    /// Texto de la opción sin selección.
    /// </summary>
    [Parameter] public string Vacio { get; set; } = "Sin asignar";
    [Parameter] public IEnumerable<GastoOpcionDTO> Opciones { get; set; }
    [Parameter] public Guid? Valor { get; set; }
    [Parameter] public EventCallback<Guid?> ValorChanged { get; set; }

    private readonly string id = "gasto-selector-" + Guid.NewGuid().ToString("N");

    private Task Cambiar(ChangeEventArgs args)
    {
        Valor = Guid.TryParse(args.Value?.ToString(), out var valor) ? valor : null;
        return ValorChanged.InvokeAsync(Valor);
    }

    /// <summary>
    /// Las opciones en orden de árbol, con su nivel de anidación.
    /// </summary>
    private IEnumerable<(GastoOpcionDTO Opcion, int Nivel)> Arbol()
    {
        var opciones = (Opciones ?? Enumerable.Empty<GastoOpcionDTO>()).ToList();
        var ids = opciones.Select(x => x.Id).ToHashSet();
        var visitados = new HashSet<Guid>();
        IEnumerable<(GastoOpcionDTO, int)> Hijos(Guid? padre, int nivel)
        {
            foreach (var opcion in opciones.Where(x => padre == null ? x.PadreId == null || !ids.Contains(x.PadreId.Value) : x.PadreId == padre))
            {
                if (!visitados.Add(opcion.Id))
                    continue;
                yield return (opcion, nivel);
                foreach (var hijo in Hijos(opcion.Id, nivel + 1))
                    yield return hijo;
            }
        }
        return Hijos(null, 0).ToList();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", id);
        builder.AddContent(2, Etiqueta);
        builder.CloseElement();
        builder.OpenElement(3, "select");
        builder.AddAttribute(4, "id", id);
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "value", Valor?.ToString() ?? "");
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, Cambiar));
        builder.OpenElement(8, "option");
        builder.AddAttribute(9, "value", "");
        builder.AddAttribute(10, "selected", Valor == null);
        builder.AddContent(11, Vacio);
        builder.CloseElement();
        foreach (var (opcion, nivel) in Arbol())
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", opcion.Id.ToString());
            builder.AddAttribute(14, "selected", opcion.Id == Valor);
            builder.AddContent(15, new string('\u00A0', nivel * 3) + opcion.Nombre);
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
