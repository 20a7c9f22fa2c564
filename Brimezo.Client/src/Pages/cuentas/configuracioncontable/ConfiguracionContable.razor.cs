/*
 * Renders an admin page that maps accounting roles to ledger accounts, turns automatic order
 * posting on and off, and, while posting is on, runs historical posting and a balance check.
 * OnInitializedAsync loads the account catalog and then the configuration; BuildRenderTree draws
 * from those fields. Until both are loaded it shows a spinner. Picking an account in an editable
 * row calls Asignar, which saves that one role at once. Activar and Desactivar post a toggle and
 * then reload the configuration. SincronizarHistorico pages through orders and then payments with
 * CorrerLote, and EjecutarVerificador fetches only the orders whose calculated and ledger balances
 * differ.
 */
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NEvaldas.Blazor.Select2;
using Brimezo.Client.Helpers;
using Brimezo.Client.BrimezoBlazor.Componentes.BarraProgresiva;
using Brimezo.Client.BrimezoBlazor.Componentes.Boton;
using Brimezo.Client.BrimezoBlazor.Componentes.Card;
using Brimezo.Client.BrimezoBlazor.Componentes.Icono;
using Brimezo.Client.BrimezoBlazor.Componentes.Tipografia;
using Brimezo.Client.Repositorios;
using Brimezo.Shared.DTOs;
using Brimezo.Shared.Models.CuentasparaBancos;

using Brimezo.Client.BrimezoBlazor.Enum;

namespace Brimezo.Client.Pages.cuentas.configuracioncontable
{
    /// <summary>
    /// Only users in the admin role can open this route, and it is served at a fixed path with no
    /// route parameters.
    /// </summary>
    [Authorize(Roles = "admin")]
    [Route("/configuracion-contable")]
    public class ConfiguracionContable : ComponentBase
    {
        /// <summary>
        /// Handles the GET and POST calls to the accounting endpoints and returns responses that
        /// carry an Error flag and a readable body.
        /// </summary>
        [Inject] private IRepositorio repositorio { get; set; }
        /// <summary>
        /// Shows the error and success messages. Every failed call below passes the response body
        /// here instead of throwing.
        /// </summary>
        [Inject] private IMostrarMensaje mostrarMensajes { get; set; }
        [Inject] private NavigationManager navigationManager { get; set; }

        /// <summary>
        /// Stays null until the first successful load. While it is null the page shows only the
        /// header and a spinner. It is replaced wholesale on every reload.
        /// </summary>
        private ContabilidadConfigDTO? Config;
        /// <summary>
        /// Filled exactly once, in OnInitializedAsync, before CargarConfig runs. It is never null
        /// after a failed fetch, because an empty list is used in that case.
        /// </summary>
        private List<CuentasContables>? ListaCuentasContables;
        /// <summary>
        /// Holds the value each editable picker is bound to, keyed by role key. Null means no
        /// account is chosen. Rendering reads it with the indexer, so every key in
        /// Config.Asignaciones must have an entry. CargarConfig creates those entries.
        /// </summary>
        private Dictionary<string, CuentasContables?> Seleccion = new();
        /// <summary>
        /// Set while an activate or deactivate request is running. Both toggle buttons read it to
        /// disable themselves, so a second click cannot send a duplicate request.
        /// </summary>
        private bool Procesando;
        private bool Sincronizando;
        /// <summary>
        /// Shows the current batch progress line, for example "Órdenes: 200 / 450". Null or empty
        /// hides the progress area unless there are errors to show.
        /// </summary>
        private string? ProgresoSincronizacion;
        /// <summary>
        /// Collects both HTTP failures and the per-item errors that the server reports in each
        /// batch. It is cleared at the start of each sync run.
        /// </summary>
        private List<string> ErroresSincronizacion = new();
        private bool Verificando;
        /// <summary>
        /// Holds the last verifier result. Null hides the results area, and a later run replaces
        /// the result.
        /// </summary>
        private VerificadorResultadoDTO? Verificador;

