/*
 * Stand-in for the QuestPDF package (not served here): the layout engine behind the fluent API in
 * Fluent.cs. Each element measures its height for a given width, draws itself into a box, and
 * (columns, tables and the decorators around them) can split at a page break so the rest flows
 * onto the next page; table headers repeat on every page. The pages are written with
 * iTextSharp.LGPLv2.Core using the standard PDF fonts (Arial and other sans families map to
 * Helvetica), so no font files are needed.
 */
using iTextSharp.text.pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using PdfImage = iTextSharp.text.Image;

namespace QuestPDF.Elements
{
    internal abstract class Element
    {
        /// <summary>Height the element needs at this width.</summary>
        internal abstract float Measure(float width);

        /// <summary>Width the element would take if it could have up to <paramref name="max"/>.</summary>
        internal virtual float PreferredWidth(float max) => max;

        internal abstract void Draw(Canvas canvas, float x, float y, float width, float height);

        /// <summary>
        /// Splits the element so that <paramref name="head"/> fits in <paramref name="available"/>
        /// points; <paramref name="tail"/> goes on the next page. False when nothing can be split off.
        /// </summary>
        internal virtual bool TrySplit(float width, float available, out Element head, out Element tail)
        {
            head = tail = null;
            return false;
        }

        internal virtual IEnumerable<Element> Children => [];
    }

    /// <summary>A slot holding one child; the decorators derive from it.</summary>
    internal class Container : Element, IContainer
    {
        internal Element Child { get; private set; }

        protected virtual float Top => 0;
        protected virtual float Bottom => 0;
        protected virtual float Left => 0;
        protected virtual float Right => 0;

        internal T Put<T>(T element) where T : Element
        {
            if (Child is not null)
                throw new InvalidOperationException("El contenedor ya tiene contenido.");
            Child = element;
            return element;
        }

        internal override IEnumerable<Element> Children => Child is null ? [] : [Child];

        private float Inner(float width) => Math.Max(0, width - Left - Right);

        internal override float Measure(float width) => Top + Bottom + (Child?.Measure(Inner(width)) ?? 0);

        internal override float PreferredWidth(float max) => Left + Right + (Child?.PreferredWidth(Inner(max)) ?? 0);

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            DrawBehind(canvas, x, y, width, height);
            DrawChild(canvas, x + Left, y + Top, Inner(width), Math.Max(0, height - Top - Bottom));
            DrawOver(canvas, x, y, width, height);
        }

        protected virtual void DrawBehind(Canvas canvas, float x, float y, float width, float height) { }

        protected virtual void DrawChild(Canvas canvas, float x, float y, float width, float height) =>
            Child?.Draw(canvas, x, y, width, height);

        protected virtual void DrawOver(Canvas canvas, float x, float y, float width, float height) { }

        internal override bool TrySplit(float width, float available, out Element head, out Element tail)
        {
            head = tail = null;
            if (Child is null || !Child.TrySplit(Inner(width), available - Top - Bottom, out var childHead, out var childTail))
                return false;
            head = WithChild(childHead);
            tail = WithChild(childTail);
            return true;
        }

