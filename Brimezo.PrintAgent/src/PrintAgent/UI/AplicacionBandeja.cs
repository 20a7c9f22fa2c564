/*
 * Builds the tray application around a single ServicioAgente: a NotifyIcon whose context menu
 * links, unlinks, changes the server, toggles start with Windows, opens the log, prints a local
 * test page, asks for a check and exits. The service raises Cambio and Aviso on its background
 * thread; both are posted to the captured UI context, where Actualizar repaints the icon and texts
 * and MostrarGlobo shows balloons. On first run the constructor turns on start with Windows. It
 * then starts the service if the PC is linked. Otherwise it opens the linking dialog, or in
 * background mode only shows a balloon. Exiting hides the icon, disposes the service and ends the
 * message loop.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Brimezo.PrintAgent.Impresion;

namespace Brimezo.PrintAgent.UI;

/// <summary>
/// La aplicación de la bandeja: ícono, menú del botón derecho y la ventana de vinculación.
/// </summary>
sealed class AplicacionBandeja : ApplicationContext
{
    private readonly Configuracion _config;
    private readonly ServicioAgente _servicio;
    private readonly SynchronizationContext _ui;
    private readonly NotifyIcon _icono;

    private readonly ToolStripMenuItem _estado, _detalle;
    private readonly ToolStripMenuItem _vincular, _servidor, _prueba, _inicio, _desvincular;
    private FormVinculacion? _formVinculacion;

    public AplicacionBandeja(Configuracion config, bool segundoPlano)
    {
        _config = config;
        // Every service event is posted through this context, so controls are only touched on the
        // UI thread.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _servicio = new ServicioAgente(config);

        // These two items are disabled because they only show state, not actions.
        _estado = new ToolStripMenuItem { Enabled = false, Font = new Font(SystemFonts.MenuFont!, FontStyle.Bold) };
        _detalle = new ToolStripMenuItem { Enabled = false };
        _vincular = new ToolStripMenuItem("Vincular con Brimezo…", null, (_, _) => MostrarVinculacion());
        _servidor = new ToolStripMenuItem("", null, (_, _) => CambiarServidor());
        _prueba = new ToolStripMenuItem("Imprimir página de prueba local");
        // The check mark is set from InicioWindows.Activo each time the menu opens, so clicking
        // does not toggle it on its own.
        _inicio = new ToolStripMenuItem("Iniciar con Windows", null, (_, _) => AlternarInicio()) { CheckOnClick = false };
        _desvincular = new ToolStripMenuItem("Desvincular este equipo…", null, async (_, _) => await DesvincularAsync());

        var menu = new ContextMenuStrip();
        menu.Items.AddRange(
        [
            _estado, _detalle,
            new ToolStripSeparator(),
            _vincular,
            _prueba,
            new ToolStripMenuItem("Revisar trabajos ahora", null, (_, _) => _servicio.Revisar()),
            new ToolStripSeparator(),
            _servidor,
            _inicio,
            new ToolStripMenuItem("Abrir registro", null, (_, _) => AbrirRegistro()),
            _desvincular,
            new ToolStripSeparator(),
            new ToolStripMenuItem("Salir", null, async (_, _) => await SalirAsync())
        ]);
        // Rebuilding on every opening keeps the state, server and printer list current.
        menu.Opening += (_, _) => PrepararMenu();

        _icono = new NotifyIcon
        {
            Icon = Iconos.SinVincular,
            Visible = true,
            ContextMenuStrip = menu,
            Text = "Brimezo · Impresión"
        };
        // Doble clic: si falta el vínculo abre la vinculación; si no, muestra el estado.
        _icono.DoubleClick += (_, _) =>
        {
            if (!_config.Vinculado) MostrarVinculacion();
            else MostrarGlobo("Agente de impresión", _servicio.Detalle, false);
        };

        // Post rather than a direct call, because these events fire on the service's loop thread.
        _servicio.Cambio += () => _ui.Post(_ => Actualizar(), null);
        _servicio.Aviso += (titulo, mensaje, error) => _ui.Post(_ => MostrarGlobo(titulo, mensaje, error), null);

        // La primera vez se deja encendido solo: para eso vive el agente.
        if (!_config.PrimeraEjecucionHecha)
        {
            // A failure is only logged, and the flag is still saved, so it is not tried again on
            // later runs.
            try { InicioWindows.Activo = true; }
            catch (Exception ex) { Registro.Error("No se pudo registrar el inicio con Windows.", ex); }
            _config.PrimeraEjecucionHecha = true;
            _config.Guardar();
        }

        Actualizar();

        // The linking dialog is posted so it opens once the message loop runs, after this
        // constructor returns.
        if (_config.Vinculado)
            _servicio.Iniciar();
        else if (!segundoPlano)
            _ui.Post(_ => MostrarVinculacion(), null);
        else
            MostrarGlobo("Agente de impresión Brimezo", "Este equipo no está vinculado. Doble clic en el ícono para vincularlo.", false);
    }

    /// <summary>Pinta el ícono y los textos según en qué estado está el agente.</summary>
    private void Actualizar()
    {
        // Conectando shares the disconnected icon; any other state, including SinVincular, falls
        // into the last case.
        var (icono, palabra) = _servicio.Estado switch
        {
            EstadoAgente.EnLinea => (Iconos.EnLinea, "En línea"),
            EstadoAgente.Imprimiendo => (Iconos.Trabajando, "Imprimiendo"),
            EstadoAgente.Conectando => (Iconos.Desconectado, "Conectando…"),
            EstadoAgente.Desconectado => (Iconos.Desconectado, "Sin conexión"),
            _ => (Iconos.SinVincular, "Sin vincular")
        };

        _icono.Icon = icono;
        // El texto del ícono se recorta a 63 caracteres.
        var texto = "Brimezo · " + palabra +
                    (_config.NombreAgente != null ? " · " + _config.NombreAgente : "");
        _icono.Text = texto.Length > 63 ? texto[..63] : texto;

        _estado.Text = "Agente de impresión Brimezo · " + palabra;
        // Si no hay detalle disponible (nunca conectó), el equipo al menos sabe qué versión corre.
        _detalle.Text = string.IsNullOrEmpty(_servicio.Detalle) ? "v" + VersionAgente.Actual : _servicio.Detalle;
    }

    private void PrepararMenu()
    {
        // Refreshes the status texts just before the menu is shown.
        Actualizar();

        _vincular.Visible = !_config.Vinculado;
        _desvincular.Visible = _config.Vinculado;
        // Only the host part of the address is shown.
        _servidor.Text = $"Servidor: {new Uri(_config.Servidor).Host}…";
        _servidor.Enabled = !_config.Vinculado; // para cambiarlo, primero se desvincula
        _inicio.Checked = InicioWindows.Activo;

        // Cleared first, because the submenu is rebuilt on every opening.
        _prueba.DropDownItems.Clear();
        try
        {
            var impresoras = CatalogoImpresoras.Listar();
            if (impresoras.Count == 0)
                _prueba.DropDownItems.Add(new ToolStripMenuItem("(no hay impresoras instaladas)") { Enabled = false });

            foreach (var i in impresoras)
            {
                // Each click handler keeps the name of its own printer.
                var nombre = i.Nombre;
                _prueba.DropDownItems.Add(new ToolStripMenuItem(
                    i.Predeterminada ? $"{nombre} (predeterminada)" : nombre,
                    null,
                    (_, _) => PruebaLocal(nombre)));
            }
        }
        catch (Exception ex)
        {
            // A listing failure is logged and the menu still opens with an empty test submenu.
            Registro.Error("No se pudieron listar las impresoras.", ex);
        }
    }

    private void MostrarVinculacion()
    {
        // Only one linking dialog exists at a time; a second request brings the open one to the
        // front.
        if (_formVinculacion != null)
        {
            _formVinculacion.Activate();
            return;
        }

        // ShowDialog blocks until the dialog closes, so the field points at the dialog only while
        // it is open.
        using var form = _formVinculacion = new FormVinculacion(_config);
        var ok = form.ShowDialog() == DialogResult.OK;
        _formVinculacion = null;

        if (!ok) return;

        MostrarGlobo("Equipo vinculado", $"{_config.NombreAgente} · {_config.Empresa}. Ya puede recibir impresiones.", false);
        // If the loop is already running, Iniciar does nothing.
        _servicio.Iniciar();
    }

    private async Task DesvincularAsync()
    {
        var r = MessageBox.Show(
            "Este equipo dejará de recibir impresiones de Brimezo hasta que se vincule de nuevo.\n\n" +
            "Para que el equipo desaparezca de la lista en Brimezo, quítalo también desde Impresoras.",
            "Desvincular equipo", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
        if (r != DialogResult.OK) return;

        // The loop is stopped before the credentials are cleared, so no connection keeps using
        // them.
        await _servicio.DetenerAsync();
        _config.Desvincular();
        _config.Guardar();
        Registro.Info("Desvinculado manualmente desde la bandeja.");
        Actualizar();
    }

    private void CambiarServidor()
    {
        var valor = Dialogos.Pedir("Servidor de Brimezo", "Dirección del servidor (https://…):", _config.Servidor);
        // Null means the operator cancelled.
        if (valor == null) return;

        var nuevo = Configuracion.NormalizarServidor(valor);
        // NormalizarServidor returns null when the address is rejected.
        if (nuevo == null)
        {
            MessageBox.Show("La dirección debe ser https:// (por ejemplo https://app.servidor.example).",
                "Servidor", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Saved at once; a loop re-reads the server at its next connection attempt.
        _config.Servidor = nuevo;
        _config.Guardar();
    }

    private void AlternarInicio()
    {
        try { InicioWindows.Activo = !InicioWindows.Activo; }
        catch (Exception ex) { MessageBox.Show("No se pudo cambiar el inicio con Windows: " + ex.Message, "Agente de impresión"); }
    }

    private static void AbrirRegistro()
    {
        // The folder is created so Explorer can always open it; the log file is selected only if
        // it exists.
        Directory.CreateDirectory(Configuracion.Carpeta);
        Process.Start(new ProcessStartInfo("explorer.exe", File.Exists(Registro.Archivo) ? $"/select,\"{Registro.Archivo}\"" : $"\"{Configuracion.Carpeta}\"") { UseShellExecute = true });
    }

    /// <summary>
    /// Imprime una hoja de prueba directo desde este equipo, sin pasar por el servidor: confirma solo
    /// que esta PC y esta impresora se entienden. Si esto falla, el problema es de la impresora o del
    /// controlador, no de Brimezo.
    /// </summary>
    private void PruebaLocal(string impresora)
    {
        try
        {
            // StandardPrintController prints without the progress dialog that PrintDocument shows
            // by default.
            using var doc = new PrintDocument { DocumentName = "Prueba local · Brimezo", PrintController = new StandardPrintController() };
            doc.PrinterSettings.PrinterName = impresora;
            doc.PrintPage += (_, e) =>
            {
                using var titulo = new Font("Segoe UI", 14, FontStyle.Bold);
                using var texto = new Font("Segoe UI", 9);
                var y = 10f;
                e.Graphics!.DrawString("Brimezo · Prueba local", titulo, Brushes.Black, 10, y);
                y += 30;
                foreach (var linea in new[]
                {
                    "Equipo: " + Environment.MachineName,
                    "Impresora: " + impresora,
                    "Agente: " + (_config.NombreAgente ?? "(sin vincular)"),
                    "Estado: " + _servicio.Detalle,
                    "Fecha: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Versión: " + VersionAgente.Actual
                })
                {
                    e.Graphics.DrawString(linea, texto, Brushes.Black, 10, y);
                    y += 18;
                }
            };
            // Printing runs on the UI thread; errors such as an invalid printer name land in the
            // catch.
            doc.Print();
            MostrarGlobo("Prueba enviada", "Se mandó una hoja de prueba a " + impresora + ".", false);
        }
        catch (Exception ex)
        {
            Registro.Error("Prueba local en " + impresora + " falló.", ex);
            MostrarGlobo("No se pudo imprimir", ex.Message, true);
        }
    }

    private void MostrarGlobo(string titulo, string mensaje, bool error)
    {
        // No acepta vacío ni nulo.
        _icono.ShowBalloonTip(5000, titulo, string.IsNullOrWhiteSpace(mensaje) ? " " : mensaje,
            error ? ToolTipIcon.Error : ToolTipIcon.Info);
    }

    private async Task SalirAsync()
    {
        // The icon is hidden first; disposing the service waits for its loop, and ExitThread then
        // ends the application context.
        _icono.Visible = false;
        await _servicio.DisposeAsync();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _icono.Dispose();
        base.Dispose(disposing);
    }
}
