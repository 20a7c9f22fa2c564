/*
 * Builds a small fixed-size modal form on the fly, with a label, a prefilled text box and OK and
 * Cancel buttons. It returns the text on OK and null otherwise.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Brimezo.PrintAgent.UI;

/// <summary>
/// Cuadros de diálogo chiquitos que no justifican escribir un formulario aparte.
/// </summary>
static class Dialogos
{
    /// <summary>Pide un texto corto. Devuelve null si el operario cancela.</summary>
    public static string? Pedir(string titulo, string etiqueta, string valor)
    {
        using var form = new Form
        {
            Text = titulo,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(420, 120),
            AutoScaleMode = AutoScaleMode.Dpi,
            // El mismo ícono de la bandeja, no el del EXE.
            Icon = Iconos.Base
        };

        var lbl = new Label { Text = etiqueta, Left = 12, Top = 12, AutoSize = true };
        var txt = new TextBox { Text = valor, Left = 12, Top = 36, Width = 396 };
        // Each button's DialogResult closes the form with that result; closing with the window's X
        // counts as Cancel and returns null.
        var ok = new Button { Text = "Aceptar", DialogResult = DialogResult.OK, Left = 252, Top = 76, Width = 75 };
        var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 333, Top = 76, Width = 75 };

        form.Controls.AddRange([lbl, txt, ok, cancelar]);
        // Enter triggers OK and Escape triggers Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancelar;

        // The text is returned as typed, with no trimming or validation; the caller checks it, as
        // CambiarServidor does.
        return form.ShowDialog() == DialogResult.OK ? txt.Text : null;
    }
}
