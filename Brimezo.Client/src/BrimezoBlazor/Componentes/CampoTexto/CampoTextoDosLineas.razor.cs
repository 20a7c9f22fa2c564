/*
 * Renders two CampoTexto<string> inputs bound to one string parameter: Value is split into lines
 * when it arrives, and the lines are joined again whenever either input changes. UltimoValorArmado
 * holds the last value received or raised. OnParametersSet re-splits only when Value differs from
 * it, so the parent echoing back this component's own output leaves the inputs as typed. Both
 * change handlers store their line and then call NotificarCambioAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Brimezo.Client.BrimezoBlazor.Componentes.CampoTexto;

public class CampoTextoDosLineas : ComponentBase
{
    [Parameter] public string? Id { get; set; }
    [Parameter] public string? Value { get; set; }
    [Parameter] public EventCallback<string?> ValueChanged { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public bool ReadOnly { get; set; }

    /// <summary>
    /// For example, Id "nombre" gives "nombre-2"; a blank Id leaves the second input without an id.
    /// </summary>
    private string? SegundoId => !string.IsNullOrWhiteSpace(Id) ? Id + "-2" : null;
    private string? PrimerRenglon;
    private string? SegundoRenglon;
    private string? UltimoValorArmado;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Input.CampoTexto<string>>(0);
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "Placeholder", PlaceholderPrimerRenglon);
        builder.AddAttribute(3, "Disabled", Disabled);
        builder.AddAttribute(4, "ReadOnly", ReadOnly);
        builder.AddAttribute(5, "Value", PrimerRenglon);
        builder.AddAttribute(6, "ValueChanged", EventCallback.Factory.Create<string?>(this, CambioPrimerRenglon));
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\n\n");
        builder.OpenComponent<Input.CampoTexto<string>>(8);
        builder.AddAttribute(9, "id", SegundoId);
        builder.AddAttribute(10, "Class", "mt-1");
        builder.AddAttribute(11, "Placeholder", PlaceholderSegundoRenglon);
        builder.AddAttribute(12, "Disabled", Disabled);
        builder.AddAttribute(13, "ReadOnly", ReadOnly);
        builder.AddAttribute(14, "Value", SegundoRenglon);
        builder.AddAttribute(15, "ValueChanged", EventCallback.Factory.Create<string?>(this, CambioSegundoRenglon));
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Without this check, an echoed value would be re-split: a blank first line with second
        // line "b" is raised as "b", which would then move into the first input and empty the
        // second.
        if (Value == UltimoValorArmado)
            return;

        UltimoValorArmado = Value;
        // Null becomes one empty part, and CRLF and CR are turned into LF so every break splits
        // once.
        var partes = (Value ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        PrimerRenglon = partes[0];
        // "a\nb\nc" gives first line "a" and second line "b c"; only the second line is trimmed
        // here.
        SegundoRenglon = partes.Length > 1 ? string.Join(" ", partes.Skip(1)).Trim() : "";
    }


    private Task CambioPrimerRenglon(string? valor)
    {
        PrimerRenglon = valor;
        return NotificarCambioAsync();
    }

    private Task CambioSegundoRenglon(string? valor)
    {
        SegundoRenglon = valor;
        return NotificarCambioAsync();
    }
    private Task NotificarCambioAsync()
    {
        // Blank lines are dropped, so a blank first line with "x" below raises "x" with no leading
        // break, and two blank lines raise "".
        var partes = new[] { PrimerRenglon, SegundoRenglon }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!.Trim());

        // The value is stored before it is raised so that the echoed parameter matches it in
        // OnParametersSet.
        UltimoValorArmado = string.Join("\n", partes);
        return ValueChanged.InvokeAsync(UltimoValorArmado);
    }

    [Parameter] public string PlaceholderPrimerRenglon { get; set; } = "Primer renglón";
    [Parameter] public string PlaceholderSegundoRenglon { get; set; } = "Segundo renglón (opcional)";
}