        /// <summary>
        /// Builds the page by hand with RenderTreeBuilder. Each sequence number marks a fixed
        /// source position that the renderer uses to compare one render with the next. New calls
        /// therefore need unused numbers, and a loop body reuses its own numbers on every pass.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Card>(0);
            builder.AddComponentParameter(1, "Class", "card mb-3");
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardCabecera>(3);
                tarjeta.AddComponentParameter(4, "Class", "card-header pb-2");
                tarjeta.AddAttribute(5, "ChildContent", (RenderFragment)(cabecera =>
                {
                    cabecera.OpenElement(6, "div");
                    cabecera.AddAttribute(7, "class", "row align-items-center");
                    cabecera.OpenElement(8, "div");
                    cabecera.AddAttribute(9, "class", "col");
                    cabecera.OpenComponent<Texto>(10);
                    cabecera.AddComponentParameter(11, "Typo", Typo.h5);
                    cabecera.AddComponentParameter(12, "Class", "mb-0");
                    cabecera.AddAttribute(13, "ChildContent", (RenderFragment)(texto =>
                    {
                        texto.OpenComponent<Icono>(14);
                        texto.AddComponentParameter(15, "Icon", "fas fa-balance-scale mr-2");
                        texto.CloseComponent();
                        texto.AddMarkupContent(16, "Contabilidad de órdenes");
                    }));
                    cabecera.CloseComponent();
                    cabecera.AddMarkupContent(17, "\n                ");
                    cabecera.OpenComponent<Texto>(18);
                    cabecera.AddComponentParameter(19, "Typo", Typo.body2);
                    cabecera.AddComponentParameter(20, "Class", "text-500 mb-0");
                    cabecera.AddAttribute(21, "ChildContent", (RenderFragment)(texto =>
                    {
                        texto.AddMarkupContent(22, "\n                    Define qué cuenta del catálogo juega cada rol. Al activar, cada orden aceptada, factura y cobro\n                    generará sus pólizas automáticamente y el adeudo por orden vivirá en el libro mayor.\n                ");
                    }));
                    cabecera.CloseComponent();
                    cabecera.CloseElement();
                    cabecera.AddMarkupContent(23, "\n            ");
                    cabecera.OpenElement(24, "div");
                    cabecera.AddAttribute(25, "class", "col-auto");
                    // Only the status badge and the matching toggle button depend on the
                    // configuration. The title and description render even before loading
                    // finishes.
                    if (Config != null)
                    {
                        if (Config.ContabilidadOrdenesActiva)
                        {
                            cabecera.OpenElement(26, "span");
                            cabecera.AddAttribute(27, "class", "badge badge-soft-success mr-2");
                            cabecera.OpenComponent<Icono>(28);
                            cabecera.AddComponentParameter(29, "Icon", "fas fa-check mr-1");
                            cabecera.CloseComponent();
                            cabecera.AddContent(30, "Activa");
                            cabecera.CloseElement();
                            cabecera.AddMarkupContent(31, "\n                        ");
                            cabecera.OpenComponent<Boton>(32);
                            cabecera.AddComponentParameter(33, "Class", "btn btn-falcon-default btn-sm");
                            cabecera.AddComponentParameter(34, "ButtonType", ButtonType.Button);
                            // Both the Activar and Desactivar handlers are async. A Blazor event
                            // callback re-renders after the first await yields and again when the
                            // handler finishes, so the button shows as disabled while the request
                            // is in flight.
                            cabecera.AddComponentParameter(35, "Disabled", Procesando);
                            cabecera.AddComponentParameter(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Desactivar));
                            cabecera.AddAttribute(37, "ChildContent", (RenderFragment)(boton =>
                            {
                                boton.AddContent(38, "Desactivar");
                            }));
                            cabecera.CloseComponent();
                        }
                        else
                        {
                            cabecera.AddMarkupContent(39, "<span class=\"badge badge-soft-secondary mr-2\">Inactiva</span>\n                        ");
                            cabecera.OpenComponent<Boton>(40);
                            cabecera.AddComponentParameter(41, "Class", "btn btn-falcon-primary btn-sm");
                            cabecera.AddComponentParameter(42, "ButtonType", ButtonType.Button);
                            cabecera.AddComponentParameter(43, "Disabled", Procesando);
                            cabecera.AddComponentParameter(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Activar));
                            cabecera.AddAttribute(45, "ChildContent", (RenderFragment)(boton =>
                            {
                                boton.OpenComponent<Icono>(46);
                                boton.AddComponentParameter(47, "Icon", "fas fa-power-off mr-1");
                                boton.CloseComponent();
                                boton.AddContent(48, "Activar");
                            }));
                            cabecera.CloseComponent();
                        }
                    }
                    cabecera.CloseElement();
                    cabecera.CloseElement();
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // Both the configuration and the catalog must be present before the table is built.
            // CargarConfig sets Config only after the catalog exists, and a failed config load
            // keeps the spinner visible.
            if (Config == null || ListaCuentasContables == null)
            {
                builder.OpenComponent<BarraProgresivaCircular>(49);
                builder.AddComponentParameter(50, "IsLoading", true);
                builder.CloseComponent();
                return;
            }

            builder.OpenComponent<Card>(51);
            builder.AddComponentParameter(52, "Class", "card");
            builder.AddAttribute(53, "ChildContent", (RenderFragment)(tarjeta =>
            {
                tarjeta.OpenComponent<CardContenido>(54);
                tarjeta.AddComponentParameter(55, "Class", "card-body");
                tarjeta.AddAttribute(56, "ChildContent", (RenderFragment)(contenido =>
                {
                    // While posting is active the roles are shown read-only. No picker is
                    // rendered, so Asignar cannot be reached from the page until posting is turned
                    // off.
                    if (Config.ContabilidadOrdenesActiva)
                    {
                        contenido.AddMarkupContent(57, "<div class=\"alert alert-info fs--1 py-2\">\n                    Las asignaciones están bloqueadas mientras la contabilidad está activa: cambiarlas movería el\n                    significado de las pólizas ya generadas. Desactiva para editar.\n                </div>");
                    }
                    contenido.OpenElement(58, "div");
                    contenido.AddAttribute(59, "class", "table-responsive");
                    contenido.OpenElement(60, "table");
                    contenido.AddAttribute(61, "class", "table table-sm fs--1 mb-0");
                    contenido.AddMarkupContent(62, "<thead class=\"bg-200 text-900\"><tr><th style=\"min-width: 16rem;\">Rol contable</th>\n                            <th style=\"min-width: 20rem;\">Cuenta asignada</th>\n                            <th></th></tr></thead>\n                    ");
                    contenido.OpenElement(63, "tbody");
                    // Emits one row per role in the order the server returns them. The row markup
                    // reuses the same sequence numbers on every pass.
                    foreach (var asignacion in Config.Asignaciones)
                    {
                        // The local copy is captured by the picker's binding and change lambdas,
                        // so each row saves to its own role key.
                        var llave = asignacion.Llave;
                        contenido.OpenElement(64, "tr");
                        contenido.OpenElement(65, "td");
                        contenido.AddAttribute(66, "class", "align-middle");
                        contenido.OpenElement(67, "span");
                        contenido.AddAttribute(68, "class", "font-weight-semi-bold");
                        // Etiqueta and Descripcion fall back to the raw key and to an empty text,
                        // so roles the switch does not know still render.
                        contenido.AddContent(69, Etiqueta(llave));
                        contenido.CloseElement();
                        if (asignacion.Requerida)
                        {
                            contenido.AddMarkupContent(70, "<span class=\"badge badge-soft-warning ml-2 fs--2\">requerida</span>");
                        }
                        contenido.OpenElement(71, "div");
                        contenido.AddAttribute(72, "class", "text-500 fs--2");
                        contenido.AddContent(73, Descripcion(llave));
                        contenido.CloseElement();
                        contenido.CloseElement();
                        contenido.AddMarkupContent(74, "\n                                ");
                        contenido.OpenElement(75, "td");
                        contenido.AddAttribute(76, "class", "align-middle");
                        if (Config.ContabilidadOrdenesActiva)
                        {
                            // Whether the row counts as assigned depends on the saved account id,
                            // not on whether the account is still found in the catalog.
                            if (asignacion.CuentasContablesId.HasValue)
                            {
                                contenido.OpenElement(77, "span");
                                // The locked view formats the number with FormatearNumero, while
                                // the editable picker uses the default ToString. The same account
                                // can therefore show a different number of decimals in the two
                                // views.
                                contenido.AddContent(78, FormatearNumero(asignacion.Numero));
                                contenido.AddMarkupContent(79, " — ");
                                contenido.AddContent(80, asignacion.Nombre);
                                contenido.CloseElement();
                            }
                            else
                            {
                                contenido.AddMarkupContent(81, "<span class=\"text-500\">Sin asignar</span>");
                            }
                        }
                        else
                        {
                            contenido.OpenComponent<Select2<CuentasContables>>(82);
                            contenido.AddComponentParameter(83, "Placeholder", "Buscar cuenta contable");
                            contenido.AddComponentParameter(84, "Id", "cuenta-rol-" + llave);
                            // The full catalog is passed to every picker. If the catalog fetch
                            // failed, this list is empty and the pickers have nothing to offer.
                            contenido.AddComponentParameter(85, "Data", ListaCuentasContables);
                            contenido.AddComponentParameter(86, "TextExpression", new Func<CuentasContables, string>(item => item.Numero.ToString() + " — " + item.Nombre));
                            // Seleccion[llave] is read through the indexer. A role that is missing
                            // from the dictionary would throw while rendering, which is why
                            // CargarConfig fills an entry for every assignment.
                            contenido.AddComponentParameter(87, "ValueExpression", (Expression<Func<CuentasContables>>)(() => Seleccion[llave]));
                            contenido.AddComponentParameter(88, "Value", Seleccion[llave]);
                            // Each selection goes straight to Asignar, which saves it on the
                            // server. The page has no separate save button.
                            contenido.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<CuentasContables>(this, new Func<CuentasContables, Task>(item => Asignar(llave, item))));
                            contenido.CloseComponent();
                        }
                        contenido.CloseElement();
                        contenido.AddMarkupContent(90, "\n                                ");
                        contenido.OpenElement(91, "td");
                        contenido.AddAttribute(92, "class", "align-middle text-right");
                        // The check mark reflects what was saved. Asignar updates the assignment
                        // row only after a successful post, so the mark does not appear when a
                        // save fails.
                        if (asignacion.CuentasContablesId.HasValue)
                        {
                            contenido.OpenComponent<Icono>(93);
                            contenido.AddComponentParameter(94, "Icon", "fas fa-check text-success");
                            contenido.CloseComponent();
                        }
                        contenido.CloseElement();
                        contenido.CloseElement();
                    }
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.CloseElement();
                    contenido.AddMarkupContent(95, "\n            ");
                    contenido.AddMarkupContent(96, "<div class=\"text-500 fs--2 mt-3\">\n                Al activar se validan las cuentas y se siembran los folios de póliza (Conceptos). Las cuentas se\n                administran en el <a href=\"/indice-cuentascontables\">catálogo de cuentas contables</a>.\n            </div>");
                }));
                tarjeta.CloseComponent();
            }));
            builder.CloseComponent();

