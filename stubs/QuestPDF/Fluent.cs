/*
 * Stand-in for the QuestPDF package (not served here), namespace QuestPDF.Fluent: Document.Create /
 * GeneratePdf, the page, column, row and table descriptors, the container extensions (borders,
 * background, padding, alignment, text, image) and the text style extensions, as
 * CfdiPagoPdfGenerator calls them. The calls build a tree of the elements in Elements.cs;
 * GeneratePdf lays it out on pages and writes the PDF with iTextSharp.LGPLv2.Core.
 */
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly Action<IDocumentContainer> compose;

        private Document(Action<IDocumentContainer> compose)
        {
            this.compose = compose;
        }

        /// <summary>Keeps the description; it runs when the PDF is generated.</summary>
        public static Document Create(Action<IDocumentContainer> handler) => new Document(handler);

        public byte[] GeneratePdf()
        {
            var container = new DocumentContainer();
            compose(container);
            return PdfRenderer.Render(container.Pages);
        }
    }

    public static class DocumentContainerExtensions
    {
        public static void Page(this IDocumentContainer document, Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            ((DocumentContainer)document).Pages.Add(page.Template);
        }
    }

    public class PageDescriptor
    {
        internal PageTemplate Template { get; } = new PageTemplate();

        public void Size(PageSize size) => Template.Size = size;

        /// <summary>
        /// Only centimetres are converted here: 1 cm becomes 72 / 2.54, about 28.35 points. Any
        /// other Unit, such as inches or millimetres, is taken as points, so Margin(1, Unit.Inch)
        /// gives a 1-point margin. QuestPDF converts every unit and would give 72 points.
        /// </summary>
        public void Margin(float value, Unit unit) => Template.Margin = value * Units.ToPoints(unit);

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Template.DefaultStyle = handler(TextStyle.Default);

        public IContainer Content() => Template.Content;
    }

    public class ColumnDescriptor
    {
        internal ColumnElement Column { get; } = new ColumnElement();

        public void Spacing(float value) => Column.Spacing = value;

        public IContainer Item()
        {
            var item = new Container();
            Column.Items.Add(item);
            return item;
        }
    }

    public class RowDescriptor
    {
        internal RowElement Row { get; } = new RowElement();

        public IContainer RelativeItem(float size = 1) => Row.Add(RowItemKind.Relative, size);

        public IContainer ConstantItem(float size) => Row.Add(RowItemKind.Constant, size);

        public IContainer AutoItem() => Row.Add(RowItemKind.Auto, 0);
    }

    public class TableDescriptor
    {
        internal TableElement Table { get; } = new TableElement();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Table));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

        /// <summary>Next body cell; cells fill the columns left to right and wrap to a new row.</summary>
        public IContainer Cell()
        {
            var cell = new Container();
            Table.Cells.Add(cell);
            return cell;
        }
    }

    public class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement table;

        internal TableColumnsDefinitionDescriptor(TableElement table)
        {
            this.table = table;
        }

        public void ConstantColumn(float width) => table.Columns.Add((true, width));

        public void RelativeColumn(float size = 1) => table.Columns.Add((false, size));
    }

    public class TableCellDescriptor
    {
        private readonly List<Container> cells;

        internal TableCellDescriptor(List<Container> cells)
        {
            this.cells = cells;
        }

        public IContainer Cell()
        {
            var cell = new Container();
            cells.Add(cell);
            return cell;
        }
    }

    public class TextSpanDescriptor
    {
        private readonly TextElement text;

        internal TextSpanDescriptor(TextElement text)
        {
            this.text = text;
        }

        public TextSpanDescriptor Style(TextStyle style)
        {
            text.Style = style.Over(text.Style);
            return this;
        }

        public TextSpanDescriptor FontSize(float value)
        {
            text.Style = text.Style.WithSize(value);
            return this;
        }

        public TextSpanDescriptor FontColor(string color)
        {
            text.Style = text.Style.WithColor(color);
            return this;
        }

        public TextSpanDescriptor Bold()
        {
            text.Style = text.Style.WithBold(true);
            return this;
        }

        public TextSpanDescriptor Italic()
        {
            text.Style = text.Style.WithItalic(true);
            return this;
        }
    }

    public static class TextStyleExtensions
    {
        public static TextStyle FontFamily(this TextStyle style, string value) => style.WithFamily(value);

        public static TextStyle FontSize(this TextStyle style, float value) => style.WithSize(value);

        public static TextStyle FontColor(this TextStyle style, string color) => style.WithColor(color);

        public static TextStyle Bold(this TextStyle style) => style.WithBold(true);
    }

    public static class ContainerExtensions
    {
        private static T Put<T>(IContainer container, T element) where T : Element => ((Container)container).Put(element);

        public static IContainer Border(this IContainer container, float value) =>
            Put(container, new BorderElement { Top = value, Bottom = value, Left = value, Right = value });

        public static IContainer BorderTop(this IContainer container, float value) => Put(container, new BorderElement { Top = value });

        public static IContainer BorderBottom(this IContainer container, float value) => Put(container, new BorderElement { Bottom = value });

        public static IContainer BorderRight(this IContainer container, float value) => Put(container, new BorderElement { Right = value });

        /// <summary>Colours the border set just before; without one it adds a border of no width.</summary>
        public static IContainer BorderColor(this IContainer container, string color)
        {
            var border = container as BorderElement ?? Put(container, new BorderElement());
            border.Color = color;
            return border;
        }

        public static IContainer Background(this IContainer container, string color) => Put(container, new BackgroundElement { Color = color });

        public static IContainer Padding(this IContainer container, float value) =>
            Put(container, new PaddingElement { PadTop = value, PadBottom = value, PadLeft = value, PadRight = value });

        public static IContainer PaddingTop(this IContainer container, float value) => Put(container, new PaddingElement { PadTop = value });

        public static IContainer AlignRight(this IContainer container) => Put(container, new AlignElement { Horizontal = HorizontalAlignment.Right });

        public static IContainer AlignCenter(this IContainer container) => Put(container, new AlignElement { Horizontal = HorizontalAlignment.Center });

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Put(container, descriptor.Column);
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Put(container, descriptor.Row);
        }

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Put(container, descriptor.Table);
        }

        public static TextSpanDescriptor Text(this IContainer container, string text) =>
            new TextSpanDescriptor(Put(container, new TextElement { Value = text ?? string.Empty }));

        public static void Image(this IContainer container, byte[] imageData, ImageScaling scaling) =>
            Put(container, new ImageElement(imageData, scaling));
    }
}
