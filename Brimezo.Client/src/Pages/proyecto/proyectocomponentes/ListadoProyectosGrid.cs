/*
 * The projects of one page as grid cards (ProyectoIndividualGridTemplate): image and name link to
 * the project's details, then the start date, the status in its colour and an edit link. While
 * Proyectos is still null (the first load) the loading spinner shows.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.proyectocomponentes
{
    /// <summary>
    /// Draws one ProyectoIndividualGridTemplate per project, in list order. A list that is not null
    /// but empty draws nothing at all, not even the spinner.
    /// </summary>
    public class ListadoProyectosGrid : ComponentBase
    {
        [Parameter] public List<Proyecto> Proyectos { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Only null counts as loading, so the caller keeps Proyectos null until its first load
            // finishes and then passes a list.
            if (Proyectos == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", true);
                builder.CloseComponent();
                return;
            }
            foreach (var proyecto in Proyectos)
            {
                builder.OpenComponent<ProyectoIndividualGridTemplate>(2);
                // The key ties each card's component instance to its project id. When the list is
                // reordered or filtered, Blazor moves the existing cards instead of reusing them
                // for other projects.
                builder.SetKey(proyecto.ProyectoId);
                builder.AddComponentParameter(3, "Href", $"detalles-proyecto/{proyecto.ProyectoId}");
                builder.AddComponentParameter(4, "Href2", $"detalles-proyecto/{proyecto.ProyectoId}");
                builder.AddComponentParameter(5, "Nombre", proyecto.Nombre);
                builder.AddComponentParameter(6, "Descripcion", proyecto.Descripcion);
                // A project without a start date passes null. Otherwise the date is
                // day/month/four-digit year, with leading zeros.
                builder.AddComponentParameter(7, "Fecha", proyecto.FechaInicio?.ToString("dd/MM/yyyy"));
                builder.AddComponentParameter(8, "Estado", ListadoProyectos.NombreEstado(proyecto.EstadoparaProyectos));
                builder.AddComponentParameter(9, "ColorEstado", ListadoProyectos.ColorEstado(proyecto.EstadoparaProyectos));
                builder.AddComponentParameter(10, "IdImg", proyecto.Img_Proyecto);
                // The fragment captures the foreach variable, which C# gives a fresh copy on each
                // pass, so every card's edit link carries its own project's id. Its sequence
                // numbers start again at 0 because it renders into its own builder.
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(acciones =>
                {
                    acciones.OpenElement(0, "div");
                    acciones.AddAttribute(1, "class", "px-3");
                    acciones.OpenElement(2, "a");
                    acciones.AddAttribute(3, "class", "btn btn-sm btn-falcon-default");
                    acciones.AddAttribute(4, "href", $"editar-proyecto/{proyecto.ProyectoId}");
                    acciones.AddMarkupContent(5, "<span class=\"far fa-edit\"></span> Editar");
                    acciones.CloseElement();
                    acciones.CloseElement();
                }));
                builder.CloseComponent();
            }
        }
    }
}