            // The history sync and verifier cards exist only while posting is active, which keeps
            // both actions hidden until activation succeeds.
            if (Config.ContabilidadOrdenesActiva)
            {
                builder.OpenComponent<Card>(97);
                builder.AddComponentParameter(98, "Class", "card mt-3");
                builder.AddAttribute(99, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(100);
                    tarjeta.AddComponentParameter(101, "Class", "card-header pb-2");
                    tarjeta.AddAttribute(102, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(103, "div");
                        cabecera.AddAttribute(104, "class", "row align-items-center");
                        cabecera.OpenElement(105, "div");
                        cabecera.AddAttribute(106, "class", "col");
                        cabecera.OpenComponent<Texto>(107);
                        cabecera.AddComponentParameter(108, "Typo", Typo.h6);
                        cabecera.AddComponentParameter(109, "Class", "mb-0");
                        cabecera.AddAttribute(110, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.OpenComponent<Icono>(111);
                            texto.AddComponentParameter(112, "Icon", "fas fa-history mr-2");
                            texto.CloseComponent();
                            texto.AddMarkupContent(113, "Sincronización histórica");
                        }));
                        cabecera.CloseComponent();
                        cabecera.AddMarkupContent(114, "\n                        ");
                        cabecera.OpenComponent<Texto>(115);
                        cabecera.AddComponentParameter(116, "Typo", Typo.body2);
                        cabecera.AddComponentParameter(117, "Class", "text-500 mb-0");
                        cabecera.AddAttribute(118, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.AddMarkupContent(119, "\n                            Genera las pólizas de toda la historia (órdenes aceptadas y cobros) con sus fechas reales.\n                            Idempotente: repetirla no duplica nada.\n                        ");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.AddMarkupContent(120, "\n                    ");
                        cabecera.OpenElement(121, "div");
                        cabecera.AddAttribute(122, "class", "col-auto");
                        cabecera.OpenComponent<Boton>(123);
                        cabecera.AddComponentParameter(124, "Class", "btn btn-falcon-primary btn-sm");
                        cabecera.AddComponentParameter(125, "ButtonType", ButtonType.Button);
                        // The button is disabled for the whole run, including all the batch loops,
                        // because SincronizarHistorico clears Sincronizando in a finally block.
                        cabecera.AddComponentParameter(126, "Disabled", Sincronizando);
                        cabecera.AddComponentParameter(127, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SincronizarHistorico));
                        cabecera.AddAttribute(128, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Icono>(129);
                            boton.AddComponentParameter(130, "Icon", "fas fa-sync mr-1");
                            boton.CloseComponent();
                            boton.AddContent(131, Sincronizando ? "Sincronizando..." : "Sincronizar histórico");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                    // The body appears once a sync has started, or when errors remain from an
                    // earlier run. Before the first sync the card shows only its header.
                    if (!string.IsNullOrEmpty(ProgresoSincronizacion) || ErroresSincronizacion.Count > 0)
                    {
                        tarjeta.OpenComponent<CardContenido>(132);
                        tarjeta.AddComponentParameter(133, "Class", "card-body pt-2");
                        tarjeta.AddAttribute(134, "ChildContent", (RenderFragment)(contenido =>
                        {
                            contenido.OpenElement(135, "div");
                            contenido.AddAttribute(136, "class", "fs--1");
                            contenido.AddContent(137, ProgresoSincronizacion);
                            contenido.CloseElement();
                            if (ErroresSincronizacion.Count > 0)
                            {
                                contenido.OpenElement(138, "div");
                                contenido.AddAttribute(139, "class", "alert alert-warning fs--2 mt-2 mb-0");
                                // At most ten errors are listed. With 23 errors, ten are shown,
                                // followed by a line reading "… y 13 más".
                                foreach (var error in ErroresSincronizacion.Take(10))
                                {
                                    contenido.OpenElement(140, "div");
                                    contenido.AddContent(141, error);
                                    contenido.CloseElement();
                                }
                                if (ErroresSincronizacion.Count > 10)
                                {
                                    contenido.OpenElement(142, "div");
                                    contenido.AddMarkupContent(143, "… y ");
                                    contenido.AddContent(144, ErroresSincronizacion.Count - 10);
                                    contenido.AddMarkupContent(145, " más");
                                    contenido.CloseElement();
                                }
                                contenido.CloseElement();
                            }
                        }));
                        tarjeta.CloseComponent();
                    }
                }));
                builder.CloseComponent();