        private Container WithChild(Element child)
        {
            var copy = (Container)MemberwiseClone();
            copy.Child = child;
            return copy;
        }
    }

    internal class PaddingElement : Container
    {
        internal float PadTop, PadBottom, PadLeft, PadRight;

        protected override float Top => PadTop;
        protected override float Bottom => PadBottom;
        protected override float Left => PadLeft;
        protected override float Right => PadRight;
    }

    internal class BackgroundElement : Container
    {
        internal string Color;

        protected override void DrawBehind(Canvas canvas, float x, float y, float width, float height) =>
            canvas.FillRectangle(x, y, width, height, Color);
    }

    /// <summary>Lines along the sides of the box; they take no room from the content.</summary>
    internal class BorderElement : Container
    {
        internal float Top, Bottom, Left, Right;
        internal string Color = "#000000";

        protected override void DrawOver(Canvas canvas, float x, float y, float width, float height)
        {
            if (Top > 0) canvas.Line(x, y, x + width, y, Top, Color);
            if (Bottom > 0) canvas.Line(x, y + height, x + width, y + height, Bottom, Color);
            if (Left > 0) canvas.Line(x, y, x, y + height, Left, Color);
            if (Right > 0) canvas.Line(x + width, y, x + width, y + height, Right, Color);
        }
    }

    internal enum HorizontalAlignment
    {
        Center,
        Right
    }

    /// <summary>Gives the child only the width it needs and places it in the centre or on the right.</summary>
    internal class AlignElement : Container
    {
        internal HorizontalAlignment Horizontal;

        private float ChildWidth(float width) => Math.Min(Child?.PreferredWidth(width) ?? 0, width);

        internal override float Measure(float width) => Child?.Measure(ChildWidth(width)) ?? 0;

        protected override void DrawChild(Canvas canvas, float x, float y, float width, float height)
        {
            if (Child is null) return;
            var childWidth = ChildWidth(width);
            var offset = Horizontal == HorizontalAlignment.Right ? width - childWidth : (width - childWidth) / 2;
            Child.Draw(canvas, x + offset, y, childWidth, height);
        }
    }

    /// <summary>Items one under another with a fixed space between them.</summary>
    internal class ColumnElement : Element
    {
        internal List<Container> Items { get; private set; } = [];
        internal float Spacing;

        internal override IEnumerable<Element> Children => Items;

        internal override float Measure(float width) =>
            Items.Sum(i => i.Measure(width)) + Spacing * Math.Max(0, Items.Count - 1);

        internal override float PreferredWidth(float max) => Items.Count == 0 ? 0 : Items.Max(i => i.PreferredWidth(max));

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            foreach (var item in Items)
            {
                var itemHeight = item.Measure(width);
                item.Draw(canvas, x, y, width, itemHeight);
                y += itemHeight + Spacing;
            }
        }

        internal override bool TrySplit(float width, float available, out Element head, out Element tail)
        {
            head = tail = null;
            float used = 0;
            for (var i = 0; i < Items.Count; i++)
            {
                var gap = i > 0 ? Spacing : 0;
                var itemHeight = Items[i].Measure(width);
                if (used + gap + itemHeight <= available)
                {
                    used += gap + itemHeight;
                    continue;
                }

                // The item that doesn't fit is split if it can be; otherwise it starts the next page.
                var room = available - used - gap;
                if (room > 0 && Items[i].TrySplit(width, room, out var itemHead, out var itemTail))
                {
                    head = WithItems(Items.Take(i).Append((Container)itemHead));
                    tail = WithItems(Items.Skip(i + 1).Prepend((Container)itemTail));
                    return true;
                }
                if (i == 0)
                    return false;
                head = WithItems(Items.Take(i));
                tail = WithItems(Items.Skip(i));
                return true;
            }
            return false;
        }

        private ColumnElement WithItems(IEnumerable<Container> items) => new ColumnElement { Items = items.ToList(), Spacing = Spacing };
    }

    internal enum RowItemKind
    {
        Relative,
        Constant,
        Auto
    }

    /// <summary>
    /// Items side by side: constant items take their width, auto items the width their content
    /// needs, relative items share what is left by weight. Every item gets the row's full height.
    /// </summary>
    internal class RowElement : Element
    {
        private readonly List<(RowItemKind Kind, float Size, Container Item)> items = [];

        internal Container Add(RowItemKind kind, float size)
        {
            var item = new Container();
            items.Add((kind, size, item));
            return item;
        }

        internal override IEnumerable<Element> Children => items.Select(i => i.Item);

        private float[] Widths(float width)
        {
            var widths = new float[items.Count];
            var remaining = width - items.Where(i => i.Kind == RowItemKind.Constant).Sum(i => i.Size);
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i].Kind == RowItemKind.Constant)
                    widths[i] = items[i].Size;
                else if (items[i].Kind == RowItemKind.Auto)
                {
                    widths[i] = Math.Min(items[i].Item.PreferredWidth(Math.Max(0, remaining)), Math.Max(0, remaining));
                    remaining -= widths[i];
                }
            }
            var weights = items.Where(i => i.Kind == RowItemKind.Relative).Sum(i => i.Size);
            for (var i = 0; i < items.Count; i++)
                if (items[i].Kind == RowItemKind.Relative && weights > 0)
                    widths[i] = Math.Max(0, remaining) * items[i].Size / weights;
            return widths;
        }

        /// <summary>
        /// The row has no TrySplit, so it cannot break across pages. A column moves a row that does
        /// not fit whole onto the next page, and rendering throws if the row is taller than a full
        /// page. QuestPDF instead continues the row's items on the next page.
        /// </summary>
        internal override float Measure(float width)
        {
            var widths = Widths(width);
            return items.Count == 0 ? 0 : items.Select((i, n) => i.Item.Measure(widths[n])).Max();
        }

        internal override float PreferredWidth(float max) =>
            Math.Min(max, items.Sum(i => i.Kind == RowItemKind.Constant ? i.Size : i.Item.PreferredWidth(max)));

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            for (var i = 0; i < items.Count; i++)
            {
                items[i].Item.Draw(canvas, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    /// <summary>
    /// Cells fill the columns left to right, a row at a time; a row is as tall as its tallest cell.
    /// At a page break the table splits between rows and the header rows start the next part.
    /// </summary>
    internal class TableElement : Element
    {
        internal List<(bool Constant, float Size)> Columns { get; private set; } = [];
        internal List<Container> HeaderCells { get; private set; } = [];
        internal List<Container> Cells { get; private set; } = [];

        internal override IEnumerable<Element> Children => HeaderCells.Concat(Cells);

        private float[] Widths(float width)
        {
            var remaining = Math.Max(0, width - Columns.Where(c => c.Constant).Sum(c => c.Size));
            var weights = Columns.Where(c => !c.Constant).Sum(c => c.Size);
            return Columns.Select(c => c.Constant ? c.Size : weights > 0 ? remaining * c.Size / weights : 0).ToArray();
        }

        private List<List<Container>> Rows(List<Container> cells) => cells.Chunk(Math.Max(1, Columns.Count)).Select(r => r.ToList()).ToList();

        private static float RowHeight(List<Container> row, float[] widths) => row.Select((c, i) => c.Measure(widths[i])).DefaultIfEmpty(0).Max();

        internal override float Measure(float width)
        {
            var widths = Widths(width);
            return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(r, widths));
        }

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            var widths = Widths(width);
            foreach (var row in Rows(HeaderCells).Concat(Rows(Cells)))
            {
                var rowHeight = RowHeight(row, widths);
                var cellX = x;
                for (var i = 0; i < row.Count; i++)
                {
                    row[i].Draw(canvas, cellX, y, widths[i], rowHeight);
                    cellX += widths[i];
                }
                y += rowHeight;
            }
        }

        internal override bool TrySplit(float width, float available, out Element head, out Element tail)
        {
            head = tail = null;
            var widths = Widths(width);
            var used = Rows(HeaderCells).Sum(r => RowHeight(r, widths));
            var rows = Rows(Cells);
            var fitting = 0;
            while (fitting < rows.Count && used + RowHeight(rows[fitting], widths) <= available)
                used += RowHeight(rows[fitting++], widths);
            if (fitting == 0 || fitting == rows.Count)
                return false;
            head = WithCells(rows.Take(fitting));
            tail = WithCells(rows.Skip(fitting));
            return true;
        }

        private TableElement WithCells(IEnumerable<List<Container>> rows) =>
            new TableElement { Columns = Columns, HeaderCells = HeaderCells, Cells = rows.SelectMany(r => r).ToList() };
    }

    /// <summary>Text wrapped at spaces (and inside words too long for the line).</summary>
    internal class TextElement : Element
    {
        internal string Value;
        internal TextStyle Style = TextStyle.Default;
        /// <summary>The style after the page's default style has filled in what the span leaves unset.</summary>
        internal TextStyle Resolved;

        private BaseFont Font => Fonts.Get(Resolved.Family, Resolved.IsBold == true, Resolved.IsItalic == true);
        private float Size => Resolved.Size ?? 12;
        private float LineHeight => Size * 1.2f;

        private float TextWidth(string text) => Font.GetWidthPoint(text, Size);

        private List<string> Lines(float width)
        {
            var lines = new List<string>();
            foreach (var paragraph in Value.Split('\n'))
            {
                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (TextWidth(candidate) <= width + 0.01f)
                    {
                        line = candidate;
                        continue;
                    }
                    if (line.Length > 0)
                        lines.Add(line);
                    line = word;
                    while (line.Length > 1 && TextWidth(line) > width + 0.01f)
                    {
                        var cut = line.Length - 1;
                        while (cut > 1 && TextWidth(line[..cut]) > width + 0.01f)
                            cut--;
                        lines.Add(line[..cut]);
                        line = line[cut..];
                    }
                }
                lines.Add(line);
            }
            return lines;
        }

        /// <summary>
        /// Text has no TrySplit either, so a text block taller than a whole page makes rendering
        /// throw. QuestPDF carries the remaining lines over to the next page.
        /// </summary>
        internal override float Measure(float width) => Lines(width).Count * LineHeight;

        internal override float PreferredWidth(float max) => Math.Min(max, Value.Split('\n').Max(TextWidth));

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            foreach (var line in Lines(width))
            {
                canvas.Text(x, y + Size * 0.95f, line, Font, Size, Resolved.Color ?? "#000000");
                y += LineHeight;
            }
        }
    }

    internal class ImageElement : Element
    {
        private readonly PdfImage image;
        /// <summary>
        /// The scaling mode is stored but never read. Draw always fits the whole image inside its
        /// box, as ImageScaling.FitArea does, while QuestPDF also honours FitWidth, FitHeight and
        /// Resize.
        /// </summary>
        private readonly ImageScaling scaling;

        internal ImageElement(byte[] data, ImageScaling scaling)
        {
            image = PdfImage.GetInstance(data);
            this.scaling = scaling;
        }

        private float Ratio => image.Height / image.Width;

        internal override float Measure(float width) => width * Ratio;

        internal override void Draw(Canvas canvas, float x, float y, float width, float height)
        {
            // FitArea: as large as the box allows with the image's proportions, centred in the box.
            var scale = Math.Min(width / image.Width, height / image.Height);
            var drawnWidth = image.Width * scale;
            var drawnHeight = image.Height * scale;
            canvas.Image(image, x + (width - drawnWidth) / 2, y + (height - drawnHeight) / 2, drawnWidth, drawnHeight);
        }
    }

    internal class DocumentContainer : IDocumentContainer
    {
        internal List<PageTemplate> Pages { get; } = [];
    }

    internal class PageTemplate
    {
        internal PageSize Size = PageSizes.Letter;
        internal float Margin;
        internal TextStyle DefaultStyle = TextStyle.Default;
        internal Container Content { get; } = new Container();
    }

    internal static class Units
    {
        internal static float ToPoints(Unit unit) => unit switch
        {
            Unit.Centimetre => 72f / 2.54f,
            _ => 1
        };
    }

    internal static class Fonts
    {
        private static readonly Dictionary<string, BaseFont> cache = [];

        /// <summary>The standard PDF font closest to the family: Times or Courier when named, else Helvetica.</summary>
        internal static BaseFont Get(string family, bool bold, bool italic)
        {
            var name = (family ?? string.Empty).ToLowerInvariant() switch
            {
                var f when f.Contains("times") => bold && italic ? BaseFont.TIMES_BOLDITALIC : bold ? BaseFont.TIMES_BOLD : italic ? BaseFont.TIMES_ITALIC : BaseFont.TIMES_ROMAN,
                var f when f.Contains("courier") => bold && italic ? BaseFont.COURIER_BOLDOBLIQUE : bold ? BaseFont.COURIER_BOLD : italic ? BaseFont.COURIER_OBLIQUE : BaseFont.COURIER,
                _ => bold && italic ? BaseFont.HELVETICA_BOLDOBLIQUE : bold ? BaseFont.HELVETICA_BOLD : italic ? BaseFont.HELVETICA_OBLIQUE : BaseFont.HELVETICA
            };
            lock (cache)
            {
                if (!cache.TryGetValue(name, out var font))
                    cache[name] = font = BaseFont.CreateFont(name, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
                return font;
            }
        }
    }

    /// <summary>Draws on one PDF page with y measured downwards from the top of the page.</summary>
    internal class Canvas
    {
        private readonly PdfContentByte content;
        private readonly float pageHeight;

        internal Canvas(PdfContentByte content, float pageHeight)
        {
            this.content = content;
            this.pageHeight = pageHeight;
        }

        private static iTextSharp.text.BaseColor Color(string hex)
        {
            // Only six-digit #RRGGBB reads as QuestPDF reads it. With eight digits the low 24 bits
            // become the RGB and the alpha is dropped: "#80FF0000" draws opaque red. A short form
            // is taken as a plain number: "#F00" becomes 0x000F00, RGB(0, 15, 0), a near-black
            // green, where QuestPDF reads #RGB and #ARGB as shorthand.
            var value = Convert.ToInt32(hex.TrimStart('#'), 16);
            return new iTextSharp.text.BaseColor((value >> 16) & 0xFF, (value >> 8) & 0xFF, value & 0xFF);
        }

        internal void FillRectangle(float x, float y, float width, float height, string color)
        {
            content.SaveState();
            content.SetColorFill(Color(color));
            content.Rectangle(x, pageHeight - y - height, width, height);
            content.Fill();
            content.RestoreState();
        }

        internal void Line(float x1, float y1, float x2, float y2, float lineWidth, string color)
        {
            content.SaveState();
            content.SetLineWidth(lineWidth);
            content.SetColorStroke(Color(color));
            content.MoveTo(x1, pageHeight - y1);
            content.LineTo(x2, pageHeight - y2);
            content.Stroke();
            content.RestoreState();
        }

        internal void Text(float x, float baseline, string text, BaseFont font, float size, string color)
        {
            content.SaveState();
            content.BeginText();
            content.SetFontAndSize(font, size);
            content.SetColorFill(Color(color));
            content.SetTextMatrix(x, pageHeight - baseline);
            content.ShowText(text);
            content.EndText();
            content.RestoreState();
        }

        internal void Image(PdfImage image, float x, float y, float width, float height) =>
            content.AddImage(image, width, 0, 0, height, x, pageHeight - y - height);
    }

    /// <summary>Lays every page template's content out on as many pages as it needs and writes the PDF.</summary>
    internal static class PdfRenderer
    {
        internal static byte[] Render(List<PageTemplate> templates)
        {
            using var stream = new MemoryStream();
            var first = templates.FirstOrDefault()?.Size ?? PageSizes.Letter;
            var document = new iTextSharp.text.Document(new iTextSharp.text.Rectangle(first.Width, first.Height), 0, 0, 0, 0);
            var writer = PdfWriter.GetInstance(document, stream);
            document.Open();
            var started = false;
            foreach (var template in templates)
            {
                ApplyDefaultStyle(template.Content, template.DefaultStyle);
                var width = template.Size.Width - 2 * template.Margin;
                var height = template.Size.Height - 2 * template.Margin;
                Element remaining = template.Content;
                while (remaining is not null)
                {
                    if (started)
                    {
                        document.SetPageSize(new iTextSharp.text.Rectangle(template.Size.Width, template.Size.Height));
                        document.NewPage();
                    }
                    started = true;

                    var page = remaining;
                    remaining = null;
                    if (page.Measure(width) > height && !page.TrySplit(width, height, out page, out remaining))
                        throw new InvalidOperationException("El contenido no cabe en una página y no se puede dividir.");
                    page.Draw(new Canvas(writer.DirectContent, template.Size.Height), template.Margin, template.Margin, width, page.Measure(width));
                    writer.PageEmpty = false;
                }
            }
            document.Close();
            return stream.ToArray();
        }

        private static void ApplyDefaultStyle(Element element, TextStyle defaultStyle)
        {
            if (element is TextElement text)
                text.Resolved = text.Style.Over(defaultStyle);
            foreach (var child in element.Children)
                ApplyDefaultStyle(child, defaultStyle);
        }
    }
}
