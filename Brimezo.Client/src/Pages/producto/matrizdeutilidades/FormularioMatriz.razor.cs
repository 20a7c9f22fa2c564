/*
 * Builds an edit form for one MatrizdeUtilidades row directly in the render tree. Two Select2
 * drop-downs and a decimal field write straight into the model's TipoPrecio, TipoEspecialidad and
 * Utilidad properties. When the component initializes, it fetches the two Concepto lists that feed
 * the drop-downs. Because that load is awaited, the first render can run before it finishes, so
 * the lists are null at first and arrive on a later render. Submitting runs data-annotation
 * validation, and the parent's OnValidSubmit is invoked only when validation passes, since this
 * component saves nothing itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Divisor;
using Brimezo.Client.BrimezoBlazor.Componentes.Input;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.Models.ConfigProducto;
using Brimezo.Shared.Models.Configuraciones;

namespace Brimezo.Client.Pages.producto.matrizdeutilidades
{
    public class FormularioMatriz : ComponentBase
    {
        /// <summary>
        /// The value-changed callbacks mutate this instance in place, so the parent holds the edits
        /// without any copy. It must be non-null before the first render because the bindings
        /// dereference it.
        /// </summary>
        [Parameter] public MatrizdeUtilidades MatrizdeUtilidades { get; set; }
        /// <summary>
        /// A parameterless callback; it is rewrapped for EditForm, so the parent's handler never
        /// receives the EditContext.
        /// </summary>
        [Parameter] public EventCallback OnValidSubmit { get; set; }
        [Parameter] public string Titulo { get; set; }
      
        /// <summary>
        /// Stays null until Cargar receives a successful response, and stays null if that request
        /// reports an error.
        /// </summary>
        public List<Concepto>? ListadoPrecios { get; set; }
        public List<Concepto>? ListadoEspecialidad { get; set; }
        [Inject] private IRepositorio repositorio { get; set; }

        /// <summary>
        /// Sequence numbers 0 to 3 here and 4 to 75 in ConstruirFormulario are literal constants so
        /// the renderer can match frames between renders; new frames need new fixed numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<EditForm>(0);
            builder.AddComponentParameter(1, "Model", MatrizdeUtilidades);
            // EditForm expects EventCallback<EditContext>, so the parent's callback is adapted to
            // that type; EditForm raises it only after validation succeeds.
            builder.AddComponentParameter(2, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnValidSubmit));
            // The lambda ignores the EditContext and returns the ConstruirFormulario method group
            // as the form's content.
            builder.AddAttribute(3, "ChildContent", (RenderFragment<EditContext>)(context => ConstruirFormulario));
            builder.CloseComponent();
        }

        private void ConstruirFormulario(RenderTreeBuilder builder)
        {
            // Registers data-annotation checks on the model with the surrounding EditForm, which
            // is what gates OnValidSubmit.
            builder.OpenComponent<DataAnnotationsValidator>(4);
            builder.CloseComponent();
            builder.AddMarkupContent(5, "\n    ");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex justify-content-between fs--1 mb-1");
            builder.OpenComponent<Texto>(8);
            builder.AddComponentParameter(9, "Typo", Typo.h5);
            builder.AddComponentParameter(10, "Class", "mb-0 text-success");
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(12, Titulo)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(13, "\n    ");

            builder.OpenComponent<Divisor>(14);
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n    ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "form-row");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "col-sm-12");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "form-group");
            builder.OpenComponent<InputLabel>(22);
            builder.AddComponentParameter(23, "for", "listadodeprecios");
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(25, "Listado de Precios")));
            builder.CloseComponent();
            builder.AddMarkupContent(26, "\n                ");
            // The same Select2 pattern appears twice: Data may be null on the first render and is
            // replaced when Cargar finishes. TextExpression shows each Concepto's Valor, and
            // Value/ValueChanged form the two-way binding by hand.
            builder.OpenComponent<Select2<Concepto>>(27);
            builder.AddComponentParameter(28, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(29, "Id", "simple-listadodeprecios");
            builder.AddComponentParameter(30, "Data", ListadoPrecios);
            builder.AddComponentParameter(31, "TextExpression", new Func<Concepto, string>(item => item.Valor));
            builder.AddComponentParameter(32, "Value", MatrizdeUtilidades.TipoPrecio);
            // Because the callback is created with this as receiver, the selection is written onto
            // the shared model and this component re-renders.
            builder.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<Concepto>(this, valor => MatrizdeUtilidades.TipoPrecio = valor));
            // ValueExpression identifies the model property for the EditContext, so validation
            // state can be tied to TipoPrecio.
            builder.AddComponentParameter(34, "ValueExpression", (System.Linq.Expressions.Expression<Func<Concepto>>)(() => MatrizdeUtilidades.TipoPrecio));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(35, "\n        ");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "col-sm-12");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "form-group");
            builder.OpenComponent<InputLabel>(40);
            builder.AddComponentParameter(41, "for", "listadodeespecialidades");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(43, "Listado de Especialidades")));
            builder.CloseComponent();
            builder.AddMarkupContent(44, "\n                ");
            builder.OpenComponent<Select2<Concepto>>(45);
            builder.AddComponentParameter(46, "Placeholder", "Seleccionar");
            builder.AddComponentParameter(47, "Id", "simple-listadodeespecialidades");
            builder.AddComponentParameter(48, "Data", ListadoEspecialidad);
            builder.AddComponentParameter(49, "TextExpression", new Func<Concepto, string>(item => item.Valor));
            builder.AddComponentParameter(50, "Value", MatrizdeUtilidades.TipoEspecialidad);
            builder.AddComponentParameter(51, "ValueChanged", EventCallback.Factory.Create<Concepto>(this, valor => MatrizdeUtilidades.TipoEspecialidad = valor));
            // Same as the price drop-down, but bound to TipoEspecialidad so its validation state
            // is tracked separately.
            builder.AddComponentParameter(52, "ValueExpression", (System.Linq.Expressions.Expression<Func<Concepto>>)(() => MatrizdeUtilidades.TipoEspecialidad));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(53, "\n        ");

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "col-sm-12");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "form-group");
            builder.OpenComponent<InputLabel>(58);
            builder.AddComponentParameter(59, "for", "utilidades");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(61, "Porcentaje de Utilidades")));
            builder.CloseComponent();
            builder.AddMarkupContent(62, "\n                ");
            // The numeric field passes no ValueExpression, unlike the drop-downs, so only
            // Value/ValueChanged connect it to Utilidad.
            builder.OpenComponent<CampoNumero<decimal>>(63);
            builder.AddComponentParameter(64, "Id", "utilidades");
            // A step of 0.2m means the input's spinner moves the percentage in 0.2 increments, for
            // example 10 to 10.2.
            builder.AddComponentParameter(65, "Step", 0.2m);
            builder.AddComponentParameter(66, "Value", MatrizdeUtilidades.Utilidad);
            builder.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<decimal>(this, valor => MatrizdeUtilidades.Utilidad = valor));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            // Closes the form-row div opened before the three columns; the open and close calls
            // must stay balanced or the tree is malformed.
            builder.CloseElement();
            builder.AddMarkupContent(68, "\n    ");

            builder.OpenComponent<Divisor>(69);
            builder.CloseComponent();
            builder.AddMarkupContent(70, "\n    ");

            builder.OpenComponent<Boton>(71);
            builder.AddComponentParameter(72, "Class", "btn btn-primary btn-block");
            // A submit-type button, so clicking it goes through EditForm's validation rather than
            // calling the parent directly.
            builder.AddComponentParameter(73, "ButtonType", ButtonType.Submit);
            builder.AddAttribute(74, "ChildContent", (RenderFragment)(contenido => contenido.AddContent(75, "Guardar")));
            builder.CloseComponent();
        }

        protected override async Task OnInitializedAsync()
        {
            // Awaiting here lets the first render happen while the lists load, and a re-render
            // follows once Cargar completes.
            await
                 Cargar();
        }
        private async Task Cargar()
        {
            // Requests run one after the other; each list is assigned only when Error is false,
            // otherwise the property keeps its previous value.
            var responsehttp = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto.ListadoPrecios}");
            if (!responsehttp.Error) { ListadoPrecios = responsehttp.Response; }
            // Reuses the same response variable because both calls return List<Concepto>; the
            // specialties request starts only after the price request finishes.
            responsehttp = await repositorio.Get<List<Concepto>>($"api/Concepto/ListaMatriz/{TipoDeConcepto.ListadoEspecialidad}");
            if (!responsehttp.Error) { ListadoEspecialidad = responsehttp.Response; }       
        }
    }
}
