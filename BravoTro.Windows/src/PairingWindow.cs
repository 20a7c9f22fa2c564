/*
 * Runs the pairing dialog for this computer. When the window is shown it fetches the server's
 * signing key, starts a pairing request and displays the returned code. It then polls every three
 * seconds until an administrator approves, the code expires or the window closes. An approved
 * claim must carry a policy that verifies against that key for the returned tenant, device and
 * channel. Only then is a new configuration built, saved through the store, exposed as
 * PairedConfiguration and returned as DialogResult OK. The busy flag keeps two polling loops from
 * running at once, and the lifetime token, cancelled on close, ends the loop.
 */
namespace BravoTro.Windows;

using System.Diagnostics;
using System.Security.Cryptography;
using BravoTro.Core;

internal sealed class PairingWindow : Form
{
    /// <summary>
    /// Starting configuration; its server, channel and device name are copied unchanged into the
    /// paired result.
    /// </summary>
    private readonly DesktopConfiguration current;
    private readonly ConfigurationStore store;
    /// <summary>
    /// Cancelled on FormClosing and disposed in Dispose; its token aborts pending requests and the
    /// poll delay.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Label code = new() { Text = "Solicitando…", Font = new("Segoe UI", 32, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, ForeColor = Palette.Blue };
    private readonly Label status = new() { Text = "Conectando con Brimezo…", Dock = DockStyle.Fill, AutoSize = true, ForeColor = Palette.Muted, MaximumSize = new(510, 0) };
    private readonly Button open = Palette.Button("Abrir Brimezo para autorizar", true);
    private readonly Button retry = Palette.Button("Solicitar otro código");
    /// <summary>
    /// Set once a code is issued; the primary button opens it in the default browser through shell
    /// execute.
    /// </summary>
    private Uri? approval;
    /// <summary>
    /// Guards against re-entry from both the Shown event and the retry button.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Stays null unless an approved, verified policy was saved; callers read it after DialogResult
    /// OK.
    /// </summary>
    public DesktopConfiguration? PairedConfiguration { get; private set; }

    public PairingWindow(DesktopConfiguration configuration, ConfigurationStore configurationStore)
    {
        current = configuration; store = configurationStore;
        Text = "Vincular este equipo · BravoTro"; StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; ClientSize = new(580, 440); BackColor = Palette.Surface; Font = Palette.Body;
        TableLayoutPanel table = new() { Dock = DockStyle.Fill, Padding = new(28), ColumnCount = 1, RowCount = 6 };
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        table.Controls.Add(new Label { Text = "Un administrador debe autorizar este equipo.\nEn Brimezo elegirá la empresa, sucursal y función.", Dock = DockStyle.Fill, AutoSize = true }, 0, 0);
        table.Controls.Add(code, 0, 1);
        // The button stays disabled until an approval address exists.
        open.Enabled = false; open.Dock = DockStyle.Fill; open.Click += (_, _) => { if (approval is not null) Process.Start(new ProcessStartInfo(approval.AbsoluteUri) { UseShellExecute = true }); }; table.Controls.Add(open, 0, 2);
        table.Controls.Add(status, 0, 3);
        table.Controls.Add(new Label { Text = current.Server, Dock = DockStyle.Fill, ForeColor = Palette.Muted, AutoEllipsis = true }, 0, 4);
        FlowLayoutPanel actions = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        Button cancel = Palette.Button("Cancelar"); cancel.Click += (_, _) => Close();
        // The retry button is re-enabled only in the finally block, after an attempt ends.
        retry.Enabled = false; retry.Click += async (_, _) => await BeginPairingAsync();
        actions.Controls.Add(cancel); actions.Controls.Add(retry); table.Controls.Add(actions, 0, 5);
        Controls.Add(table); CancelButton = cancel;
        // The first attempt starts when the window is shown, so the labels exist before they are
        // changed.
        Shown += async (_, _) => await BeginPairingAsync();
        // Cancelling makes a pending Delay or request throw OperationCanceledException, which the
        // filtered catch swallows silently.
        FormClosing += (_, _) => lifetime.Cancel();
    }

