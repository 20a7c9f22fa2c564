/*
 * Builds the deposits table of the bank reconciliation page by hand with RenderTreeBuilder instead
 * of markup. RenderTablaDepositos walks Depositos and, for each row, reads that row's suggestion
 * from Sugerencias and its busy flag from Procesando. It then hands them to RenderSugerencia for
 * the status or suggestion cell and to RenderAcciones for the buttons. AgregarBoton and
 * AgregarIcono emit the shared Boton and Icono components and use a block of sequence numbers
 * counted from the one they are given. The buttons' callbacks target this component, so a click
 * runs the page's handler for that row.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.Conciliacion;

namespace Brimezo.Client.Pages.bancos;

public partial class ConciliacionBancaria
{
    /// <summary>
    /// Emits the whole table wrapper, one row per deposit and a single placeholder row when there
    /// are none. The sequence numbers are fixed literals, so Blazor's diff can match each loop row
    /// against the same frames on every render.
    /// </summary>
    private void RenderTablaDepositos(RenderTreeBuilder builder)
    {
        builder.OpenElement(333, "div");
        builder.AddAttribute(334, "class", "table-responsive");
        builder.OpenElement(335, "table");
        builder.AddAttribute(336, "class", "table table-sm table-striped fs--1 mb-0");
        builder.AddMarkupContent(337, "<thead class=\"bg-200 text-900\"><tr>"
            + "<th class=\"text-nowrap\">Fecha</th>"
            + "<th class=\"text-right\">Depósito</th>"
            + "<th>Origen</th>"
            + "<th style=\"min-width: 280px\">Sugerencia</th>"
            + "<th class=\"text-right\" style=\"min-width: 260px\">Acciones</th>"
            + "</tr></thead>");
        builder.OpenElement(338, "tbody");

        foreach (var m in Depositos)
        {
            // A deposit without an entry in Sugerencias gets a null suggestion, which the cell and
            // action renderers treat as "no suggestion".
            var sug = Sugerencias.TryGetValue(m.MovimientoBancarioId, out var s) ? s : null;
            // While the movement's id is in Procesando, RenderAcciones shows a spinner in place of
            // every button for that row.
            var procesando = Procesando.Contains(m.MovimientoBancarioId);

            builder.OpenElement(339, "tr");

            builder.OpenElement(340, "td");
            builder.AddAttribute(341, "class", "text-nowrap align-middle");
            // The month is an abbreviation from the current culture; a deposit on 5 March prints
            // as "05/Mar" under an English culture.
            builder.AddContent(342, m.Fecha.ToString("dd/MMM"));
            builder.OpenElement(344, "div");
            builder.AddAttribute(345, "class", "text-500");
            builder.AddContent(346, "mov ");
            builder.AddContent(347, m.NumeroMovimiento);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(349, "td");
            builder.AddAttribute(350, "class", "text-right align-middle font-weight-semi-bold text-nowrap");
            builder.AddContent(351, Money(m.Deposito));
            builder.CloseElement();

            builder.OpenElement(353, "td");
            builder.AddAttribute(354, "class", "align-middle");
            builder.OpenElement(355, "div");
            // The full concept is always kept in the tooltip, because the visible text below may
            // be a detected name or a shortened concept.
            builder.AddAttribute(356, "title", m.Concepto);
            // A blank or whitespace-only detected name falls back to the concept cut by Truncar to
            // 45.
            builder.AddContent(357, string.IsNullOrWhiteSpace(m.NombreDetectado) ? Truncar(m.Concepto, 45) : m.NombreDetectado);
            builder.CloseElement();
            builder.OpenElement(359, "div");
            builder.AddContent(360, SenalesChips(m));
            builder.CloseElement();
            builder.CloseElement();

            RenderSugerencia(builder, m, sug);
            RenderAcciones(builder, m, sug, procesando);

            builder.CloseElement();
        }

        // The empty-state row is added after the loop, so it appears only when the loop produced
        // no rows; colspan 5 spans the five header columns.
        if (!Depositos.Any())
        {
            builder.OpenElement(454, "tr");
            builder.OpenElement(455, "td");
            builder.AddAttribute(456, "colspan", "5");
            builder.AddAttribute(457, "class", "text-center text-500 py-4");
            builder.AddMarkupContent(458, "No hay depósitos ");
            // A null content adds no text, so the message names pending deposits only when
            // SoloPendientes is on.
            builder.AddContent(459, SoloPendientes ? "pendientes" : null);
            builder.AddMarkupContent(460, " en esta importación");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Closes tbody, table and the responsive div, in the reverse order they were opened.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Chooses the cell content by priority: a system match, then ignored, then in review, and only
    /// in any other state the suggestion. A reconciled movement therefore never shows a stale
    /// suggestion.
    /// </summary>
    private void RenderSugerencia(RenderTreeBuilder builder, MovimientoBancarioDTO m, SugerenciaConciliacionDTO? sug)
    {
        builder.OpenElement(362, "td");
        builder.AddAttribute(363, "class", "align-middle");

        if (m.Estado == EstadoMovimientoBancario.Conciliado)
        {
            builder.OpenElement(364, "span");
            builder.AddAttribute(365, "class", "badge badge-soft-success");
            AgregarIcono(builder, 366, "fas fa-check mr-1");
            builder.AddContent(368, "Conciliado con pago ");
            builder.AddContent(369, m.FolioPago);
            builder.CloseElement();
            // The extra badge marks that the linked payment is already stamped.
            if (m.PagoTimbrado)
            {
                builder.AddMarkupContent(370, "<span class=\"badge badge-soft-info ml-1\">REP timbrado</span>");
            }
        }
        else if (m.Estado == EstadoMovimientoBancario.Ignorado)
        {
            builder.OpenElement(371, "span");
            builder.AddAttribute(372, "class", "badge badge-soft-secondary");
            builder.AddContent(373, "Ignorado: ");
            builder.AddContent(374, m.MotivoIgnorado);
            builder.CloseElement();
        }
        else if (m.Estado == EstadoMovimientoBancario.Clasificado)
        {
            builder.OpenElement(375, "span");
            builder.AddAttribute(376, "class", "badge badge-soft-info");
            AgregarIcono(builder, 377, "fas fa-book mr-1");
            // When no account name is set, "Clasificado" is shown instead.
            builder.AddContent(379, m.CuentaContableNombre ?? "Clasificado");
            builder.CloseElement();
            if (m.PolizaNumero.HasValue)
            {
                builder.OpenElement(380, "span");
                builder.AddAttribute(381, "class", "badge badge-soft-success ml-1");
                AgregarIcono(builder, 382, "fas fa-balance-scale mr-1");
                builder.AddMarkupContent(384, "Póliza ");
                builder.AddContent(385, m.PolizaNumero);
                builder.CloseElement();
            }
        }
        else if (sug != null)
        {
            builder.OpenElement(386, "div");
            builder.AddContent(387, ConfianzaBadge(sug));
            builder.AddMarkupContent(388, " ");
            builder.OpenElement(389, "span");
            builder.AddContent(390, sug.Motivo);
            builder.CloseElement();
            builder.CloseElement();

            // Only a multi-payment suggestion with at least one document lists its documents, each
            // with the amount the suggestion assigns to it.
            if (sug.Tipo == TipoSugerenciaConciliacion.CrearPago && sug.Documentos.Any())
            {
                builder.OpenElement(391, "div");
                builder.AddAttribute(392, "class", "text-600 mt-1");
                foreach (var d in sug.Documentos)
                {
                    builder.OpenElement(393, "div");
                    builder.AddMarkupContent(394, "• ");
                    builder.AddContent(395, DescribirDoc(d));
                    builder.AddMarkupContent(396, " → ");
                    builder.AddContent(397, Money(d.ImporteAsignado));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Only a movement in SinConfirmar is actionable. It gets at most one primary button, chosen by
    /// the suggestion type, followed by the manual-assign and ignore buttons. Every other state
    /// offers only a button that reopens it.
    /// </summary>
    private void RenderAcciones(RenderTreeBuilder builder, MovimientoBancarioDTO m, SugerenciaConciliacionDTO? sug, bool procesando)
    {
        builder.OpenElement(399, "td");
        builder.AddAttribute(400, "class", "text-right align-middle text-nowrap");

        if (procesando)
        {
            builder.AddMarkupContent(401, "<span class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></span>");
        }
        else if (m.Estado == EstadoMovimientoBancario.Pendiente)
        {
            // The null-conditional makes a missing suggestion fall through all three branches,
            // leaving just the manual and ignore buttons.
            if (sug?.Tipo == TipoSugerenciaConciliacion.Clasificar)
            {
                AgregarBoton(builder, 402, "btn btn-info btn-sm mr-1",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => AplicarReglas(m.MovimientoBancarioId)),
                    "Aplicar la regla de clasificación", "fas fa-book mr-1", "Clasificar");
            }
            else if (sug?.Tipo == TipoSugerenciaConciliacion.ConfirmarPagoExistente && sug.PagoId.HasValue)
            {
                // The branch condition guarantees sug and PagoId are set, so the lambda's
                // PagoId.Value holds the suggested payment id.
                AgregarBoton(builder, 411, "btn btn-success btn-sm mr-1",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ConciliarConPago(m, sug.PagoId.Value)),
                    "Confirmar el pago existente contra este depósito", "fas fa-link mr-1", "Conciliar");
            }
            else if (sug?.Tipo == TipoSugerenciaConciliacion.CrearPago
                     && sug.ClienteId.HasValue
                     && sug.Documentos.Any(d => d.ImporteAsignado > 0m))
            {
                AgregarBoton(builder, 420, "btn btn-primary btn-sm mr-1",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => CrearPagoDesdeSugerencia(m, sug)),
                    "Crear el pago con los documentos sugeridos y conciliar", "fas fa-plus mr-1", "Crear pago");
            }

            // The lambda captures this iteration's m and sug, so each row's button acts on its own
            // movement even though all rows share the sequence numbers.
            AgregarBoton(builder, 429, "btn btn-falcon-default btn-sm mr-1",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => modalAsignarOpenClick(sug, m)),
                "Elegir cliente y documentos manualmente", "fas fa-hand-pointer");
            builder.AddMarkupContent(437, " ");
            AgregarBoton(builder, 438, "btn btn-falcon-default btn-sm",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => AbrirIgnorar(m)),
                "Ignorar este movimiento", "fas fa-ban");
        }
        else
        {
            AgregarBoton(builder, 446, "btn btn-falcon-default btn-sm",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Reabrir(m)),
                "Regresar a pendiente", "fas fa-undo");
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Uses two sequence numbers, secuencia for the component and secuencia + 1 for its Icon
    /// parameter, so callers step by two.
    /// </summary>
    private static void AgregarIcono(RenderTreeBuilder builder, int secuencia, string icono)
    {
        builder.OpenComponent<Icono>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Icon", icono);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence numbers secuencia through secuencia + 8: five parameters, the icon at +6 and
    /// +7, and the text at +8. The callers space their buttons nine apart for this reason.
    /// </summary>
    private static void AgregarBoton(RenderTreeBuilder builder, int secuencia, string clase,
        EventCallback<MouseEventArgs> onclick, string titulo, string icono, string? texto = null)
    {
        builder.OpenComponent<Boton>(secuencia);
        builder.AddComponentParameter(secuencia + 1, "Class", clase);
        builder.AddComponentParameter(secuencia + 2, "ButtonType", ButtonType.Button);
        builder.AddComponentParameter(secuencia + 3, "onclick", onclick);
        builder.AddComponentParameter(secuencia + 4, "title", titulo);
        // The button body is a fragment built at render time. With texto left null the button
        // shows only its icon and relies on the title for its meaning.
        builder.AddComponentParameter(secuencia + 5, "ChildContent", (RenderFragment)(contenido =>
        {
            AgregarIcono(contenido, secuencia + 6, icono);
            if (texto != null)
            {
                contenido.AddContent(secuencia + 8, texto);
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Pairs a pending document with whether it is included and the amount to apply to it.
    /// Documento starts as null! and must be assigned before it is read.
    /// </summary>
    private class DocumentoAsignable
    {
        public DocumentoPendientePagoDTO Documento { get; set; } = null!;
        public bool Incluir { get; set; }
        public decimal Importe { get; set; }
    }
}
