/*
 * The pairing dialog. When shown it asks the server for a pairing code, shows it, and polls the
 * claim every three seconds until an administrator enters the code in Brimezo, the code expires or
 * the dialog closes. An authorized claim is accepted only for the expected tenant
 * (BindingGuard.AcceptClaim); its agent id, token, names and tenant are then stored in the shared
 * Configuracion and saved, and the dialog closes with OK. Closing cancels any pending request.
 */
using System.Drawing;
using System.Windows.Forms;
using Brimezo.Shared.Impresion;

namespace Brimezo.PrintAgent.UI;

/// <summary>Muestra el código que un administrador captura en Brimezo para vincular este equipo.</summary>
sealed class FormVinculacion : Form
{
    private static readonly TimeSpan IntervaloSondeo = TimeSpan.FromSeconds(3);

    private readonly Configuracion _config;
    private readonly CancellationTokenSource _vida = new();
    private readonly Label _codigo = new() { Text = "Solicitando…", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 28, FontStyle.Bold) };
    private readonly Label _estado = new() { Text = "Conectando con Brimezo…", Dock = DockStyle.Fill };
    private readonly Button _otro = new() { Text = "Solicitar otro código", Width = 160, Enabled = false };
    private bool _ocupado;

    public FormVinculacion(Configuracion config)
    {
        _config = config;
        Text = "Vincular con Brimezo · Agente de impresión";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 300);
        AutoScaleMode = AutoScaleMode.Dpi;
        Icon = Iconos.Base;

        var tabla = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(16), ColumnCount = 1, RowCount = 5 };
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 70));
        tabla.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        tabla.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        tabla.Controls.Add(new Label
        {
            Text = "En Brimezo abre Configuraciones › Impresoras, elige «Vincular equipo» y captura este código:",
            Dock = DockStyle.Fill
        }, 0, 0);
        tabla.Controls.Add(_codigo, 0, 1);
        tabla.Controls.Add(_estado, 0, 2);
        tabla.Controls.Add(new Label { Text = _config.Servidor, Dock = DockStyle.Fill, ForeColor = SystemColors.GrayText, AutoEllipsis = true }, 0, 3);

        var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Width = 90 };
        _otro.Click += async (_, _) => await VincularAsync();
        var acciones = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        acciones.Controls.Add(cancelar);
        acciones.Controls.Add(_otro);
        tabla.Controls.Add(acciones, 0, 4);
        Controls.Add(tabla);
        CancelButton = cancelar;

        Shown += async (_, _) => await VincularAsync();
        // Cancela la solicitud o la espera en curso.
        FormClosing += (_, _) => _vida.Cancel();
    }

    private async Task VincularAsync()
    {
        if (_ocupado) return;
        _ocupado = true;
        _otro.Enabled = false;
        _codigo.Text = "Solicitando…";
        _estado.Text = "Conectando con Brimezo…";
        var ct = _vida.Token;
        try
        {
            // Sin vincular: el cliente no lleva credenciales, solo la confianza HTTPS guardada.
            using var cliente = new ClienteServidor(_config.Servidor, confianza: _config.Confianza);
            var inicio = await cliente.IniciarVinculacionAsync(ct);
            var expira = DateTime.SpecifyKind(inicio.ExpiraUtc, DateTimeKind.Utc);
            _codigo.Text = inicio.Codigo;
            _estado.Text = $"Esperando la autorización en Brimezo.\nEl código vence a las {expira.ToLocalTime():HH:mm}.";
            Registro.Info($"Vinculación iniciada; código vigente hasta {expira.ToLocalTime():HH:mm}.");

            while (DateTime.UtcNow < expira)
            {
                await Task.Delay(IntervaloSondeo, ct);
                var reclamo = await cliente.ReclamarVinculacionAsync(inicio, ct);
                if (reclamo.Estado == EstadoVinculacion.Pendiente) continue;
                // Cualquier otra respuesta sin credenciales es un código vencido o ya usado.
                if (reclamo.AgenteId is null || string.IsNullOrEmpty(reclamo.Token)) break;

                if (!BindingGuard.AcceptClaim(_config.InquilinoEsperado, reclamo.InquilinoId))
                {
                    Registro.Error($"Vinculación rechazada: la empresa {reclamo.InquilinoId} no es la esperada ({_config.InquilinoEsperado}).");
                    _codigo.Text = "Empresa distinta";
                    _estado.Text = "El código se autorizó en otra empresa. Solicita otro código y autorízalo en la empresa correcta.";
                    return;
                }

                _config.AgenteId = reclamo.AgenteId;
                _config.Token = reclamo.Token;
                _config.NombreAgente = reclamo.NombreAgente;
                _config.Empresa = reclamo.Empresa;
                _config.InquilinoId = reclamo.InquilinoId;
                _config.Guardar();
                Registro.Info($"Vinculado como {reclamo.NombreAgente} ({reclamo.Empresa}).");
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            _codigo.Text = "Código vencido";
            _estado.Text = "Solicita otro código para continuar.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Registro.Error("La vinculación falló.", ex);
            _codigo.Text = "Sin vincular";
            _estado.Text = "No se pudo vincular: " + ex.Message;
        }
        finally
        {
            _ocupado = false;
            // El diálogo pudo cerrarse mientras se esperaba al servidor.
            if (!IsDisposed) _otro.Enabled = true;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _vida.Dispose();
        base.Dispose(disposing);
    }
}
