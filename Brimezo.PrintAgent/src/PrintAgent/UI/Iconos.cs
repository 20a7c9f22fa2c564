/*
 * The tray and dialog icons, drawn in code: a rounded square in the state's colour with a white
 * "B". Each is drawn once, on first use.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Brimezo.PrintAgent.UI;

/// <summary>Íconos de la bandeja, uno por estado del agente.</summary>
static class Iconos
{
    public static Icon Base { get; } = Dibujar(Color.FromArgb(0, 94, 184));
    public static Icon SinVincular { get; } = Dibujar(Color.FromArgb(128, 128, 128));
    public static Icon EnLinea { get; } = Dibujar(Color.FromArgb(30, 140, 70));
    public static Icon Trabajando { get; } = Dibujar(Color.FromArgb(110, 60, 180));
    public static Icon Desconectado { get; } = Dibujar(Color.FromArgb(200, 120, 0));

    private static Icon Dibujar(Color color)
    {
        using var bmp = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bmp))
        using (var fondo = new SolidBrush(color))
        using (var letra = new Font(FontFamily.GenericSansSerif, 16, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var marco = new GraphicsPath())
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            marco.AddArc(1, 1, 10, 10, 180, 90);
            marco.AddArc(21, 1, 10, 10, 270, 90);
            marco.AddArc(21, 21, 10, 10, 0, 90);
            marco.AddArc(1, 21, 10, 10, 90, 90);
            marco.CloseFigure();
            g.FillPath(fondo, marco);
            g.DrawString("B", letra, Brushes.White, new RectangleF(0, 0, 32, 32),
                new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        }
        return Icon.FromHandle(bmp.GetHicon());
    }
}
