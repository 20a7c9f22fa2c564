/*
 * Loads the account catalog from the server once and indexes it by id and by top ancestor. It then
 * renders it by hand as a header card and a list of rows; which rows show depends on the search
 * text, the active-only switch and which groups are expanded. Initialization fills PorId and
 * RaizPorId before RecalcularConteos runs, because the per-group counts are keyed through
 * RaizPorId. Toggling a row posts the change, copies the server's resulting flag onto every
 * account the server reports as affected, and recounts. Search, filter and expansion state live
 * only in fields, and each user event leads to a re-render that runs Visibles again.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.BrimezoBlazor.Enum;
using Brimezo.Client.Helpers;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;

namespace Brimezo.Client.Pages.cuentas.cuentascontables;

[Authorize(Roles = "admin")]
[Route("/indice-cuentascontables")]
public class Indice_CuentasContables : ComponentBase
{
    [Inject] private NavigationManager navigationManager { get; set; } = null!;
    [Inject] private IMostrarMensaje mostrarMensajes { get; set; } = null!;
    [Inject] private IRepositorio repositorio { get; set; } = null!;

    // Lista plana del catalogo tal como llega del servidor.
    private List<CuentasContables>? Cuentas;

    // Busqueda: cuando tiene texto, aplana y filtra por nombre o numero.
    private string? Busqueda;
    /// <summary>
    /// Bound to the "Solo activas" switch. When true, group headers and inactive accounts are
    /// hidden and expansion state is ignored.
    /// </summary>
    private bool SoloActivas;

    /// <summary>
    /// Built from Cuentas on load, and ToDictionary throws if two accounts share an id. Parents are
    /// found through these lookups, and server results reach rows through them.
    /// </summary>
    private Dictionary<Guid, CuentasContables> PorId = new();   // CuentasContablesId -> cuenta
    /// <summary>
    /// Holds an entry for every loaded account, so the unchecked indexing in RecalcularConteos and
    /// Visibles finds a key. An account with no parent maps to itself.
    /// </summary>
    private Dictionary<Guid, Guid> RaizPorId = new();           // id -> raiz (nivel 1)
    /// <summary>
    /// Only roots with at least one account of level 2 or deeper get an entry, so Totales is never
    /// zero when an entry is found.
    /// </summary>
    private Dictionary<Guid, (int Activas, int Totales)> Conteos = new(); // por raiz, cuentas de nivel 2 en adelante

    // Cuentas desplegadas y cuentas con activacion en curso.
    private readonly HashSet<Guid> Expandidos = new();
    /// <summary>
    /// Holds the ids with an activation request in flight. While an id is present, its row's switch
    /// is disabled and shows a spinner, and Alternar ignores further changes to it.
    /// </summary>
    private readonly HashSet<Guid> Procesando = new();

    /// <summary>
    /// Level 0 rows are group headers, so both totals leave them out; Es_requerido is the flag the
    /// page treats as active.
    /// </summary>
    private int TotalCuentas => Cuentas?.Count(x => x.Nivel >= 1) ?? 0;
    private int TotalActivas => Cuentas?.Count(x => x.Nivel >= 1 && x.Es_requerido) ?? 0;

    /// <summary>
    /// The tree is built by hand, and the renderer diffs frames by sequence number. Each number
    /// must stay fixed to its call site and increase within its method; numbers computed at runtime
    /// would break matching between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Card>(0);
        builder.AddComponentParameter(1, "Class", "card mb-3");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardCabecera>(3);
            tarjeta.AddComponentParameter(4, "Class", "card-header pb-2");
            tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)EncabezadoCatalogo);
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();

        // Until OnInitializedAsync assigns Cuentas, only the header card and a spinner are shown.
        // The early return keeps the list from reading a null Cuentas.
        if (Cuentas == null)
        {
            builder.OpenComponent<BarraProgresivaCircular>(6);
            builder.AddComponentParameter(7, "IsLoading", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenComponent<Card>(8);
        builder.AddComponentParameter(9, "Class", "card");
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(tarjeta =>
        {
            tarjeta.OpenComponent<CardContenido>(11);
            tarjeta.AddComponentParameter(12, "Class", "card-body p-0");
            tarjeta.AddAttribute(13, "ChildContent", (RenderFragment)ListaCuentas);
            tarjeta.CloseComponent();
        }));
        builder.CloseComponent();
    }

    // Titulo, totales, busqueda y controles de despliegue.
    private void EncabezadoCatalogo(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "row align-items-center");

        b.OpenElement(2, "div");
        b.AddAttribute(3, "class", "col");
        b.OpenComponent<Texto>(4);
        b.AddComponentParameter(5, "Typo", Typo.h5);
        b.AddComponentParameter(6, "Class", "mb-0");
        b.AddAttribute(7, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(8);
            t.AddComponentParameter(9, "Icon", "fas fa-book mr-2");
            t.CloseComponent();
            t.AddMarkupContent(10, "Catálogo de cuentas contables");
        }));
        b.CloseComponent();
        b.OpenComponent<Texto>(11);
        b.AddComponentParameter(12, "Typo", Typo.body2);
        b.AddComponentParameter(13, "Class", "text-500 mb-0");
        b.AddAttribute(14, "ChildContent", (RenderFragment)(t =>
        {
            t.AddMarkupContent(15, "\n                    Catálogo SAT (código agrupador). Activa las cuentas que usa tu empresa: son las que aparecen en cuentas bancarias,\n                    reglas de conciliación y pólizas. Con ");
            t.OpenComponent<Icono>(16);
            t.AddComponentParameter(17, "Icon", "fas fa-plus fs--2");
            t.CloseComponent();
            t.AddMarkupContent(18, " agregas sub-cuentas o auxiliares propios.\n                ");
        }));
        b.CloseComponent();
        b.CloseElement();

        b.OpenElement(19, "div");
        b.AddAttribute(20, "class", "col-auto");
        // The badge waits for the catalog, so no "0 de 0" shows while loading.
        if (Cuentas != null)
        {
            b.OpenElement(21, "span");
            b.AddAttribute(22, "class", "badge badge-soft-primary mr-2");
            b.AddContent(23, TotalActivas);
            b.AddContent(24, " de ");
            b.AddContent(25, TotalCuentas);
            b.AddContent(26, " activas");
            b.CloseElement();
        }
        b.OpenComponent<Boton>(27);
        b.AddComponentParameter(28, "Class", "btn btn-falcon-default btn-sm");
        b.AddComponentParameter(29, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(30, "onclick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => navigationManager.NavigateTo("/configuracion-contable")));
        b.AddAttribute(31, "ChildContent", (RenderFragment)(t =>
        {
            t.OpenComponent<Icono>(32);
            t.AddComponentParameter(33, "Icon", "fas fa-cogs mr-1");
            t.CloseComponent();
            t.AddMarkupContent(34, "Contabilidad de órdenes");
        }));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();

        b.OpenElement(35, "div");
        b.AddAttribute(36, "class", "form-row align-items-center mt-2");

        b.OpenElement(37, "div");
        b.AddAttribute(38, "class", "col-sm-4 col-md-3");
        b.OpenElement(39, "input");
        b.AddAttribute(40, "type", "text");
        b.AddAttribute(41, "class", "form-control form-control-sm");
        b.AddAttribute(42, "placeholder", "Buscar cuenta o número...");
        // The value is written back on every oninput event. SetUpdatesAttributeName tells the
        // renderer the browser changes this attribute itself, so typed text is not overwritten
        // between keystrokes. Each keystroke re-renders and filters again.
        b.AddAttribute(43, "value", BindConverter.FormatValue(Busqueda));
        b.AddAttribute(44, "oninput",
            EventCallback.Factory.CreateBinder(this, (string? valor) => Busqueda = valor, Busqueda));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(45, "div");
        b.AddAttribute(46, "class", "col-auto");
        b.OpenElement(47, "div");
        b.AddAttribute(48, "class", "custom-control custom-switch");
        b.OpenElement(49, "input");
        b.AddAttribute(50, "type", "checkbox");
        b.AddAttribute(51, "class", "custom-control-input");
        b.AddAttribute(52, "id", "soloActivas");
        b.AddAttribute(53, "checked", SoloActivas);
        // The checkbox change event carries a bool. The handler only sets the field, and the
        // re-render that follows the event applies the filter.
        b.AddAttribute(54, "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, e => SoloActivas = (bool)e.Value!));
        b.CloseElement();
        b.AddMarkupContent(55, "<label class=\"custom-control-label fs--1\" for=\"soloActivas\">Solo activas</label>");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(56, "div");
        b.AddAttribute(57, "class", "col-auto");
        b.OpenComponent<Boton>(58);
        b.AddComponentParameter(59, "Class", "btn btn-link btn-sm p-0 mr-2");
        b.AddComponentParameter(60, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(61, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExpandirTodo));
        b.AddAttribute(62, "ChildContent", (RenderFragment)(t => t.AddContent(63, "Expandir todo")));
        b.CloseComponent();
        b.OpenComponent<Boton>(64);
        b.AddComponentParameter(65, "Class", "btn btn-link btn-sm p-0");
        b.AddComponentParameter(66, "ButtonType", ButtonType.Button);
        b.AddComponentParameter(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ColapsarTodo));
        b.AddAttribute(68, "ChildContent", (RenderFragment)(t => t.AddContent(69, "Colapsar todo")));
        b.CloseComponent();
        b.CloseElement();

        b.CloseElement();
    }

    // Una fila por cuenta visible; las de nivel 0 son encabezados de grupo.
    private void ListaCuentas(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "list-group list-group-flush fs--1");

        // Visibles returns a lazy sequence, so the filtering actually runs here on every render of
        // the list.
        foreach (var c in Visibles())
        {
            if (c.Nivel == 0)
            {
                b.OpenElement(2, "div");
                b.AddAttribute(3, "class", "list-group-item bg-100 py-1 border-0");
                b.OpenElement(4, "span");
                b.AddAttribute(5, "class", "text-700 text-uppercase fs--2 font-weight-semi-bold");
                b.AddContent(6, Numero(c));
                b.AddContent(7, " \u00A0 ");
                b.AddContent(8, c.Nombre?.Trim());
                b.CloseElement();
                b.CloseElement();
            }
            else
            {
                var ocupada = Procesando.Contains(c.CuentasContablesId);

                b.OpenElement(9, "div");
                b.AddAttribute(10, "class", "list-group-item py-1 d-flex align-items-center");
                // Indents by depth: level 1 gets 0.75rem, level 2 gets 2.5rem and level 3 gets
                // 4.25rem.
                b.AddAttribute(11, "style", $"padding-left:{0.75 + (c.Nivel - 1) * 1.75}rem");

                // Only level 1 rows get a chevron, because Expandidos holds level 1 ids. Deeper
                // rows are shown or hidden by their root's entry.
                if (c.Nivel == 1)
                {
                    b.OpenComponent<Boton>(12);
                    b.AddComponentParameter(13, "Class", "btn btn-link btn-sm p-0 mr-2 text-600");
                    b.AddComponentParameter(14, "ButtonType", ButtonType.Button);
                    b.AddComponentParameter(15, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AlternarExpansion(c)));
                    b.AddAttribute(16, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(17);
                        t.AddComponentParameter(18, "Icon", Expandidos.Contains(c.CuentasContablesId)
                            ? "fas fa-chevron-down fs--2"
                            : "fas fa-chevron-right fs--2");
                        t.CloseComponent();
                    }));
                    b.CloseComponent();
                }

                b.OpenElement(19, "div");
                b.AddAttribute(20, "class", "custom-control custom-switch mr-2");
                b.OpenElement(21, "input");
                b.AddAttribute(22, "type", "checkbox");
                b.AddAttribute(23, "class", "custom-control-input");
                b.AddAttribute(24, "id", "cc-" + c.CuentasContablesId);
                b.AddAttribute(25, "checked", c.Es_requerido);
                b.AddAttribute(26, "disabled", ocupada);
                // Passes the box's new checked state as the target value, rather than the row's
                // current flag.
                b.AddAttribute(27, "onchange",
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => Alternar(c, (bool)e.Value!)));
                b.CloseElement();
                b.OpenElement(28, "label");
                b.AddAttribute(29, "class", "custom-control-label");
                b.AddAttribute(30, "for", "cc-" + c.CuentasContablesId);
                b.CloseElement();
                b.CloseElement();

                b.OpenElement(31, "span");
                b.AddAttribute(32, "class", "text-primary mr-2 text-nowrap");
                b.AddContent(33, Numero(c));
                b.CloseElement();

                b.OpenElement(34, "span");
                // A null value leaves the class attribute out, so only inactive names are dimmed.
                b.AddAttribute(35, "class", c.Es_requerido ? null : "text-500");
                b.AddContent(36, c.Nombre?.Trim());
                b.CloseElement();

                if (c.Nivel == 3)
                    b.AddMarkupContent(37, "<span class=\"badge badge-soft-info ml-2\">auxiliar</span>");

                if (ocupada)
                    b.AddMarkupContent(38, "<span class=\"spinner-border spinner-border-sm text-primary ml-2\" role=\"status\"></span>");

                b.OpenElement(39, "span");
                b.AddAttribute(40, "class", "ml-auto text-nowrap");

                // Group counts appear only on level 1 rows, looked up by the root id computed at
                // load.
                if (c.Nivel == 1 && Conteos.TryGetValue(c.CuentasContablesId, out var conteo) && conteo.Totales > 0)
                {
                    b.OpenElement(41, "span");
                    b.AddAttribute(42, "class", "badge badge-soft-secondary mr-2");
                    b.AddContent(43, conteo.Activas);
                    b.AddContent(44, " / ");
                    b.AddContent(45, conteo.Totales);
                    b.AddContent(46, " activas");
                    b.CloseElement();
                }

                // Children can be added only under active accounts of level 1 or 2. Level 3 rows
                // are the ones badged as auxiliaries and get no add button.
                if (c.Es_requerido && c.Nivel < 3)
                {
                    b.OpenComponent<Boton>(47);
                    b.AddComponentParameter(48, "Class", "btn btn-link btn-sm p-0");
                    b.AddComponentParameter(49, "ButtonType", ButtonType.Button);
                    b.AddComponentParameter(50, "title", c.Nivel == 1 ? "Agregar sub-cuenta" : "Agregar cuenta auxiliar");
                    b.AddComponentParameter(51, "onclick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => AgregarCuenta(c)));
                    b.AddAttribute(52, "ChildContent", (RenderFragment)(t =>
                    {
                        t.OpenComponent<Icono>(53);
                        t.AddComponentParameter(54, "Icon", "fas fa-plus fs--2");
                        t.CloseComponent();
                    }));
                    b.CloseComponent();
                }

                b.CloseElement();
                b.CloseElement();
            }
        }

        b.CloseElement();
    }

    /// <summary>
    /// Runs once, and both paths leave Cuentas non-null so rendering moves past the spinner. On
    /// error the catalog is empty: PorId and RaizPorId stay empty and no rows render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var respuestaHTTP = await repositorio.Get<List<CuentasContables>>("api/CuentasContables/catalogo");

        if (respuestaHTTP.Error)
        {
            var mensajeError = await respuestaHTTP.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError);
            Cuentas = new List<CuentasContables>();
            return;
        }

        Cuentas = respuestaHTTP.Response ?? new List<CuentasContables>();
        PorId = Cuentas.ToDictionary(x => x.CuentasContablesId);

        // Raiz de cada cuenta por el campo sub_id (nivel 1 en su propia cadena).
        RaizPorId = new Dictionary<Guid, Guid>();
        foreach (var cuenta in Cuentas)
        {
            var actual = cuenta;
            // Follows SubId links upward until an account has an empty SubId or its parent is not
            // loaded. The walk stops after at most 10 steps, so a cycle in the links cannot loop
            // forever. Example: an auxiliary points to a sub-account, which points to a level 1
            // account with an empty SubId, so the auxiliary maps to that level 1 account.
            for (var guarda = 0; actual.SubId != Guid.Empty && guarda++ < 10; )
            {
                if (!PorId.TryGetValue(actual.SubId, out var padre)) break;
                actual = padre;
            }

            RaizPorId[cuenta.CuentasContablesId] = actual.CuentasContablesId;
        }

        // The counts are grouped through RaizPorId, so this call must come after the loop above.
        RecalcularConteos();
    }

    // Conteo X / Y por cuenta raiz: cuentas de nivel 2 en adelante
    // (sub-cuentas y auxiliares), activas contra totales.
    private void RecalcularConteos()
    {
        // Groups accounts of level 2 and deeper by their root. Example: a root with three
        // descendants, two of them active, gets (2, 3) and shows "2 / 3 activas".
        Conteos = Cuentas!
            .Where(x => x.Nivel >= 2)
            .GroupBy(x => RaizPorId[x.CuentasContablesId])
            .ToDictionary(g => g.Key, g => (Activas: g.Count(x => x.Es_requerido), Totales: g.Count()));
    }

    // Cuentas que se muestran segun la busqueda y los filtros.
    private IEnumerable<CuentasContables> Visibles()
    {
        // Trimmed so that a term made only of spaces falls through to the tree view.
        var termino = Busqueda?.Trim();

        if (!string.IsNullOrEmpty(termino))
        {
            // Ids de las cuentas que coinciden mas toda su cadena de ancestros,
            // para que las coincidencias profundas muestren su contexto.
            var visibles = new HashSet<Guid>();

            foreach (var cuenta in Cuentas!)
            {
                // Group headers never match on their own; they appear only as ancestors of a
                // matching account. The ancestor walk below uses the same 10-step limit as the
                // root walk at load.
                if (cuenta.Nivel == 0 || !Coincide(cuenta, termino)) continue;

                visibles.Add(cuenta.CuentasContablesId);
                var actual = cuenta.SubId;
                for (var guarda = 0; actual != Guid.Empty && guarda++ < 10; )
                {
                    if (!PorId.TryGetValue(actual, out var padre)) break;

                    visibles.Add(padre.CuentasContablesId);
                    actual = padre.SubId;
                }
            }

            // Keeps catalog order and ignores Expandidos, so matches inside collapsed groups still
            // show. The active-only filter applies after the ancestors are added, so it also drops
            // inactive ancestors of an active match.
            return Cuentas!.Where(c => visibles.Contains(c.CuentasContablesId))
                .Where(c => !SoloActivas || c.Es_requerido);
        }

        // Without a search, headers show only when the active-only switch is off, and with it on
        // every active account shows at any depth. Otherwise level 1 always shows, and deeper
        // accounts show only when their root is in Expandidos.
        return Cuentas!.Where(c =>
        {
            if (c.Nivel == 0) return !SoloActivas;
            if (SoloActivas) return c.Es_requerido;
            if (c.Nivel == 1) return true;

            return Expandidos.Contains(RaizPorId[c.CuentasContablesId]);
        });
    }

    /// <summary>
    /// A name matches anywhere, ignoring case; a number matches only as a prefix of its formatted
    /// text. Numero uses the fixed en-US culture with pattern 0.00##, so 102 shows as "102.00" and
    /// 102.0103 keeps four decimals. The dot separator is therefore the same in every browser
    /// culture. Example: "102.0" matches 102.01 but not 1102.00.
    /// </summary>
    private bool Coincide(CuentasContables c, string termino)
        => (c.Nombre != null && c.Nombre.Contains(termino, StringComparison.OrdinalIgnoreCase))
           || Numero(c).StartsWith(termino, StringComparison.Ordinal);

    // Numero con formato completo para mostrar (sub-cuentas, auxiliares).
    private static string Numero(CuentasContables c)
        => c.Numero.ToString("0.00##", new CultureInfo("en-US"));

    // Abre o cierra las cuentas que cuelgan de una cuenta de nivel 1.
    private void AlternarExpansion(CuentasContables c)
    {
        // Remove returns false when the id was absent, so this single call toggles the state
        // either way.
        if (!Expandidos.Remove(c.CuentasContablesId))
            Expandidos.Add(c.CuentasContablesId);
    }

    /// <summary>
    /// Adds every level 1 id; ids already in the set are left as they are.
    /// </summary>
    private void ExpandirTodo()
    {
        foreach (var cuenta in Cuentas!.Where(x => x.Nivel == 1))
            Expandidos.Add(cuenta.CuentasContablesId);
    }

    private void ColapsarTodo() => Expandidos.Clear();

    private async Task Alternar(CuentasContables cuenta, bool activa)
    {
        // Returns early while a request for this account is running, so repeated changes cannot
        // send overlapping posts.
        if (Procesando.Contains(cuenta.CuentasContablesId)) return;
        // The id is added before the await, so the re-render after the handler's synchronous part
        // already shows the spinner and the disabled switch.
        Procesando.Add(cuenta.CuentasContablesId);

        var respuesta = await repositorio.Post<ActivacionCuentaContableDTO, ActivacionCuentaContableResultadoDTO>(
            "api/CuentasContables/activacion",
            new ActivacionCuentaContableDTO { CuentasContablesId = cuenta.CuentasContablesId, Activa = activa });

        // On error the local flags stay unchanged and only the server's message is shown.
        if (respuesta.Error)
        {
            var mensajeError = await respuesta.GetBody();
            await mostrarMensajes.MostrarMensajeError(mensajeError);
        }
        else
        {
            // Reflejar en la fila exactamente lo que quedo en la base.
            foreach (var id in respuesta.Response!.CuentasAfectadas)
                if (PorId.TryGetValue(id, out var afectada))
                    afectada.Es_requerido = respuesta.Response.Activa;

            // Every id the server reports got the single Activa value it returned, so one toggle
            // can change several rows; ids not in PorId were skipped. The counts are rebuilt
            // afterwards so the group badges match.
            RecalcularConteos();
        }

        // Runs on both paths and re-enables the switch. The re-render after the task completes
        // removes the spinner.
        Procesando.Remove(cuenta.CuentasContablesId);
    }

    /// <summary>
    /// Navigates with the parent's id and level as route segments. The button that calls this
    /// appears only on active accounts of level 1 or 2.
    /// </summary>
    private void AgregarCuenta(CuentasContables cuenta)
        => navigationManager.NavigateTo($"/crear-cuentascontables/{cuenta.CuentasContablesId}/{cuenta.Nivel}");
}
