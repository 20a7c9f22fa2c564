/*
 * Stand-in for the QuestPDF package (not served here), namespace QuestPDF.Infrastructure: the
 * container interfaces, the text style, the units and the image scaling that
 * CfdiPagoPdfGenerator names. The layout and drawing live in Elements.cs.
 */
namespace QuestPDF.Infrastructure
{
    /// <summary>A slot in the layout that takes one element (decorator, column, row, table, text or image).</summary>
    public interface IContainer
    {
    }

    /// <summary>The document being composed: it takes the page templates.</summary>
    public interface IDocumentContainer
    {
    }

    public enum Unit
    {
        Centimetre
    }

    public enum ImageScaling
    {
        /// <summary>The image keeps its proportions and is as large as the space allows.</summary>
        FitArea
    }

    /// <summary>
    /// Text style. Each setting left unset is taken from the page's default style, so a span only
    /// changes what it names. Styles are immutable: every change returns a new style.
    /// </summary>
    public class TextStyle
    {
        internal string Family { get; private set; }
        internal float? Size { get; private set; }
        internal bool? IsBold { get; private set; }
        internal bool? IsItalic { get; private set; }
        internal string Color { get; private set; }

        public static TextStyle Default { get; } = new TextStyle();

        internal TextStyle WithFamily(string value) => Change(s => s.Family = value);
        internal TextStyle WithSize(float value) => Change(s => s.Size = value);
        internal TextStyle WithBold(bool value) => Change(s => s.IsBold = value);
        internal TextStyle WithItalic(bool value) => Change(s => s.IsItalic = value);
        internal TextStyle WithColor(string value) => Change(s => s.Color = value);

        /// <summary>This style's settings, with the unset ones taken from <paramref name="parent"/>.</summary>
        internal TextStyle Over(TextStyle parent) => parent is null ? this : Change(s =>
        {
            s.Family ??= parent.Family;
            s.Size ??= parent.Size;
            s.IsBold ??= parent.IsBold;
            s.IsItalic ??= parent.IsItalic;
            s.Color ??= parent.Color;
        });

        private TextStyle Change(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }
    }
}
