/*
 * Switches between a loading visual and normal content based on IsLoading. While loading, it
 * renders LoadingTemplate if one is given, otherwise a spinner div plus LoadingText; when not
 * loading, it renders ChildContent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Brimezo.Client.BrimezoBlazor.Base;
using Brimezo.Client.BrimezoBlazor.Utilities;

namespace Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
public class BarraProgresivaCircular : ProComponentBase
{

    /// <summary>
    /// The spinner always carries spinner-border, with the caller's Class appended.
    /// </summary>
    protected string Classname =>
    new CssBuilder("spinner-border")
        .AddClass(Class)
        .Build();

    /// <summary>
    /// Controls if the loading visual is displayed.
    /// Typically used in combination with for example an API call, this will control if the visual for it is showing.
    /// If LoadingTemplate is defined this template will be invoked when IsLoading is true. If no LoadingTemplate has been defined
    /// a default spinner implementation will be used for the visual representation.
    /// </summary>
    [Parameter]
    public bool IsLoading { get; set; }

    /// <summary>
    /// A custom render fragment that will be shown when IsLoading is True.
    /// If IsLoading is TRUE and LoadingTemplate has not been defined a default progress spinner will be shown.
    /// </summary>
    [Parameter]
    public RenderFragment LoadingTemplate { get; set; }

    /// <summary>
    /// Text shown beside the default spinner; it is not used when LoadingTemplate is set or
    /// IsLoading is false.
    /// </summary>
    [Parameter]
    public string LoadingText { get; set; } = "Cargando...";

    /// <summary>
    /// The content displayed when IsLoading is false.
    /// </summary>
    [Parameter]
    public RenderFragment ChildContent { get; set; }

    #region [ RenderTree ]
    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Checked on every render, so when the parent flips IsLoading the visuals swap on the next
        // render.
        if (IsLoading)
        {
            if (LoadingTemplate != null)
            {
                // User defined loading template.
                __builder.AddContent(0, LoadingTemplate);
            }
            else
            {
                // The spinner div has no content and gets its look from its classes; the text span
                // after it is aligned to super so it sits beside the spinner.
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", Classname);
                __builder.CloseElement();
                __builder.AddMarkupContent(3, "\n        ");
                __builder.OpenElement(4, "span");
                __builder.AddAttribute(5, "style", "display: inline-block; vertical-align: super");
                __builder.AddContent(6, LoadingText);
                __builder.CloseElement();
            }
        }
        else
        {
            // Child content or nothing is displayed when IsLoading is false.
            __builder.AddContent(7, this.ChildContent);
        }
    }
    #endregion
}