                builder.OpenComponent<Card>(146);
                builder.AddComponentParameter(147, "Class", "card mt-3");
                builder.AddAttribute(148, "ChildContent", (RenderFragment)(tarjeta =>
                {
                    tarjeta.OpenComponent<CardCabecera>(149);
                    tarjeta.AddComponentParameter(150, "Class", "card-header pb-2");
                    tarjeta.AddAttribute(151, "ChildContent", (RenderFragment)(cabecera =>
                    {
                        cabecera.OpenElement(152, "div");
                        cabecera.AddAttribute(153, "class", "row align-items-center");
                        cabecera.OpenElement(154, "div");
                        cabecera.AddAttribute(155, "class", "col");
                        cabecera.OpenComponent<Texto>(156);
                        cabecera.AddComponentParameter(157, "Typo", Typo.h6);
                        cabecera.AddComponentParameter(158, "Class", "mb-0");
                        cabecera.AddAttribute(159, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.OpenComponent<Icono>(160);
                            texto.AddComponentParameter(161, "Icon", "fas fa-check-double mr-2");
                            texto.CloseComponent();
                            texto.AddContent(162, "Verificador de adeudos");
                        }));
                        cabecera.CloseComponent();
                        cabecera.AddMarkupContent(163, "\n                        ");
                        cabecera.OpenComponent<Texto>(164);
                        cabecera.AddComponentParameter(165, "Typo", Typo.body2);
                        cabecera.AddComponentParameter(166, "Class", "text-500 mb-0");
                        cabecera.AddAttribute(167, "ChildContent", (RenderFragment)(texto =>
                        {
                            texto.AddMarkupContent(168, "\n                            Compara el adeudo calculado de cada orden contra su saldo contable\n                            (Clientes + cuentas de orden − anticipos). Las diferencias traen su causa probable.\n                        ");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.AddMarkupContent(169, "\n                    ");
                        cabecera.OpenElement(170, "div");
                        cabecera.AddAttribute(171, "class", "col-auto");
                        cabecera.OpenComponent<Boton>(172);
                        cabecera.AddComponentParameter(173, "Class", "btn btn-falcon-default btn-sm");
                        cabecera.AddComponentParameter(174, "ButtonType", ButtonType.Button);
                        cabecera.AddComponentParameter(175, "Disabled", Verificando);
                        cabecera.AddComponentParameter(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EjecutarVerificador));
                        cabecera.AddAttribute(177, "ChildContent", (RenderFragment)(boton =>
                        {
                            boton.OpenComponent<Icono>(178);
                            boton.AddComponentParameter(179, "Icon", "fas fa-play mr-1");
                            boton.CloseComponent();
                            boton.AddContent(180, Verificando ? "Verificando..." : "Ejecutar");
                        }));
                        cabecera.CloseComponent();
                        cabecera.CloseElement();
                        cabecera.CloseElement();
                    }));
                    tarjeta.CloseComponent();
                    // The results body appears only after the first successful verifier run. A
                    // failed run leaves any earlier result on screen.
                    if (Verificador != null)
                    {
                        tarjeta.OpenComponent<CardContenido>(181);
                        tarjeta.AddComponentParameter(182, "Class", "card-body pt-2");
                        tarjeta.AddAttribute(183, "ChildContent", (RenderFragment)(contenido =>
                        {
                            contenido.OpenElement(184, "div");
                            contenido.AddAttribute(185, "class", "mb-2");
                            contenido.OpenElement(186, "span");
                            contenido.AddAttribute(187, "class", "badge badge-soft-primary mr-2");
                            contenido.AddContent(188, Verificador.TotalOrdenes);
                            contenido.AddMarkupContent(189, " órdenes");
                            contenido.CloseElement();
                            contenido.AddMarkupContent(190, "\n                        ");
                            contenido.OpenElement(191, "span");
                            // The badge is green only when no order differs and red otherwise. The
                            // unbalanced-entries badge below follows the same rule.
                            contenido.AddAttribute(192, "class", "badge " + (Verificador.ConDiferencia == 0 ? "badge-soft-success" : "badge-soft-danger") + " mr-2");
                            contenido.AddContent(193, Verificador.ConDiferencia);
                            contenido.AddContent(194, " con diferencia");
                            contenido.CloseElement();
                            contenido.AddMarkupContent(195, "\n                        ");
                            contenido.OpenElement(196, "span");
                            contenido.AddAttribute(197, "class", "badge " + (Verificador.PolizasDesbalanceadas == 0 ? "badge-soft-success" : "badge-soft-danger") + " mr-2");
                            contenido.AddContent(198, Verificador.PolizasDesbalanceadas);
                            contenido.AddMarkupContent(199, " pólizas desbalanceadas");
                            contenido.CloseElement();
                            contenido.AddMarkupContent(200, "\n                        ");
                            contenido.OpenElement(201, "span");
                            contenido.AddAttribute(202, "class", "badge badge-soft-secondary");
                            contenido.AddContent(203, "calculado ");
                            // Amounts always use en-US currency formatting with two decimals,
                            // whatever the browser culture is. For example, 1234.5 shows as
                            // $1,234.50.
                            contenido.AddContent(204, Verificador.AdeudoCalculadoTotal.ToString("C2", new CultureInfo("en-US")));
                            contenido.AddMarkupContent(205, " · contable ");
                            contenido.AddContent(206, Verificador.AdeudoContableTotal.ToString("C2", new CultureInfo("en-US")));
                            contenido.CloseElement();
                            contenido.CloseElement();
                            // The request asks only for orders with differences, so an empty list
                            // means every order matched. This return leaves only this fragment,
                            // not BuildRenderTree.
                            if (Verificador.Filas.Count == 0)
                            {
                                contenido.AddMarkupContent(207, "<div class=\"alert alert-success fs--1 mb-0\">Sin diferencias: el adeudo de cada orden coincide con el libro mayor.</div>");
                                return;
                            }
                            contenido.OpenElement(208, "div");
                            contenido.AddAttribute(209, "class", "table-responsive");
                            contenido.OpenElement(210, "table");
                            contenido.AddAttribute(211, "class", "table table-sm fs--1 mb-0");
                            contenido.AddMarkupContent(212, "<thead class=\"bg-200 text-900\"><tr><th>Folio</th>\n                                        <th>Cliente</th>\n                                        <th class=\"text-right\">Calculado</th>\n                                        <th class=\"text-right\">Contable</th>\n                                        <th class=\"text-right\">Diferencia</th>\n                                        <th>Causa</th></tr></thead>\n                                ");
                            contenido.OpenElement(213, "tbody");
                            // Each row shows one mismatched order, with the calculated and ledger
                            // balances, their difference and the cause the server reports.
                            foreach (var fila in Verificador.Filas)
                            {
                                contenido.OpenElement(214, "tr");
                                contenido.OpenElement(215, "td");
                                contenido.AddContent(216, fila.FolioOrden);
                                contenido.AddContent(217, " ");
                                // A cancelled order is marked inline after its folio. For other
                                // orders the text is empty.
                                contenido.AddContent(218, fila.Cancelada ? "(cancelada)" : string.Empty);
                                contenido.CloseElement();
                                contenido.AddMarkupContent(219, "\n                                            ");
                                contenido.OpenElement(220, "td");
                                contenido.AddContent(221, fila.Cliente);
                                contenido.CloseElement();
                                contenido.AddMarkupContent(222, "\n                                            ");
                                contenido.OpenElement(223, "td");
                                contenido.AddAttribute(224, "class", "text-right");
                                contenido.AddContent(225, fila.AdeudoCalculado.ToString("C2", new CultureInfo("en-US")));
                                contenido.CloseElement();
                                contenido.AddMarkupContent(226, "\n                                            ");
                                contenido.OpenElement(227, "td");
                                contenido.AddAttribute(228, "class", "text-right");
                                contenido.AddContent(229, fila.AdeudoContable.ToString("C2", new CultureInfo("en-US")));
                                contenido.CloseElement();
                                contenido.AddMarkupContent(230, "\n                                            ");
                                contenido.OpenElement(231, "td");
                                contenido.AddAttribute(232, "class", "text-right font-weight-semi-bold");
                                contenido.AddContent(233, fila.Diferencia.ToString("C2", new CultureInfo("en-US")));
                                contenido.CloseElement();
                                contenido.AddMarkupContent(234, "\n                                            ");
                                contenido.OpenElement(235, "td");
                                contenido.AddContent(236, fila.Causa);
                                contenido.CloseElement();
                                contenido.CloseElement();
                            }
                            contenido.CloseElement();
                            contenido.CloseElement();
                            contenido.CloseElement();
                        }));
                        tarjeta.CloseComponent();
                    }
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// The catalog is loaded before the configuration because CargarConfig matches each
        /// assigned id against ListaCuentasContables. A catalog failure is shown and replaced with
        /// an empty list, so the page can still render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var listaResp = await repositorio.Get<List<CuentasContables>>("api/CuentasContables/ListaCuentasContables");
            if (listaResp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await listaResp.GetBody());
                ListaCuentasContables = new List<CuentasContables>();
            }
            else
            {
                // A successful response with no body is also treated as an empty catalog.
                ListaCuentasContables = listaResp.Response ?? new List<CuentasContables>();
            }
            await CargarConfig();
        }

        /// <summary>
        /// Reloads the configuration and rebuilds Seleccion from scratch, giving every role key an
        /// entry. An id that is missing from the catalog becomes null, so the picker shows empty
        /// while the check mark still appears. On error, Config and Seleccion keep their previous
        /// values.
        /// </summary>
        private async Task CargarConfig()
        {
            var resp = await repositorio.Get<ContabilidadConfigDTO>("api/ContabilidadConfig");
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            Config = resp.Response;
            Seleccion = new();
            foreach (var fila in Config!.Asignaciones)
                Seleccion[fila.Llave] = fila.CuentasContablesId == null
                    ? null
                    : ListaCuentasContables!.FirstOrDefault(c => c.CuentasContablesId == fila.CuentasContablesId.Value);
        }

        /// <summary>
        /// Saves one role-to-account mapping as soon as it is picked. Seleccion is updated first so
        /// the picker keeps showing the choice. Clearing a picker only clears the local value and
        /// sends no request. After a successful save, the matching assignment row is patched in
        /// place, which updates the check mark and the locked view without a reload.
        /// </summary>
        private async Task Asignar(string llave, CuentasContables? cuenta)
        {
            Seleccion[llave] = cuenta;
            if (cuenta == null) return;

            var resp = await repositorio.Post("api/ContabilidadConfig/asignar", new GuardarAsignacionContableDTO
            {
                Llave = llave,
                CuentasContablesId = cuenta.CuentasContablesId
            });
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            // Patching in place avoids refetching the whole configuration after each selection. If
            // no row has this key, nothing is patched.
            var fila = Config!.Asignaciones.FirstOrDefault(x => x.Llave == llave);
            if (fila != null)
            {
                fila.CuentasContablesId = cuenta.CuentasContablesId;
                fila.Numero = cuenta.Numero;
                fila.Nombre = cuenta.Nombre;
            }
        }

        /// <summary>
        /// Sends the activation request, which the server may reject, for example when a required
        /// role has no account. The page reloads the configuration only on success, which swaps the
        /// UI into the locked view with the sync and verifier cards.
        /// </summary>
        private async Task Activar()
        {
            Procesando = true;
            // Procesando is reset before the error check, so the buttons are enabled again on both
            // success and failure.
            var resp = await repositorio.Post("api/ContabilidadConfig/activar", new { });
            Procesando = false;
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            await mostrarMensajes.MostrarMensajeExitoso("Contabilidad de órdenes activada");
            await CargarConfig();
        }

        /// <summary>
        /// Same flow as Activar, but without a success message. On success, the reload brings the
        /// editable pickers back.
        /// </summary>
        private async Task Desactivar()
        {
            Procesando = true;
            var resp = await repositorio.Post("api/ContabilidadConfig/desactivar", new { });
            Procesando = false;
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            await CargarConfig();
        }

        /// <summary>
        /// Runs the historical posting in two phases, all orders first and then all payments.
        /// Payments start only if the order phase finished without an HTTP error.
        /// </summary>
        private async Task SincronizarHistorico()
        {
            Sincronizando = true;
            ErroresSincronizacion = new();
            ProgresoSincronizacion = "Iniciando...";
            try
            {
                // The payment phase depends on the order phase having run to the end. An order
                // failure stops here with its error recorded.
                if (await CorrerLote("api/Contabilidad/sincronizar-ordenes", "Órdenes"))
                    await CorrerLote("api/Contabilidad/sincronizar-pagos", "Pagos");
                // The suffix is added whether or not a phase stopped early. The error list is what
                // shows a failure.
                ProgresoSincronizacion += " — terminado.";
            }
            finally { Sincronizando = false; }
        }

        /// <summary>
        /// Pages through one sync endpoint in batches of up to 200 and returns false on the first
        /// HTTP error. The offset moves forward by the count the server reports as processed, not
        /// by the requested batch size.
        /// </summary>
        private async Task<bool> CorrerLote(string url, string etiqueta)
        {
            var saltar = 0;
            while (true)
            {
                var resp = await repositorio.Post<object, SincronizacionLoteResultadoDTO>(
                    $"{url}?saltar={saltar}&tomar=200", new { });
                if (resp.Error)
                {
                    // The failure body is recorded with the batch errors, and the phase ends.
                    ErroresSincronizacion.Add(await resp.GetBody());
                    return false;
                }
                var r = resp.Response!;
                // Per-item errors do not stop the loop. They are added up across all batches for
                // display.
                ErroresSincronizacion.AddRange(r.Errores);
                saltar += r.Procesados;
                // Math.Min keeps the shown count from going past the total if a batch reports more
                // items than remained.
                ProgresoSincronizacion = $"{etiqueta}: {Math.Min(saltar, r.Total)} / {r.Total}";
                // A re-render is requested after each batch. Otherwise the progress text would
                // update only when the whole handler finishes.
                StateHasChanged();
                // A batch that processed nothing ends the loop even if the total has not been
                // reached, so the offset cannot stay the same forever.
                if (r.Procesados == 0 || saltar >= r.Total) break;
            }
            return true;
        }

        /// <summary>
        /// Fetches only the mismatched orders plus the overall counts and totals. Verificando is
        /// reset before the error check, so the button is enabled again either way.
        /// </summary>
        private async Task EjecutarVerificador()
        {
            Verificando = true;
            var resp = await repositorio.Get<VerificadorResultadoDTO>("api/Contabilidad/verificador?soloDiferencias=true");
            Verificando = false;
            if (resp.Error)
            {
                await mostrarMensajes.MostrarMensajeError(await resp.GetBody());
                return;
            }
            Verificador = resp.Response;
        }

        /// <summary>
        /// Shows at least two and at most four decimals. For example, 1105.1 gives "1105.10" and
        /// 1105.123456 gives "1105.1235". The decimal separator follows the current culture, and
        /// null gives an empty text.
        /// </summary>
        private static string FormatearNumero(decimal? numero)
            => numero == null ? string.Empty : numero.Value.ToString("0.00##");

        /// <summary>
        /// Maps a role key to its display label. Keys not listed here are shown as they are.
        /// </summary>
        private static string Etiqueta(string llave) => llave switch
        {
            "Clientes" => "Clientes (cuentas por cobrar)",
            "Ventas" => "Ventas / ingresos",
            "IVANoCobrado" => "IVA trasladado no cobrado",
            "IVACobrado" => "IVA trasladado cobrado",
            "AnticiposClientes" => "Anticipos de clientes",
            "OrdenPedidosDeudora" => "Cuenta de orden: pedidos (deudora)",
            "OrdenPedidosAcreedora" => "Cuenta de orden: pedidos (acreedora)",
            "CajaOtrosMedios" => "Caja / otros medios de cobro",
            "AperturaResultados" => "Apertura / resultados acumulados",
            _ => llave
        };

        /// <summary>
        /// Maps a role key to the help text under its label. Keys not listed here get an empty
        /// text, so the help line renders blank.
        /// </summary>
        private static string Descripcion(string llave) => llave switch
        {
            "Clientes" => "Se carga al facturar y se abona con cada cobro; su saldo por orden es el adeudo facturado",
            "Ventas" => "Abono del devengo por el subtotal (sin impuestos)",
            "IVANoCobrado" => "IVA de facturas emitidas aún no cobradas (base flujo de efectivo)",
            "IVACobrado" => "Recibe la reclasificación proporcional con cada cobro",
            "AnticiposClientes" => "Cobros de órdenes aceptadas que todavía no tienen factura",
            "OrdenPedidosDeudora" => "Memorándum de pedidos aceptados sin facturar (8xx)",
            "OrdenPedidosAcreedora" => "Contracuenta del memorándum de pedidos (8xx)",
            "CajaOtrosMedios" => "Cargo del cobro cuando el pago no tiene cuenta bancaria",
            "AperturaResultados" => "Opcional: contrapartida de saldos de apertura si no se hace replay completo",
            _ => string.Empty
        };
    }
}
