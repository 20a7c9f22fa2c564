/*
 * The projects of one page as a list: one row each with the project image, its name linked to
 * its details, the description, the start and end dates, the status in its colour and an edit
 * link. While Proyectos is still null (the first load) the loading spinner shows.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.proyectocomponentes
{
    /// <summary>
    /// This component is display only. Its rows offer an edit link but no delete action, and no
    /// services are injected.
    /// </summary>
    public class ListadoProyectos : ComponentBase
    {
        /// <summary>
        /// Null shows the spinner during the first load, while an empty list renders nothing.
        /// </summary>
        [Parameter] public List<Proyecto> Proyectos { get; set; }

        /// <summary>
        /// Nombre del estado para mostrar (su Display, o su nombre).
        /// </summary>
        internal static string NombreEstado(EstadoparaProyectos estado)
        {
            // The enum value is looked up as a field by its name. A value that matches no declared
            // member, such as a cast number, makes ToString return digits, so GetField returns
            // null.
            var campo = typeof(EstadoparaProyectos).GetField(estado.ToString());
            // A member marked Display(Name = "En proceso") shows "En proceso". A member without
            // the attribute, or a value with no matching field, falls back to ToString: the member
            // name, or the bare number.
            return campo?.GetCustomAttribute<DisplayAttribute>(false)?.GetName() ?? estado.ToString();
        }

        /// <summary>
        /// Clase del color del estado, la misma que usa el detalle del proyecto.
        /// </summary>
        internal static string ColorEstado(EstadoparaProyectos estado) => estado switch
        {
            EstadoparaProyectos.Iniciado => "text-primary",
            EstadoparaProyectos.Planeacion => "text-warning",
            EstadoparaProyectos.EnProceso => "text-info",
            EstadoparaProyectos.Completo => "text-success",
            EstadoparaProyectos.Cancelado => "text-danger",
            _ => "text-secondary"
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (Proyectos == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(0);
                builder.AddComponentParameter(1, "IsLoading", true);
                builder.CloseComponent();
                return;
            }
            foreach (var proyecto in Proyectos)
            {
                builder.OpenElement(2, "div");
                // Each row is keyed by ProyectoId, so re-renders match rows by project rather than
                // by position.
                builder.SetKey(proyecto.ProyectoId);
                builder.AddAttribute(3, "class", "col-12 border-bottom py-3 d-flex align-items-center");
                builder.OpenElement(4, "a");
                builder.AddAttribute(5, "href", $"detalles-proyecto/{proyecto.ProyectoId}");
                builder.OpenElement(6, "img");
                builder.AddAttribute(7, "class", "img-fluid rounded mr-3");
                builder.AddAttribute(8, "style", "width: 6rem;");
                // The image URL is built directly from Img_Proyecto. It is always the
                // original-size route with a trailing slash.
                builder.AddAttribute(9, "src", $"/api/Imagenes/original/{proyecto.Img_Proyecto}/");
                builder.AddAttribute(10, "alt", "");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "flex-1");
                builder.OpenElement(13, "h5");
                builder.AddAttribute(14, "class", "fs-0 mb-1");
                builder.OpenElement(15, "a");
                builder.AddAttribute(16, "class", "text-dark");
                builder.AddAttribute(17, "href", $"detalles-proyecto/{proyecto.ProyectoId}");
                builder.AddContent(18, proyecto.Nombre);
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(19, "p");
                builder.AddAttribute(20, "class", "fs--1 mb-1");
                builder.AddContent(21, proyecto.Descripcion);
                builder.CloseElement();
                builder.OpenElement(22, "p");
                builder.AddAttribute(23, "class", "fs--1 mb-0");
                // Both dates are nullable, so a missing date leaves its side of the dash empty.
                // The "/" in the format is replaced by the current culture's date separator.
                builder.AddContent(24, $"{proyecto.FechaInicio?.ToString("dd/MM/yyyy")} - {proyecto.FechaFinal?.ToString("dd/MM/yyyy")} · Estado: ");
                builder.OpenElement(25, "strong");
                // The colour class and the displayed name both come from the same status, so the
                // text colour always matches the state it names.
                builder.AddAttribute(26, "class", ColorEstado(proyecto.EstadoparaProyectos));
                builder.AddContent(27, NombreEstado(proyecto.EstadoparaProyectos));
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(28, "a");
                builder.AddAttribute(29, "class", "btn btn-sm btn-falcon-default");
                // The edit link is the only action in each row, and it points to that project's
                // edit page.
                builder.AddAttribute(30, "href", $"editar-proyecto/{proyecto.ProyectoId}");
                builder.AddMarkupContent(31, "<span class=\"far fa-edit\"></span>");
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
