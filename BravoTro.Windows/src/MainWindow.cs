/*
 * Main window of the setup tool: it shows the pairing state, the company's verified settings and
 * each module's install state, and it runs pairing, settings refresh, install, local-server
 * preparation and module launch. Every long task goes through RunAsync, which allows only one
 * operation at a time and owns the shared cancellation source in `operation`. Install and
 * preparation always refresh and verify the signed policy first, so `lastPolicy` is current before
 * any plan is built. After each change, Render rebuilds the labels and button states from
 * `config`, `lastPolicy` and the installer inventory. Closing is deferred while an operation is
 * running.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using BravoTro.Core;
using BravoTro.Installation;

namespace BravoTro.Windows;

internal sealed class MainWindow : Form
{
    private readonly ConfigurationStore store;
    /// <summary>
    /// Replaced as a whole after pairing; RefreshPolicyAsync updates it in place and saves it
    /// through `store`.
    /// </summary>
    private DesktopConfiguration config;
    /// <summary>
    /// Null until a signed policy passes verification; it stays null when the device is unpaired or
    /// the stored policy fails to verify.
    /// </summary>
    private VerifiedDevicePolicy? lastPolicy;
    /// <summary>
    /// Shared with the installer for downloads; redirects are not followed, cookies are not kept,
    /// and the long timeout allows for large packages.
    /// </summary>
    private readonly HttpClient downloadClient = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromMinutes(30) };
    private readonly ComponentInstaller installer;
    private readonly Label company = new() { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 19, FontStyle.Bold), AutoEllipsis = true, ForeColor = Palette.Navy };
    private readonly Label context = new() { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Palette.Muted };
    private readonly Label connection = new() { Text = "Preparando BravoTro…", Dock = DockStyle.Fill, Padding = new Padding(14, 10, 14, 8), BackColor = Color.FromArgb(229, 238, 251), ForeColor = Palette.Navy, AutoEllipsis = true };
    private readonly Label restaurantState = new() { Dock = DockStyle.Fill, ForeColor = Palette.Muted, AutoSize = true, MaximumSize = new Size(270, 0) };
    private readonly Label printingState = new() { Dock = DockStyle.Fill, ForeColor = Palette.Muted, AutoSize = true, MaximumSize = new Size(270, 0) };
    private readonly Label supportState = new() { Dock = DockStyle.Fill, ForeColor = Palette.Muted, AutoSize = true, MaximumSize = new Size(270, 0) };
    private readonly Button pair = Palette.Button("Vincular este equipo", true);
    private readonly Button refresh = Palette.Button("Actualizar configuración");
    private readonly Button install = Palette.Button("Instalar componentes", true);
    private readonly Button openRestaurant = Palette.Button("Abrir restaurante");
    private readonly Button openPrint = Palette.Button("Abrir impresoras");
    private readonly Button support = Palette.Button("Solicitar soporte");
    private readonly Button provision = Palette.Button("Preparar servidor");
    private readonly Button cancel = Palette.Button("Cancelar operación");
    private readonly ProgressBar progress = new() { Dock = DockStyle.Fill, Height = 8, Style = ProgressBarStyle.Continuous };
    private readonly TextBox log = new() { Dock = DockStyle.Fill, ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, BackColor = Palette.Surface, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Segoe UI", 9), TabStop = false };
    /// <summary>
    /// Non-null exactly while RunAsync is running an action; it is also what blocks a second
    /// operation from starting.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set when the user tried to close during an operation; RunAsync's finally block then closes
    /// the form.
    /// </summary>
    private bool closeAfterOperation;

    public MainWindow(ConfigurationStore configurationStore, DesktopConfiguration configuration)
    {
        store = configurationStore;
        config = configuration;
        // The channel comes from the saved configuration, so the installer is tied to the channel
        // the window was opened with.
        using var trustKey = ReleaseBundle.CreateTrustKey();
        installer = new(ConfigurationStore.ComponentsDirectory, downloadClient, trustKey, config.Channel);

        Text = "BravoTro · Dev";
        ClientSize = new Size(1060, 790);
        MinimumSize = new Size(990, 730);
        StartPosition = FormStartPosition.CenterScreen;
        Font = Palette.Body;
        BackColor = Palette.Background;
        // The controls must exist before the handlers are wired, and the cached policy must be
        // loaded before Render reads `lastPolicy`.
        BuildLayout();
        WireActions();
        LoadCachedPolicy();
        Render();
        Shown += async (_, _) =>
        {
            // A paired device refreshes its settings on first show; an unpaired one only gets a
            // hint, since refreshing requires pairing.
            if (config.IsPaired) await RunAsync(RefreshPolicyAsync);
            else connection.Text = "Configuración inicial con internet · Después, el restaurante funciona en la red local.";
        };
        FormClosing += (_, e) =>
        {
            // Closing is refused while work runs; cancellation is requested instead, and RunAsync
            // calls Close again once the action unwinds, at which point `operation` is null.
            if (operation is not null)
            {
                e.Cancel = true;
                closeAfterOperation = true;
                operation.Cancel();
                connection.Text = "Cancelando de forma segura…";
            }
        };
    }

    private void BuildLayout()
    {
        // Seven rows from top to bottom: header, connection banner, company intro, module cards,
        // action buttons, progress with log, and footer; the log row takes the leftover height.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7, Padding = new Padding(26, 20, 26, 18) };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 228));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));

        var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170));
        header.Controls.Add(new Label { Text = "BravoTro", Font = new Font("Segoe UI", 26, FontStyle.Bold), ForeColor = Palette.Navy, Dock = DockStyle.Fill }, 0, 0);
        header.Controls.Add(new Label { Text = "PILOTO · DEV", TextAlign = ContentAlignment.MiddleRight, ForeColor = Palette.Blue, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 10, FontStyle.Bold) }, 1, 0);
        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(connection, 0, 1);

        var intro = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 2, RowCount = 2, Padding = new Padding(0, 16, 0, 10) };
        intro.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        intro.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        intro.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
        intro.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
        intro.Controls.Add(company, 0, 0);
        intro.Controls.Add(context, 0, 1);
        var actions = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, ColumnCount = 1, RowCount = 2, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        actions.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        pair.Anchor = refresh.Anchor = AnchorStyles.Right;
        actions.Controls.Add(pair, 0, 0);
        actions.Controls.Add(refresh, 0, 1);
        intro.Controls.Add(actions, 1, 0);
        intro.SetRowSpan(actions, 2);
        layout.Controls.Add(intro, 0, 2);

        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1 };
        // Three equal columns, one for each module card.
        for (var index = 0; index < 3; index++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        row.Controls.Add(Card("Restaurante", "Operación en tu red local", restaurantState, openRestaurant, provision), 0, 0);
        row.Controls.Add(Card("Impresión", "Tickets y documentos", printingState, openPrint), 1, 0);
        row.Controls.Add(Card("Soporte", "Asistencia cuando la solicites", supportState, support), 2, 0);
        layout.Controls.Add(row, 0, 3);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 9, 0, 0), FlowDirection = FlowDirection.LeftToRight };
        buttons.Controls.Add(install);
        buttons.Controls.Add(cancel);
        var openWeb = Palette.Button("Abrir Brimezo");
        // Opens the origin of the configured server in the default browser through the shell.
        openWeb.Click += (_, _) => OpenUri(ServerAddress.ParseOrigin(config.Server));
        buttons.Controls.Add(openWeb);
        layout.Controls.Add(buttons, 0, 4);

        var logLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        // A thin fixed row holds the progress bar above the log, which fills the rest.
        logLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 9));
        logLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        logLayout.Controls.Add(progress, 0, 0);
        logLayout.Controls.Add(log, 0, 1);
        layout.Controls.Add(logLayout, 0, 5);
        layout.Controls.Add(new Label { Text = "La función del equipo y sus módulos los autoriza el administrador. El personal conserva sus permisos de Brimezo.", ForeColor = Palette.Muted, Dock = DockStyle.Fill, Padding = new Padding(0, 11, 0, 0), AutoEllipsis = true, Font = new Font("Segoe UI", 9) }, 0, 6);
        Controls.Add(layout);
    }

    /// <summary>
    /// Builds a card with a title, a subtitle, a live state label and a row of buttons; the state
    /// label and buttons are the window's own fields, so Render and RenderModule update them in
    /// place.
    /// </summary>
    private static Control Card(string title, string subtitle, Label state, params Button[] buttons)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = Palette.Surface, Padding = new Padding(18), Margin = new Padding(4), ColumnCount = 1, RowCount = 4 };
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 16, FontStyle.Bold), ForeColor = Palette.Navy }, 0, 0);
        panel.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Fill, Font = new Font("Segoe UI", 9), ForeColor = Palette.Muted }, 0, 1);
        panel.Controls.Add(state, 0, 2);
        // The buttons do not wrap; when the card is narrow the row scrolls instead.
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true };
        foreach (var button in buttons)
        {
            // Each button passed in is restyled here, replacing the font and padding it was
            // created with.
            button.Font = new Font("Segoe UI", 9);
            button.Padding = new Padding(6, 4, 6, 4);
            button.MinimumSize = new Size(0, 38);
            flow.Controls.Add(button);
        }
        panel.Controls.Add(flow, 0, 3);
        return panel;
    }

    private void WireActions()
    {
        pair.Click += (_, _) =>
        {
            // Confirmation is asked only when re-pairing; a first pairing opens the pairing dialog
            // directly.
            if (config.IsPaired && MessageBox.Show(this, "Se reemplazará la vinculación de este usuario de Windows después de una nueva aprobación. Los componentes y datos existentes se conservarán. Si cambias de empresa, será necesario revisar sus instalaciones e impresoras. ¿Continuar?", "Vincular de nuevo", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
            using var pairing = new PairingWindow(config, store);
            // Nothing changes unless the dialog returns OK with a configuration; cancelling keeps
            // the current pairing.
            if (pairing.ShowDialog(this) != DialogResult.OK || pairing.PairedConfiguration is null) return;
            config = pairing.PairedConfiguration;
            // The cached policy is reloaded against the new configuration, so a policy from the
            // previous pairing is never kept.
            LoadCachedPolicy();
            Render();
            connection.Text = "Equipo vinculado. Revisa los componentes autorizados e inicia su instalación.";
            Log("Vinculación completada. La configuración se guardó protegida para este usuario de Windows.");
        };
        refresh.Click += async (_, _) => await RunAsync(RefreshPolicyAsync);
        install.Click += async (_, _) => await RunAsync(InstallAsync);
        provision.Click += async (_, _) => await RunAsync(ProvisionAsync);
        // Only requests cancellation; the running action and RunAsync's finally block restore the
        // controls.
        cancel.Click += (_, _) => { operation?.Cancel(); cancel.Enabled = false; connection.Text = "Cancelando de forma segura…"; };
        // The restaurant component is chosen by the current role: the Server role opens the
        // server, and every other role opens access.
        openRestaurant.Click += async (_, _) => await RunAsync(ct => LaunchAsync(config.Role == DeviceRole.RestaurantServer ? Component.RestaurantServer : Component.RestaurantWorkstation, ct));
        openPrint.Click += async (_, _) => await RunAsync(ct => LaunchAsync(Component.PrintAgent, ct));
        support.Click += async (_, _) => await RunAsync(ct => LaunchAsync(Component.Support, ct));
    }

    private void LoadCachedPolicy()
    {
        lastPolicy = null;
        // Any missing piece of the saved signed state leaves `lastPolicy` null, so modules show
        // the prompt to refresh.
        if (!config.IsPaired || config.Policy is null || config.PublicKeyPem is null) return;
        try
        {
            using var key = RSA.Create(); key.ImportFromPem(config.PublicKeyPem);
            // Verification uses the stored time of the last successful check rather than now, so
            // installed modules can open without internet.
            lastPolicy = VerifiedDevicePolicy.Verify(config.Policy, key, config.TenantId!.Value, config.DeviceId!.Value, config.Channel, config.PolicyVerifiedAt);
            Log("Configuración guardada cargada. Los componentes instalados pueden abrirse sin internet.");
        }
        catch (Exception exception)
        {
            // Failure is only logged; the window stays usable and a later refresh can replace the
            // policy.
            Log("No se pudo validar la configuración guardada: " + FriendlyError.Describe(exception));
        }
    }

    private async Task RefreshPolicyAsync(CancellationToken ct)
    {
        if (!config.IsPaired) throw new InvalidOperationException("Primero vincula este equipo con Brimezo.");
        connection.Text = "Consultando la configuración de la empresa…";
        using var api = new ApiClient(config.Server);
        // The signed policy is fetched with the device id and secret, then checked against the
        // server key saved at pairing time.
        var signed = await api.PolicyAsync(config.DeviceId!.Value, config.DeviceSecret!, ct);
        using var key = RSA.Create();
        key.ImportFromPem(config.PublicKeyPem ?? throw new InvalidDataException("No se encontró la clave del servidor guardada."));
        var verifiedAt = DateTimeOffset.UtcNow;
        var verified = VerifiedDevicePolicy.Verify(signed, key, config.TenantId!.Value, config.DeviceId!.Value, config.Channel, verifiedAt);
        // A policy without an approved role and printing flag is rejected before anything is
        // saved.
        if (!verified.ApprovedRole.HasValue || !verified.HandlesPrinting.HasValue) throw new InvalidDataException("La política no incluye la función autorizada del equipo.");
        // Saving happens only after verification succeeds, so a rejected policy never overwrites
        // the stored one; the tenant name keeps its old value when the policy omits it.
        config.Policy = signed;
        config.PolicyVerifiedAt = verifiedAt;
        config.SiteName = verified.SiteName;
        config.TenantName = verified.TenantName ?? config.TenantName;
        config.Role = verified.ApprovedRole.Value;
        config.HandlesPrinting = verified.HandlesPrinting.Value;
        config.RestaurantUrl = verified.RestaurantUrl;
        store.Save(config);
        lastPolicy = verified;
        // Runs after `lastPolicy` is assigned, because UpdatePrintTrust reads the certificate data
        // from it.
        UpdatePrintTrust();
        connection.Text = "Conectado a Brimezo · Configuración de la empresa actualizada.";
        Log("Configuración verificada con Brimezo. La desconexión de internet no detiene el restaurante local.");
        Render();
    }

    private async Task InstallAsync(CancellationToken ct)
    {
        // The refresh either sets `lastPolicy` or throws, which makes the null-forgiving uses
        // below valid.
        await RefreshPolicyAsync(ct);
        var plan = SetupPlanner.Create(lastPolicy!, new(config.Role, config.HandlesPrinting), DateTimeOffset.UtcNow, true);
        var catalog = ReleaseBundle.Load(config.Channel);
        // Flags the install as unsigned when any planned component other than restaurant access is
        // marked unsigned in the catalog; the flag changes the dialog text and is passed to the
        // installer.
        var unsigned = plan.Components.Any(item => item.Component != Component.RestaurantWorkstation && catalog.Get(item.Component).UnsignedPilot);
        var names = string.Join("\n", plan.Components.Select(item => "• " + ComponentName(item.Component)));
        // Declining the dialog returns quietly and installs nothing.
        if (MessageBox.Show(this, "Se instalarán los componentes autorizados para este equipo:\n\n" + names + (unsigned ? "\n\nEste piloto de Dev contiene componentes sin firma de editor. Se comprobará su catálogo firmado y SHA-256 antes de instalarlos." : "") + "\n\nLos datos y las instalaciones existentes se conservarán. ¿Continuar?", "Instalar BravoTro", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        connection.Text = "Instalando componentes…";
        // For the Office role the second address is the server origin and the certificate pin is
        // omitted; other roles use the restaurant URL and pass the policy's certificate hash and
        // expiry.
        var result = await installer.InstallAsync(plan, catalog, new(
            string.IsNullOrWhiteSpace(config.RestaurantUrl) ? null : new Uri(config.RestaurantUrl),
            config.Role == DeviceRole.Office ? ServerAddress.ParseOrigin(config.Server) : string.IsNullOrWhiteSpace(config.RestaurantUrl) ? null : new Uri(config.RestaurantUrl),
            unsigned,
            config.HandlesPrinting,
            ReleaseBundle.PackageDirectory,
            config.Role == DeviceRole.Office ? null : lastPolicy!.RestaurantCertificateSha256,
            config.Role == DeviceRole.Office ? null : lastPolicy!.RestaurantCertificateExpiresAt), InstallerProgress(), ct);
        // Every component's outcome is logged, so a partial failure is visible even when the
        // overall result fails.
        foreach (var item in result.Components) Log(ComponentName(item.Component) + ": " + StateName(item.State) + ". " + item.Message);
        connection.Text = result.Success ? "Instalación completa. Ya puedes abrir los módulos de este equipo." : "Algunos componentes requieren atención. Revisa el detalle de la instalación.";
        Render();
    }

    private async Task ProvisionAsync(CancellationToken ct)
    {
        await RefreshPolicyAsync(ct);
        // The same planner used for installing decides whether this device may act as the
        // restaurant server.
        var plan = SetupPlanner.Create(lastPolicy!, new(config.Role, config.HandlesPrinting), DateTimeOffset.UtcNow, true);
        if (!plan.Components.Any(item => item.Component == Component.RestaurantServer))
            throw new InvalidOperationException("Este equipo no está autorizado como servidor del restaurante.");
        if (MessageBox.Show(this, "Se abrirá la preparación del servidor local con permisos de administrador. Necesitarás completar los requisitos y configurar las credenciales del restaurante.\n\nNo cierres la ventana de preparación hasta que termine.", "Preparar servidor local", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
            return;

        // A server already installed for this tenant is reused; otherwise preparation runs.
        // SingleOrDefault throws if the inventory holds two matching entries, and RunAsync then
        // reports the error.
        var existing = installer.GetInventory().SingleOrDefault(item => item.Component == Component.RestaurantServer && item.TenantId == config.TenantId);
        var installed = existing?.State == InstallationState.Installed
            ? existing
            : await installer.ProvisionRestaurantServerAsync(lastPolicy!, lastPolicy!.TenantName ?? throw new InvalidDataException("La política no incluye el nombre de la empresa."), InstallerProgress(), ct);
        Log("Servidor de restaurante: " + StateName(installed.State) + ". " + installed.Message);
        if (installed.State == InstallationState.Installed)
        {
            // The receipt written by local preparation supplies the public certificate and the URL
            // it was issued for.
            var receipt = installer.ReadRestaurantTrustReceipt(config.TenantId!.Value) ?? throw new InvalidDataException("No se encontró el certificado público del servidor. Repite la preparación local.");
            var policyOrigin = RestaurantCertificateTrust.Origin(lastPolicy!.RestaurantUrl);
            // The receipt must be for the same origin as the policy's restaurant URL, so a
            // certificate for another address cannot be registered.
            if (!RestaurantCertificateTrust.SameOrigin(policyOrigin, RestaurantCertificateTrust.Origin(receipt.RestaurantUrl)))
                throw new InvalidDataException("El certificado instalado pertenece a otra dirección de restaurante.");
            var inspected = RestaurantCertificateTrust.Inspect(Convert.FromBase64String(receipt.TlsCertificateDerBase64), policyOrigin, DateTimeOffset.UtcNow);
            // The recomputed hash of the certificate bytes must match the one stored in the
            // receipt, compared without regard to letter case.
            if (!string.Equals(inspected.Sha256, receipt.TlsCertificateSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El certificado público fue modificado.");

            using var api = new ApiClient(config.Server);
            await api.RegisterRestaurantCertificateAsync(config.DeviceId!.Value, config.DeviceSecret!, new RegisterRestaurantCertificateRequest(receipt.RestaurantUrl, receipt.TlsCertificateDerBase64), ct);
            // A second refresh pulls the policy that now carries the registered certificate, which
            // also updates the print agent's trust.
            await RefreshPolicyAsync(ct);
            Log("Certificado HTTPS registrado para esta empresa y dirección. Los otros equipos lo reciben al actualizar su configuración.");
        }
        connection.Text = installed.State == InstallationState.Installed
            ? "Servidor local preparado. Verifica el acceso desde los otros equipos de la sucursal."
            : "La preparación del servidor requiere atención. Revisa los requisitos indicados.";
        Render();
    }

    private IProgress<InstallationProgress> InstallerProgress()
    {
        // Progress can be created only inside RunAsync; the current source is captured so that
        // reports from an older operation can be recognised.
        var owner = operation ?? throw new InvalidOperationException("No active operation.");
        var token = owner.Token;
        return new ActiveOperationProgress<InstallationProgress>(
            () => !IsDisposed && ReferenceEquals(operation, owner) && !token.IsCancellationRequested,
            item =>
            {
                connection.Text = ComponentName(item.Component) + " · " + StageName(item.Stage);
                if (item.TotalBytes is > 0)
                {
                    progress.Style = ProgressBarStyle.Continuous;
                    // Percent of bytes done, clamped to 0–100; for example, 50 of 200 bytes gives
                    // 25.
                    progress.Value = (int)Math.Clamp(item.BytesCompleted * 100 / item.TotalBytes.Value, 0, 100);
                }
                else progress.Style = ProgressBarStyle.Marquee;
                // Only the first report of a stage (zero bytes done) is logged, so download ticks
                // do not flood the log.
                if (item.BytesCompleted == 0) Log($"{ComponentName(item.Component)}: {StageName(item.Stage)}");
            });
    }

    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // A second click while busy is ignored rather than queued.
        if (operation is not null) return;
        operation = new();
        SetBusy(true);
        try { await action(operation.Token); }
        catch (Exception exception)
        {
            // Errors, including cancellation, end up here, so an action can throw to abort without
            // leaving the window in a broken state.
            connection.Text = "La operación no se completó. Los componentes ya instalados siguen disponibles.";
            Log(FriendlyError.Describe(exception));
        }
        finally
        {
            // Resetting `operation` before SetBusy and Render lets them re-enable the buttons;
            // Close runs last so FormClosing sees no operation and lets the form close.
            operation.Dispose(); operation = null;
            progress.Style = ProgressBarStyle.Continuous; progress.Value = 0;
            SetBusy(false);
            Render();
            if (closeAfterOperation) Close();
        }
    }

    /// <summary>
    /// Busy mode disables the action buttons; it never re-enables the open buttons, because Render
    /// decides those from the inventory.
    /// </summary>
    private void SetBusy(bool busy)
    {
        pair.Enabled = !busy;
        refresh.Enabled = !busy && config.IsPaired;
        install.Enabled = !busy && config.IsPaired;
        cancel.Visible = busy; cancel.Enabled = busy;
        provision.Enabled = !busy;
        if (busy)
        {
            progress.Style = ProgressBarStyle.Marquee;
            openRestaurant.Enabled = openPrint.Enabled = support.Enabled = false;
        }
    }

    private void Render()
    {
        // Unpaired devices get the welcome text; paired ones show the tenant, branch, role and
        // device name, with defaults when names are missing.
        company.Text = !config.IsPaired ? "Todo listo para configurar tu equipo" : (config.TenantName ?? "Empresa vinculada");
        context.Text = !config.IsPaired ? "Restaurante, impresión y soporte en un solo lugar." : $"{config.SiteName ?? "Sucursal"}  ·  {RoleName(config.Role)}  ·  {config.DeviceName}";
        pair.Visible = true;
        pair.Text = config.IsPaired ? "Vincular de nuevo" : "Vincular este equipo";
        refresh.Visible = config.IsPaired;
        install.Enabled = operation is null && config.IsPaired;
        cancel.Visible = operation is not null;
        IReadOnlyList<InstalledComponent> inventory;
        // An unreadable inventory is treated as empty and logged, so rendering still finishes.
        try { inventory = installer.GetInventory(); }
        catch (Exception exception) { inventory = []; Log("No se pudo leer el estado de los componentes: " + FriendlyError.Describe(exception)); }
        var restaurant = config.Role == DeviceRole.RestaurantServer ? Component.RestaurantServer : Component.RestaurantWorkstation;
        // Restaurant operations belong to every role except Office; printing only when the flag is
        // explicitly true.
        RenderModule(Module.RestaurantOperations, restaurant, restaurantState, openRestaurant, inventory, config.IsPaired && config.Role is not DeviceRole.Office);
        RenderModule(Module.Printing, Component.PrintAgent, printingState, openPrint, inventory, config.IsPaired && config.HandlesPrinting == true);
        RenderModule(Module.RemoteSupport, Component.Support, supportState, support, inventory, config.IsPaired);
        var server = inventory.FirstOrDefault(item => item.Component == Component.RestaurantServer && item.TenantId == config.TenantId);
        // The prepare button appears only on a Server device with a server entry for this tenant,
        // and only when the policy enables restaurant operations.
        provision.Visible = server is not null && config.Role == DeviceRole.RestaurantServer && lastPolicy?.Enables(Module.RestaurantOperations) == true;
        provision.Text = server?.State == InstallationState.Installed ? "Verificar" : "Preparar";
        provision.Enabled = operation is null;
        // The open button is hidden only while the server still needs preparation; with no server
        // entry it stays visible.
        openRestaurant.Visible = server?.State != InstallationState.RequiresProvisioning;
    }

    private void RenderModule(Module module, Component component, Label label, Button button, IReadOnlyList<InstalledComponent> inventory, bool selected)
    {
        // Takes the first entry for the component of any tenant; the tenant check further down
        // handles entries left by another company.
        var installed = inventory.FirstOrDefault(x => x.Component == component);
        // The checks run in priority order and stop at the first match: unpaired, no policy,
        // module not enabled, another role assigned, not installed, then the installed state and
        // version.
        if (!config.IsPaired) label.Text = "Disponible según los módulos de tu empresa. Vincula este equipo para comenzar.";
        else if (lastPolicy is null) label.Text = "Actualiza la configuración para consultar la autorización.";
        else if (!lastPolicy.Enables(module)) label.Text = "Módulo no habilitado para esta empresa.";
        else if (!selected) label.Text = "Habilitado para la empresa. Este equipo tiene otra función asignada.";
        else if (installed is null) label.Text = "Autorizado para este equipo.\nPendiente de instalación.";
        else label.Text = StateName(installed.State) + " · " + installed.Version + (module == Module.RemoteSupport ? "\nSe abre solo cuando lo solicites." : module == Module.Printing ? "\nVincula las impresoras con la misma empresa." : "\nDisponible en red local sin internet.");
        // An entry from another tenant replaces whatever text was chosen above.
        if (installed is not null && installed.TenantId != config.TenantId) label.Text = "Hay una instalación de otra empresa. Revisa sus datos y vinculación antes de continuar.";
        var localReady = selected && installed?.State == InstallationState.Installed && installed.TenantId == config.TenantId && lastPolicy is not null;
        // The restaurant button stays enabled for a local install even when the policy no longer
        // enables the module; other modules also need the module enabled.
        button.Enabled = operation is null && localReady && (module == Module.RestaurantOperations || lastPolicy!.Enables(module));
        if (localReady && module == Module.RestaurantOperations && lastPolicy?.Enables(module) != true)
            label.Text = "Restaurante instalado disponible. Las nuevas instalaciones están deshabilitadas.";
    }

    /// <summary>
    /// Restaurant components open in a RestaurantWindow at the installer's launch URI; other
    /// components are started by the installer.
    /// </summary>
    private async Task LaunchAsync(Component component, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            connection.Text = "Verificando " + ComponentName(component) + "…";
            if (component is Component.RestaurantServer or Component.RestaurantWorkstation)
            {
                // Opening the restaurant window requires a verified policy, which is passed into
                // the window.
                if (lastPolicy is null) throw new InvalidDataException("La configuración guardada no es válida.");
                var uri = installer.GetRestaurantLaunchUri(component, config.Role, config.TenantId!.Value);
                var window = new RestaurantWindow(lastPolicy, uri, false);
                window.Show(this);
            }
            else
            {
                // The print agent's trusted server certificate is updated from the current policy
                // before it starts.
                if (component == Component.PrintAgent) UpdatePrintTrust();
                await installer.LaunchAsync(component, config.Role, ct);
            }
            connection.Text = ComponentName(component) + " abierto.";
            Log("Abriendo " + ComponentName(component) + ".");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception exception)
        {
            connection.Text = "No se pudo abrir " + ComponentName(component) + ". Revisa el detalle.";
            Log(FriendlyError.Describe(exception));
            MessageBox.Show(this, FriendlyError.Describe(exception), "No se pudo abrir el componente", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void UpdatePrintTrust()
    {
        // Skipped for Office devices and when the policy lacks the certificate hash or expiry.
        if (config.Role == DeviceRole.Office || lastPolicy?.RestaurantCertificateSha256 is null || lastPolicy.RestaurantCertificateExpiresAt is null) return;
        installer.UpdatePrintServerCertificate(
            config.TenantId!.Value,
            new Uri(lastPolicy.RestaurantUrl),
            lastPolicy.RestaurantCertificateSha256,
            lastPolicy.RestaurantCertificateExpiresAt.Value);
    }

    private static void OpenUri(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });

    /// <summary>
    /// Carriage returns are removed and the text is trimmed, then each entry gets a local HH:mm
    /// time and a CRLF line ending.
    /// </summary>
    private void Log(string text) => log.AppendText($"{DateTime.Now:HH:mm}  {text.Replace("\r", "").Trim()}\r\n");

    /// <summary>
    /// Unknown stage names are shown unchanged.
    /// </summary>
    private static string StageName(string stage) => stage switch
    {
        "Download" => "Copiando o descargando",
        "Extract" => "Preparando archivos",
        "Installed" => "Instalado",
        "RequiresProvisioning" => "Requiere preparación",
        "Failed" => "Requiere atención",
        "Provisioning" => "Preparando servidor local",
        _ => stage
    };

    private static string RoleName(DeviceRole role) => role switch
    {
        DeviceRole.Office => "Oficina",
        DeviceRole.RestaurantServer => "Servidor de restaurante",
        DeviceRole.Cashier => "Caja",
        DeviceRole.Kitchen => "Cocina",
        DeviceRole.Waiter => "Mesero",
        _ => "Equipo"
    };

    private static string ComponentName(Component component) => component switch
    {
        Component.RestaurantServer => "Servidor de restaurante",
        Component.RestaurantWorkstation => "Acceso al restaurante",
        Component.PrintAgent => "Agente de impresión",
        Component.Support => "BrimezoSoporte",
        _ => "Componente"
    };

    /// <summary>
    /// Every state other than the two named ones is shown as needing attention.
    /// </summary>
    private static string StateName(InstallationState state) => state switch
    {
        InstallationState.Installed => "Instalado",
        InstallationState.RequiresProvisioning => "Requiere preparación",
        _ => "Requiere atención"
    };

    protected override void Dispose(bool disposing)
    {
        // Cancels any running operation and releases the shared HTTP client, which the installer
        // also uses.
        if (disposing) { operation?.Cancel(); downloadClient.Dispose(); }
        base.Dispose(disposing);
    }
}
