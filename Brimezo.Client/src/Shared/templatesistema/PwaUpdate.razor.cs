/*
 * Shows a fixed banner offering a new app version, driven by a single state value that moves
 * between hidden, available, applying and failed. After the first render, the component hands
 * JavaScript a .NET object reference and gets back a registration id. JavaScript later calls
 * OnUpdateAvailable through that reference, and the banner appears. The buttons call ApplyUpdate
 * or Dismiss, and ApplyUpdate asks JavaScript to install the update. On disposal, the component
 * first marks itself disposed, then unregisters with the stored id, and only then releases the
 * object reference.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Brimezo.Client.Shared.templatesistema;

public class PwaUpdate : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Hidden renders no banner. Available offers install and postpone. Applying shows a spinner
    /// with no buttons. Failed offers retry and close.
    /// </summary>
    private enum UpdateState
    {
        Hidden,
        Available,
        Applying,
        Failed,
    }

    /// <summary>
    /// Emitted on every render, even when the banner is hidden. On narrow screens the actions drop
    /// to their own full-width row, and reduced-motion users get no slide-in animation.
    /// </summary>
    private const string StyleMarkup = @"<style>
    .pwa-update-banner {
        position: fixed;
        right: 1.25rem;
        bottom: 1.25rem;
        display: grid;
        grid-template-columns: auto minmax(0, 1fr) auto;
        align-items: center;
        gap: 0.85rem;
        width: min(38rem, calc(100vw - 2.5rem));
        padding: 1rem;
        border: 1px solid rgba(255,255,255,.14);
        border-radius: 0.75rem;
        background: #03173d;
        box-shadow: 0 0.75rem 2rem rgba(3,23,61,.3);
        color: #fff;
        z-index: 9999;
        animation: pwa-slide-up .25s ease-out;
    }

    @keyframes pwa-slide-up {
        from { opacity: 0; transform: translateY(.75rem); }
        to { opacity: 1; transform: translateY(0); }
    }

    .pwa-update-icon {
        display: inline-flex;
        align-items: center;
        justify-content: center;
        width: 2.5rem;
        height: 2.5rem;
        border-radius: 50%;
        background: rgba(255,255,255,.12);
        font-size: 1rem;
    }

    .pwa-update-content {
        display: flex;
        min-width: 0;
        flex-direction: column;
        gap: .15rem;
    }

    .pwa-update-title {
        font-size: .95rem;
        line-height: 1.35;
    }

    .pwa-update-description {
        color: rgba(255,255,255,.76);
        font-size: .8rem;
        line-height: 1.45;
    }

    .pwa-update-actions {
        display: flex;
        align-items: center;
        gap: .4rem;
    }

    .pwa-update-primary,
    .pwa-update-secondary,
    .pwa-update-close {
        border: 0;
        border-radius: .4rem;
        font-weight: 600;
        font-size: .82rem;
        cursor: pointer;
        white-space: nowrap;
        transition: background-color .15s ease, color .15s ease, opacity .15s ease;
    }

    .pwa-update-primary {
        padding: .55rem .85rem;
        background: #fff;
        color: #03173d;
    }

    .pwa-update-primary:hover,
    .pwa-update-primary:focus-visible {
        background: #eaf1ff;
    }

    .pwa-update-secondary {
        padding: .55rem .65rem;
        background: transparent;
        color: rgba(255,255,255,.78);
    }

    .pwa-update-secondary:hover,
    .pwa-update-secondary:focus-visible {
        color: #fff;
        background: rgba(255,255,255,.1);
    }

    .pwa-update-close {
        width: 2rem;
        height: 2rem;
        padding: 0;
        background: transparent;
        color: rgba(255,255,255,.7);
    }

    .pwa-update-close:hover,
    .pwa-update-close:focus-visible {
        color: #fff;
        background: rgba(255,255,255,.1);
    }

    @media (max-width: 575.98px) {
        .pwa-update-banner {
            right: .75rem;
            bottom: .75rem;
            grid-template-columns: auto minmax(0, 1fr);
            width: calc(100vw - 1.5rem);
            padding: .85rem;
        }

        .pwa-update-actions {
            grid-column: 1 / -1;
            justify-content: flex-end;
        }
    }

    @media (prefers-reduced-motion: reduce) {
        .pwa-update-banner {
            animation: none;
        }
    }
</style>";

    /// <summary>
    /// Drives both whether the banner renders and every piece of text, icon and button inside it.
    /// </summary>
    private UpdateState _state = UpdateState.Hidden;
    /// <summary>
    /// Created once after the first render and kept alive so JavaScript can call back into this
    /// instance. It is disposed only in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<PwaUpdate>? _objRef;
    /// <summary>
    /// Stays null until registration returns. If the component is disposed before then,
    /// DisposeAsync skips unregistering.
    /// </summary>
    private long? _callbackId;
    /// <summary>
    /// Set at the very start of DisposeAsync so that callbacks arriving during or after teardown
    /// are ignored.
    /// </summary>
    private bool _disposed;

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed constants per source position, which lets the renderer diff
    /// consistently whichever state branch runs.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (_state != UpdateState.Hidden)
        {
            var failed = _state == UpdateState.Failed;

            __builder.OpenElement(0, "section");
            __builder.AddAttribute(1, "class", "pwa-update-banner");
            // A failure interrupts screen readers through an assertive alert, while the other
            // states are announced politely as a status.
            __builder.AddAttribute(2, "role", failed ? "alert" : "status");
            __builder.AddAttribute(3, "aria-live", failed ? "assertive" : "polite");
            __builder.AddAttribute(4, "aria-atomic", "true");

            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "class", "pwa-update-icon");
            __builder.AddAttribute(7, "aria-hidden", "true");
            __builder.OpenElement(8, "i");
            __builder.AddAttribute(9, "class", "fas " + IconClass);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(10, "\n\n        ");

            __builder.OpenElement(11, "div");
            __builder.AddAttribute(12, "class", "pwa-update-content");
            __builder.OpenElement(13, "strong");
            __builder.AddAttribute(14, "class", "pwa-update-title");
            __builder.AddContent(15, Title);
            __builder.CloseElement();
            __builder.AddMarkupContent(16, "\n            ");
            __builder.OpenElement(17, "span");
            __builder.AddAttribute(18, "class", "pwa-update-description");
            __builder.AddContent(19, Description);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(20, "\n\n        ");

            // In the Applying state neither branch adds anything, so the actions area is empty and
            // no second install can be started from the banner.
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "pwa-update-actions");
            if (_state == UpdateState.Available)
            {
                __builder.OpenElement(23, "button");
                __builder.AddAttribute(24, "type", "button");
                __builder.AddAttribute(25, "class", "pwa-update-primary");
                // The callback is bound to this component, so the component re-renders after the
                // handler runs. For ApplyUpdate it also renders at its first await, which is how
                // the spinner appears before the JavaScript call finishes.
                __builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyUpdate));
                __builder.AddMarkupContent(27, "\n                    Actualizar ahora\n                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(28, "\n                ");
                __builder.OpenElement(29, "button");
                __builder.AddAttribute(30, "type", "button");
                __builder.AddAttribute(31, "class", "pwa-update-secondary");
                __builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
                __builder.AddMarkupContent(33, "\n                    Más tarde\n                ");
                __builder.CloseElement();
            }
            else if (failed)
            {
                __builder.OpenElement(34, "button");
                __builder.AddAttribute(35, "type", "button");
                __builder.AddAttribute(36, "class", "pwa-update-primary");
                __builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyUpdate));
                __builder.AddMarkupContent(38, "\n                    Reintentar\n                ");
                __builder.CloseElement();
                __builder.AddMarkupContent(39, "\n                ");
                __builder.OpenElement(40, "button");
                __builder.AddAttribute(41, "type", "button");
                __builder.AddAttribute(42, "class", "pwa-update-close");
                __builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
                __builder.AddAttribute(44, "aria-label", "Cerrar aviso de actualización");
                __builder.AddAttribute(45, "title", "Cerrar");
                __builder.AddMarkupContent(46, "<i class=\"fas fa-times\" aria-hidden=\"true\"></i>");
                __builder.CloseElement();
            }
            __builder.CloseElement();

            __builder.CloseElement();
        }

        // Placed outside the state check so the banner's styles always exist in the page.
        __builder.AddMarkupContent(47, StyleMarkup);
    }

    /// <summary>
    /// The default arm covers Available; Hidden never reaches these properties because nothing is
    /// rendered then.
    /// </summary>
    private string IconClass => _state switch
    {
        UpdateState.Applying => "fa-spinner fa-spin",
        UpdateState.Failed => "fa-exclamation-triangle",
        _ => "fa-arrow-circle-up",
    };

    private string Title => _state switch
    {
        UpdateState.Applying => "Instalando la actualización…",
        UpdateState.Failed => "No se pudo completar la actualización",
        _ => "Nueva versión lista",
    };

    private string Description => _state switch
    {
        UpdateState.Applying => "La página se recargará automáticamente. No cierres esta ventana.",
        UpdateState.Failed => "Comprueba tu conexión e inténtalo de nuevo. Puedes seguir trabajando mientras tanto.",
        _ => "Actualiza para obtener las últimas mejoras. La página se recargará una sola vez.",
    };

    /// <summary>
    /// Registration runs once, after the first render, and the returned id is kept for
    /// unregistering.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _objRef = DotNetObjectReference.Create(this);
        // Passes the method name so JavaScript invokes OnUpdateAvailable on this exact instance
        // through _objRef.
        _callbackId = await JS.InvokeAsync<long>(
            "registerForUpdateAvailableNotification",
            _objRef,
            nameof(OnUpdateAvailable));
    }

    /// <summary>
    /// Called from JavaScript outside Blazor's event handling, so the re-render must be requested
    /// explicitly. A repeat call while Applying or Failed resets the banner to Available.
    /// </summary>
    [Microsoft.JSInterop.JSInvokable]
    public Task OnUpdateAvailable()
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        _state = UpdateState.Available;
        // InvokeAsync runs StateHasChanged on the renderer's context rather than on whatever
        // context the interop call arrived on.
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The guard stops a repeated click from starting a second install while one is running. On
    /// success the state stays Applying, matching the text that says the page will reload by
    /// itself.
    /// </summary>
    private async Task ApplyUpdate()
    {
        if (_state == UpdateState.Applying)
        {
            return;
        }

        _state = UpdateState.Applying;

        try
        {
            // Only a JSException is turned into the Failed state; any other exception propagates
            // to the caller.
            await JS.InvokeVoidAsync("applyUpdate");
        }
        catch (JSException)
        {
            // Un bloqueo no debe dejar la aplicación colgada; volver a ofrecer la actualización.
            _state = UpdateState.Failed;
        }
    }

    /// <summary>
    /// Needs no explicit render because the click callback re-renders the component. A later
    /// OnUpdateAvailable call shows the banner again.
    /// </summary>
    private void Dismiss()
    {
        _state = UpdateState.Hidden;
    }

    /// <summary>
    /// Setting the flag before the awaited unregister call makes any callback that arrives during
    /// that await a no-op.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;

        if (_callbackId is { } callbackId)
        {
            try
            {
                await JS.InvokeVoidAsync("unregisterForUpdateAvailableNotification", callbackId);
            }
            catch (JSDisconnectedException)
            {
            }
        }

        // Released last, after unregistering, so JavaScript stops using the reference before it
        // becomes invalid. It is null if the first render never happened.
        _objRef?.Dispose();
    }
}
