/*
 * Shared colours, body font and a button factory give every window the same look; primary buttons
 * are blue with white text and the others white with navy text.
 */
namespace BravoTro.Windows;

internal static class Palette
{
    public static readonly Color Navy = Color.FromArgb(23, 43, 64);
    public static readonly Color Blue = Color.FromArgb(31, 105, 210);
    public static readonly Color Background = Color.FromArgb(243, 246, 250);
    public static readonly Color Surface = Color.White;
    public static readonly Color Muted = Color.FromArgb(88, 104, 121);
    public static readonly Font Body = new("Segoe UI", 10F);

    /// <summary>
    /// Each call returns a new Button; UseVisualStyleBackColor is off so that BackColor is actually
    /// painted.
    /// </summary>
    public static Button Button(string text, bool primary = false) => new()
    {
        Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Blue : Surface,
        ForeColor = primary ? Color.White : Navy, UseVisualStyleBackColor = false,
        AutoSize = true, Height = 40, MinimumSize = new(104, 38), Padding = new(12, 5, 12, 5),
        Margin = new(4), Cursor = Cursors.Hand
    };
}