    private async Task BeginPairingAsync()
    {
        if (busy) return;
        busy = true; retry.Enabled = false; open.Enabled = false; code.Text = "Solicitando…";
        // The token is captured once so the cancellation filter below tests the same source the
        // calls used.
        var ct = lifetime.Token;
        try
        {
            using ApiClient api = new(current.Server);
            var trusted = await api.PublicKeyAsync(ct);
            // The key must belong to this channel and carry a key id, and its PEM text must be 1
            // to 16383 characters long.
            if (trusted.Channel != current.Channel
                || string.IsNullOrWhiteSpace(trusted.KeyId)
                || trusted.PublicKeyPem?.Length is not (> 0 and < 16_384))
                throw new InvalidDataException("La clave del servidor no corresponde a este entorno.");
            using RSA key = RSA.Create();
            key.ImportFromPem(trusted.PublicKeyPem);
            // Keys shorter than 2048 bits are rejected even though they parse.
            if (key.KeySize < 2048) throw new CryptographicException("La clave del servidor no es válida.");

            var version = typeof(PairingWindow).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
            var started = await api.StartAsync(new(current.DeviceName, version, current.Channel), ct);
            // Expiry must lie in the future but no more than one hour ahead, which bounds how long
            // the loop below can run.
            if (started.PairingId == Guid.Empty || string.IsNullOrWhiteSpace(started.PollSecret)
                || started.PollSecret.Length > 512
                || string.IsNullOrWhiteSpace(started.Code) || started.Code.Length > 30
                || started.ExpiresAt <= DateTimeOffset.UtcNow || started.ExpiresAt > DateTimeOffset.UtcNow.AddHours(1))
                throw new InvalidDataException("El servidor devolvió un código de vinculación inválido.");
            code.Text = started.Code;
            approval = new Uri(ServerAddress.ParseOrigin(current.Server), "bravotro?code=" + Uri.EscapeDataString(started.Code));
            open.Enabled = true;

            while (!ct.IsCancellationRequested && DateTimeOffset.UtcNow < started.ExpiresAt)
            {
                status.Text = $"Esperando la aprobación del administrador.\nEl código vence a las {started.ExpiresAt.ToLocalTime():HH:mm}.";
                // The delay runs before each claim, so the first claim is sent three seconds after
                // the code appears.
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                var state = await api.ClaimAsync(new(started.PairingId, started.PollSecret), ct);
                // A Completed status ends polling without building a configuration, so control
                // reaches the expired-code message.
                if (state.Status == PairingStatus.Completed) break;
                if (state.Status == PairingStatus.Pending) continue;
                // Any status other than Approved, or an approval missing ids, secret or policy,
                // throws and is shown by the general catch.
                if (state.Status != PairingStatus.Approved
                    || state.TenantId is not { } tenantId || state.DeviceId is not { } deviceId
                    || string.IsNullOrWhiteSpace(state.DeviceSecret) || state.DeviceSecret.Length > 512
                    || state.Policy is null)
                    throw new InvalidDataException("La vinculación recibida está incompleta. Solicita otro código.");
                // One timestamp is used both to verify the policy and as the stored verification
                // time.
                DateTimeOffset verifiedAt = DateTimeOffset.UtcNow;
                var policy = VerifiedDevicePolicy.Verify(state.Policy, key, tenantId, deviceId, current.Channel, verifiedAt);
                // A verified policy without a role or printing flag is refused.
                if (policy.ApprovedRole is null || policy.HandlesPrinting is null)
                    throw new InvalidDataException("La autorización no incluye la función de este equipo.");
                // Identity and secret come from the claim, while names, role, printing flag and
                // restaurant address come from the verified policy, with the tenant name falling
                // back to the claim's. The signed policy and the key that verified it are stored
                // too.
                PairedConfiguration = new DesktopConfiguration
                {
                    Server = current.Server, Channel = current.Channel, DeviceName = current.DeviceName,
                    DeviceId = deviceId, TenantId = tenantId, DeviceSecret = state.DeviceSecret,
                    TenantName = policy.TenantName ?? state.TenantName, SiteName = policy.SiteName,
                    PublicKeyPem = trusted.PublicKeyPem, KeyId = trusted.KeyId, Policy = state.Policy,
                    PolicyVerifiedAt = verifiedAt, Role = policy.ApprovedRole.Value,
                    HandlesPrinting = policy.HandlesPrinting.Value, RestaurantUrl = policy.RestaurantUrl
                };
                // Saving happens before DialogResult is set, so a failed save leaves the dialog
                // open with the error shown.
                store.Save(PairedConfiguration);
                DialogResult = DialogResult.OK; Close(); return;
            }
            // Reached when the expiry passes or a Completed status ends the loop.
            code.Text = "Código vencido"; status.Text = "Solicita un nuevo código para continuar.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The hint covers a pairing that was approved on the server even though this side
            // failed.
            code.Text = "Sin vincular"; status.Text = FriendlyError.Describe(ex) + "\nSi ya fue aprobado, solicita otro código y revoca el registro anterior desde Brimezo.";
        }
        finally
        {
            busy = false;
            // The form may have been closed and disposed while an await was pending, so its
            // controls are touched only if it still exists.
            if (!IsDisposed) { retry.Enabled = true; open.Enabled = false; }
        }
    }

    /// <summary>
    /// Disposes the token source that cancels pending pairing work.
    /// </summary>
    protected override void Dispose(bool disposing) { if (disposing) lifetime.Dispose(); base.Dispose(disposing); }
}
