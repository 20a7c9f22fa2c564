/*
 * Renders a hand-built Blazor edit form for a product type's name and its categories. On
 * initialization, the two incoming category lists are turned into key/label models for the
 * two-list SelectorMultiple component. When EditForm's data-annotation validation passes, the keys
 * in the selected list are parsed back into Guids and written onto the bound TipodeProducto as its
 * category links, and then the parent's callback is awaited. The same list instances handed to the
 * selector are the ones read at submit time. TipodeProducto must be set before the first render,
 * because both the form model and the text field read it directly.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.SelectorMultiple;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.configuraciones
{
    /// <summary>
    /// Builds its markup in code rather than in a .razor template, so every element and component
    /// frame is emitted explicitly in BuildRenderTree.
    /// </summary>
    public class FormularioTipodeProducto : ComponentBase
    {
        /// <summary>
        /// Serves as the EditForm model and is changed in place: the text field writes Nombre and
        /// submit replaces CategoriaTipodeProducto, so the parent sees both changes through its own
        /// reference. A null value throws as soon as the form renders, because Nombre is read
        /// directly.
        /// </summary>
        [Parameter] public TipodeProducto TipodeProducto { get; set; }
        
        /// <summary>
        /// Invoked only after validation succeeds and after the category links have been assigned.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }

        /// <summary>
        /// Read once, in OnInitialized; values the parent passes in later renders are not copied
        /// into the selector lists.
        /// </summary>
        [Parameter] public List<Categoria> CategoriaSeleccionados { get; set; } = new();
        
        [Parameter] public List<Categoria> CategoriaNoSeleccionados { get; set; } = new();

        /// <summary>
        /// Render state shared between the selector and the submit handler; each key is a
        /// CategoriaId rendered as a string.
        /// </summary>
        List<SelectorMultipleModel> Seleccionados { get; set; } = new();
        List<SelectorMultipleModel> NoSeleccionados { get; set; } = new();

        /// <summary>
        /// The sequence numbers are fixed literals so Blazor's diff can match frames across
        /// renders. They must stay constant for each call site, and nested fragments get their own
        /// numbering scope.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", TipodeProducto);
            // The handler takes no parameter, so this overload ignores the EditContext argument
            // and just awaits the method.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnDataAnnonationsValidated));
            // The outer context parameter goes unused; the lambda returns the fragment that
            // renders the form body.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => formulario =>
            {
                // Placed inside EditForm so that OnValidSubmit fires only when the model's data
                // annotations pass.
                formulario.OpenComponent<DataAnnotationsValidator>(4);
                formulario.CloseComponent();
                formulario.OpenComponent<Card>(6);
                formulario.AddComponentParameter(7, "Style", "background-color:#fff;");
                formulario.AddComponentParameter(8, "Class", "card mb-3");
                formulario.AddAttribute(9, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(10);
                    tarjeta.AddComponentParameter(11, "Class", "card-header");
                    tarjeta.AddAttribute(12, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(13, "div");
                        cabecera.AddAttribute(14, "class", "row align-items-center");
                        cabecera.OpenElement(15, "div");
                        cabecera.AddAttribute(16, "class", "col");
                        cabecera.OpenComponent<Texto>(17);
                        cabecera.AddComponentParameter(18, "Typo", Typo.h5);
                        cabecera.AddComponentParameter(19, "Class", "mb-0");
                        cabecera.AddAttribute(20, "ChildContent", (RenderFragment)(titulo => titulo.AddContent(21, "Crear Tipo de Producto")));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardContenido>(23);
                    tarjeta.AddComponentParameter(24, "Class", "card-body bg-light border-top");
                    tarjeta.AddAttribute(25, "ChildContent", (RenderFragment)(contenido =>
                    {
                        contenido.OpenElement(26, "div");
                        contenido.AddAttribute(27, "class", "form-row");

                        contenido.OpenElement(28, "div");
                        contenido.AddAttribute(29, "class", "col-sm-6");
                        contenido.OpenElement(30, "div");
                        contenido.AddAttribute(31, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(32);
                        contenido.AddComponentParameter(33, "for", "tipodeproducto");
                        contenido.AddAttribute(34, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(35, "Tipo de Producto")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<CampoTexto<string>>(37);
                        contenido.AddComponentParameter(38, "Id", "tipodeproducto");
                        contenido.AddComponentParameter(39, "InputType", InputType.Text);
                        contenido.AddComponentParameter(40, "Placeholder", "Tipo de Producto");
                        // Lets the input find the model field it edits, which validation messages
                        // and field state rely on.
                        contenido.AddComponentParameter(41, "ValueExpression", (Expression<Func<string>>)(() => TipodeProducto.Nombre));
                        contenido.AddComponentParameter(42, "Value", TipodeProducto.Nombre);
                        // Writes the typed value straight onto the model, completing the two-way
                        // binding with Value above.
                        contenido.AddComponentParameter(43, "ValueChanged", EventCallback.Factory.Create<string>(this, valor => TipodeProducto.Nombre = valor));
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.OpenElement(45, "div");
                        contenido.AddAttribute(46, "class", "col-sm-6");
                        contenido.OpenElement(47, "div");
                        contenido.AddAttribute(48, "class", "form-group");
                        contenido.OpenComponent<InputLabel>(49);
                        contenido.AddComponentParameter(50, "for", "detalles");
                        contenido.AddAttribute(51, "ChildContent", (RenderFragment)(etiqueta => etiqueta.AddContent(52, "Seleccionar Categoría")));
                        contenido.CloseComponent();
                        contenido.OpenComponent<SelectorMultiple>(54);
                        // Passes the lists by reference, so the submit handler reads whatever this
                        // component leaves in Seleccionados.
                        contenido.AddComponentParameter(55, "Seleccionados", Seleccionados);
                        contenido.AddComponentParameter(56, "NoSeleccionados", NoSeleccionados);
                        contenido.CloseComponent();
                        contenido.CloseElement();
                        contenido.CloseElement();

                        contenido.CloseElement();
                    }));
                    tarjeta.CloseComponent();

                    tarjeta.OpenComponent<CardAcciones>(58);
                    tarjeta.AddComponentParameter(59, "Class", "card-footer border-top text-right");
                    tarjeta.AddAttribute(60, "ChildContent", (RenderFragment)(acciones =>
                    {
                        acciones.OpenComponent<Boton>(61);
                        acciones.AddComponentParameter(62, "Class", "btn btn-falcon-default btn-sm mr-2");
                        acciones.AddComponentParameter(63, "ButtonType", ButtonType.Submit);
                        acciones.AddAttribute(64, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Icono>(65);
                            boton.AddComponentParameter(66, "Icon", "fas fa-check");
                            boton.AddComponentParameter(67, "Class", "fs--2 mr-1");
                            boton.CloseComponent();
                            boton.AddContent(68, " Guardar");
                        }));
                        acciones.CloseComponent();
                    }));
                    tarjeta.CloseComponent();
                }));
                formulario.CloseComponent();
            }));
            builder.CloseComponent();
        }
        
        /// <summary>
        /// Runs once, after the first parameters are set. For example, a Categoria with Nombre
        /// "Bebidas" becomes a model whose key is its CategoriaId as a string and whose label is
        /// "Bebidas".
        /// </summary>
        protected override void OnInitialized()
        {
            Seleccionados = CategoriaSeleccionados.Select(x => new SelectorMultipleModel(x.CategoriaId.ToString(), x.Nombre)).ToList();
            NoSeleccionados = CategoriaNoSeleccionados.Select(x => new SelectorMultipleModel(x.CategoriaId.ToString(), x.Nombre)).ToList();
        }

        private async Task OnDataAnnonationsValidated()
        {
            // Replaces any earlier link list entirely, and only CategoriaId is filled in. Keys
            // come from Guid.ToString, so Guid.Parse converts them back; an empty selection yields
            // an empty list.
            TipodeProducto.CategoriaTipodeProducto = [.. Seleccionados.Select(x => new CategoriaTipodeProducto
            {
                CategoriaId = Guid.Parse(x.Llave)
            })];
            // Awaited after the assignment, so the parent's handler always sees the final category
            // links.
            await OnValidSubmit.InvokeAsync();
        }
    }
}
