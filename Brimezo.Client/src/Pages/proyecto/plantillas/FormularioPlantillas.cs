/*
 * Renders the template edit form: a name field bound to PlantillaProyecto.Nombre and a
 * SelectorMultiple built from the two stage lists the parent passes in. OnInitialized turns each
 * Etapa into a SelectorMultipleModel keyed by the text of its EtapaId. On a valid submit,
 * OnDataAnnonationsValidated turns the chosen models back into PlantillaEtapas entries before
 * invoking the parent's OnValidSubmit. The parent therefore receives a template whose stage list
 * already reflects the selection, and saving it stays the parent's job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.Proyectos;

namespace Brimezo.Client.Pages.proyecto.plantillas
{
    public class FormularioPlantillas : ComponentBase
    {
        [Inject]
        private IRepositorio repositorio { get; set; }
        [Inject]
        private NavigationManager navigationManager { get; set; }
        [Inject]
        private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject]
        private IJSRuntime JS { get; set; }

        /// <summary>
        /// The name field and the submit handler both modify this object in place, and the parent
        /// later sends PlantillaProyecto from its own field.
        /// </summary>
        [Parameter]
        public PlantillaProyecto PlantillaProyecto { get; set; }
        [Parameter]
        public bool Es_EditarPlantilla { get; set; }
        [Parameter]
        public EventCallback OnValidSubmit { get; set; }
        /// <summary>
        /// Read only once, in OnInitialized, to build Seleccionadas; later changes to this
        /// parameter do not reach the selector.
        /// </summary>
        [Parameter]
        public List<Etapa> EtapasSeleccionadas { get; set; } = new List<Etapa>();
        [Parameter]
        public List<Etapa> EtapasNoSeleccionadas { get; set; } = new List<Etapa>();
        /// <summary>
        /// These two lists are what SelectorMultiple receives and what submit reads, so the stages
        /// that get saved are whatever Seleccionadas holds at submit time.
        /// </summary>
        List<SelectorMultipleModel> Seleccionadas { get; set; } = new List<SelectorMultipleModel>();
        List<SelectorMultipleModel> NoSeleccionadas { get; set; } = new List<SelectorMultipleModel>();

        /// <summary>
        /// The sequence numbers 0 to 61 are fixed literals that Blazor's diffing uses to pair up
        /// frames across renders, so each must stay a constant unique to its call site.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", PlantillaProyecto);
            // EditForm raises OnValidSubmit only after validation passes, so
            // OnDataAnnonationsValidated never runs with a model the DataAnnotationsValidator
            // rejected.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDataAnnonationsValidated));
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                // Adds validation of PlantillaProyecto from its data annotation attributes to the
                // EditForm's EditContext; without it, validation finds no messages and every
                // submit counts as valid.
                formulario.OpenComponent<DataAnnotationsValidator>(4);
                formulario.CloseComponent();
                formulario.AddMarkupContent(5, "\n    ");
                formulario.OpenComponent<Card>(6);
                formulario.AddComponentParameter(7, "Class", "card mb-3");
                formulario.AddComponentParameter(8, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<CardCabecera>(9);
                    card.AddComponentParameter(10, "Class", "card-header");
                    card.AddComponentParameter(11, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(12, "div");
                        cabecera.AddAttribute(13, "class", "row");
                        cabecera.OpenElement(14, "div");
                        cabecera.AddAttribute(15, "class", "col");
                        cabecera.OpenComponent<Texto>(16);
                        cabecera.AddComponentParameter(17, "Typo", Typo.h5);
                        cabecera.AddComponentParameter(18, "Class", "mb-0");
                        cabecera.AddComponentParameter(19, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.AddContent(20, "Plantilla para Proyectos");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(21, "\n        ");
                    card.OpenComponent<CardContenido>(22);
                    card.AddComponentParameter(23, "Class", "card-body border-top");
                    card.AddComponentParameter(24, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenElement(25, "div");
                        contenido.AddAttribute(26, "class", "form-row");
                        contenido.OpenElement(27, "div");
                        contenido.AddAttribute(28, "class", "col-sm-6");
                        contenido.OpenElement(29, "div");
                        contenido.AddAttribute(30, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(31);
                        contenido.AddAttribute(32, "for", "nombre");
                        contenido.AddComponentParameter(33, "ChildContent", (RenderFragment)(etiqueta =>
                        {
                            etiqueta.AddContent(34, "Nombre de la Plantilla");
                        }));
                        contenido.CloseComponent();
                        contenido.AddMarkupContent(35, "\n                        ");
                        contenido.OpenComponent<CampoTexto<string>>(36);
                        contenido.AddAttribute(37, "id", "nombre");
                        contenido.AddAttribute(38, "placeholder", "Nombre de la plantila");
                        // Value and ValueChanged together form a manual two-way binding: each edit
                        // assigns the new text straight to PlantillaProyecto.Nombre, and the next
                        // render feeds it back as Value.
                        contenido.AddComponentParameter(39, "Value", PlantillaProyecto.Nombre);
                        contenido.AddComponentParameter(40, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => PlantillaProyecto.Nombre = __value));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.AddMarkupContent(41, "\n                ");
                        contenido.OpenElement(42, "div");
                        contenido.AddAttribute(43, "class", "col-sm-6");
                        contenido.OpenElement(44, "div");
                        contenido.AddAttribute(45, "class", "form-group");
                        contenido.AddMarkupContent(46, "<label class=\"text-center\">Etapas</label>\n                        ");
                        contenido.OpenElement(47, "div");
                        contenido.OpenComponent<SelectorMultiple>(48);
                        // The selector gets the very list objects that this component reads on
                        // submit, not copies of them.
                        contenido.AddComponentParameter(49, "Seleccionados", Seleccionadas);
                        contenido.AddComponentParameter(50, "NoSeleccionados", NoSeleccionadas);
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.CloseElement();
                    }));
                    card.CloseComponent();
                    card.AddMarkupContent(51, "\n        ");
                    card.OpenComponent<CardAcciones>(52);
                    card.AddComponentParameter(53, "Class", "card-footer border-top text-right");
                    card.AddComponentParameter(54, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Brimezo.Client.BrimezoBlazor.Componentes.Boton.Boton>(55);
                        acciones.AddComponentParameter(56, "Class", "btn btn-falcon-default btn-sm mr-2");
                        // Pressing this button submits the surrounding EditForm, which validates
                        // the model and then may call OnDataAnnonationsValidated.
                        acciones.AddComponentParameter(57, "ButtonType", ButtonType.Submit);
                        acciones.AddComponentParameter(58, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Brimezo.Client.BrimezoBlazor.Componentes.Icono.Icono>(59);
                            boton.AddComponentParameter(60, "Icon", "fas fa-check fs--2 mr-1");
                            boton.CloseComponent();
                            boton.AddContent(61, "Guardar");
                        }));
                        acciones.CloseComponent();
                    }));
                    card.CloseComponent();
                }));
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs once, when the parent first renders this form, and that happens only after the
        /// parent has loaded its lists. Each Etapa becomes a SelectorMultipleModel with the text of
        /// its EtapaId as key and its Nombre as label; for example, an EtapaId g becomes the key
        /// g.ToString() in the default hyphenated Guid format.
        /// </summary>
        protected override async void OnInitialized()
        {
            //seleccionadas
            Seleccionadas = EtapasSeleccionadas.Select(x => new SelectorMultipleModel(x.EtapaId.ToString(), x.Nombre)).ToList();
            NoSeleccionadas = EtapasNoSeleccionadas.Select(x => new SelectorMultipleModel(x.EtapaId.ToString(), x.Nombre)).ToList();
        }

        private async Task OnDataAnnonationsValidated()
        {
            // Replaces the whole PlantillaEtapas list with one new entry per chosen model, setting
            // only EtapaId. Guid.Parse reverses the ToString from OnInitialized and would throw
            // FormatException for a key that is not a Guid. An empty selection gives an empty
            // list, not null.
            PlantillaProyecto.PlantillaEtapas = Seleccionadas.Select(x => new PlantillaEtapas() { EtapaId = Guid.Parse(x.Llave) }).ToList();
            // The parent's handler runs only after PlantillaEtapas has been updated, so the object
            // it sends already carries the selection.
            await OnValidSubmit.InvokeAsync(null);
        }
    }
}
