// Stand-in for QuestPDF written for this project (QuestPDF is not served here): the public calls the
// project makes — document, page, containers, row, column, table, text, image, colours, page sizes —
// building an element tree that Elements.cs lays out and Painter.cs draws with SkiaSharp.
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Must be set before a document is generated.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public interface IContainer { }
    public interface ITableCellContainer : IContainer { }

    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    public interface IDocument
    {
        void Compose(IDocumentContainer container);
    }

    public sealed class ImageGenerationSettings
    {
        public int RasterDpi { get; set; } = 72;
    }

    /// <summary>Unset fields fall back to the enclosing style (text, then page, then 12 pt black regular).</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal bool? IsBold { get; init; }
        internal bool? IsItalic { get; init; }

        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size, Color = Color ?? parent.Color,
            IsBold = IsBold ?? parent.IsBold, IsItalic = IsItalic ?? parent.IsItalic,
        };
    }
}

namespace QuestPDF.Helpers
{
    /// <summary>Page size in points (1/72 inch).</summary>
    public sealed record PageSize(float Width, float Height)
    {
        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
        public static PageSize Letter => new(612f, 792f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
        public const string Black = "#000000";

        public static class Grey
        {
            public const string Lighten2 = "#E0E0E0";
            public const string Darken1 = "#757575";
            public const string Darken2 = "#616161";
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document : IDocument
    {
        private readonly Action<IDocumentContainer> _compose;
        private Document(Action<IDocumentContainer> compose) => _compose = compose;

        public static Document Create(Action<IDocumentContainer> handler) => new(handler);
        public void Compose(IDocumentContainer container) => _compose(container);
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginSize;
        internal TextStyle TextStyle = new();
        internal readonly Container HeaderSlot = new(), ContentSlot = new(), FooterSlot = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginSize = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(new TextStyle());
        public IContainer Header() => HeaderSlot;
        public IContainer Content() => ContentSlot;
        public IContainer Footer() => FooterSlot;
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Row = new();
        public IContainer RelativeItem(float size = 1) => Add(size, false);
        public IContainer ConstantItem(float size) => Add(size, true);

        private IContainer Add(float size, bool constant)
        {
            var item = new Container();
            Row.Items.Add((item, size, constant));
            return item;
        }
    }

    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Column = new();
        public IContainer Item()
        {
            var item = new Container();
            Column.Items.Add(item);
            return item;
        }
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        internal readonly List<float> Columns = new();
        public void RelativeColumn(float size = 1) => Columns.Add(size);
    }

    public sealed class TableCellDescriptor
    {
        internal readonly List<TableCell> Cells = new();
        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            Cells.Add(cell);
            return cell;
        }
    }

    public sealed class TableDescriptor
    {
        internal readonly TableElement Table = new();
        private readonly TableCellDescriptor _body = new();
        public TableDescriptor() => Table.Body = _body.Cells;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var d = new TableColumnsDefinitionDescriptor();
            handler(d);
            Table.Columns = d.Columns;
        }

        /// <summary>Cells drawn above the body on every page the table reaches.</summary>
        public void Header(Action<TableCellDescriptor> handler)
        {
            var d = new TableCellDescriptor();
            handler(d);
            Table.Header = d.Cells;
        }

        public ITableCellContainer Cell() => _body.Cell();
    }

    public class TextSpanDescriptor
    {
        internal readonly TextSpan Span;
        internal TextSpanDescriptor(TextSpan span) => Span = span;
        public TextSpanDescriptor FontSize(float size) { Span.Style = Span.Style.FontSize(size); return this; }
        public TextSpanDescriptor FontColor(string color) { Span.Style = Span.Style.FontColor(color); return this; }
        public TextSpanDescriptor Bold() { Span.Style = Span.Style with { IsBold = true }; return this; }
        public TextSpanDescriptor Italic() { Span.Style = Span.Style with { IsItalic = true }; return this; }
    }

    /// <summary>A one-span text; may be kept and styled after it was placed.</summary>
    public sealed class TextBlockDescriptor
    {
        private readonly TextElement _text;
        private readonly TextSpanDescriptor _span;
        internal TextBlockDescriptor(TextElement text) { _text = text; _span = new(text.Spans[0]); }
        public TextBlockDescriptor FontSize(float size) { _span.FontSize(size); return this; }
        public TextBlockDescriptor FontColor(string color) { _span.FontColor(color); return this; }
        public TextBlockDescriptor Bold() { _span.Bold(); return this; }
        public TextBlockDescriptor Italic() { _span.Italic(); return this; }
        public TextBlockDescriptor AlignLeft() { _text.Align = 0; return this; }
        public TextBlockDescriptor AlignCenter() { _text.Align = 0.5f; return this; }
        public TextBlockDescriptor AlignRight() { _text.Align = 1; return this; }
    }

    public sealed class TextDescriptor
    {
        internal readonly TextElement Text = new();
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => Text.Style = handler(new TextStyle());
        public TextSpanDescriptor Span(string? text) => Add(_ => text ?? "");
        public TextSpanDescriptor CurrentPageNumber() => Add(c => c.PageNumber.ToString());
        public TextSpanDescriptor TotalPages() => Add(c => c.TotalPages.ToString());

        private TextSpanDescriptor Add(Func<Context, string> text)
        {
            var span = new TextSpan(text);
            Text.Spans.Add(span);
            return new(span);
        }
    }

    public sealed class ImageDescriptor
    {
        private readonly ImageElement _image;
        internal ImageDescriptor(ImageElement image) => _image = image;
        /// <summary>Scales the image to fit both the width and the height it is given.</summary>
        public ImageDescriptor FitArea() { _image.FitArea = true; return this; }
    }

    public static class ContainerExtensions
    {
        private static T Set<T>(IContainer container, T child) where T : Element
        {
            ((Container)container).Child = child;
            return child;
        }

        public static IContainer Padding(this IContainer c, float value) => c.PaddingHorizontal(value).PaddingVertical(value);
        public static IContainer PaddingVertical(this IContainer c, float value) => Set(c, new PaddingElement { Top = value, Bottom = value });
        public static IContainer PaddingHorizontal(this IContainer c, float value) => Set(c, new PaddingElement { Left = value, Right = value });
        public static IContainer PaddingTop(this IContainer c, float value) => Set(c, new PaddingElement { Top = value });
        public static IContainer PaddingBottom(this IContainer c, float value) => Set(c, new PaddingElement { Bottom = value });
        public static IContainer PaddingLeft(this IContainer c, float value) => Set(c, new PaddingElement { Left = value });
        public static IContainer PaddingRight(this IContainer c, float value) => Set(c, new PaddingElement { Right = value });

        public static IContainer Width(this IContainer c, float value) => Set(c, new SizeElement { Width = value });
        public static IContainer Height(this IContainer c, float value) => Set(c, new SizeElement { Height = value });

        public static IContainer AlignCenter(this IContainer c) => Set(c, new AlignElement { Horizontal = 0.5f });
        public static IContainer AlignRight(this IContainer c) => Set(c, new AlignElement { Horizontal = 1 });
        public static IContainer AlignMiddle(this IContainer c) => Set(c, new AlignElement { Vertical = 0.5f });

        public static IContainer Background(this IContainer c, string color) => Set(c, new BackgroundElement { Color = color });

        // Consecutive border calls (BorderTop().BorderBottom().BorderColor()) shape the same border.
        private static BorderElement BorderOf(IContainer c) => c is BorderElement { Child: null } b ? b : Set(c, new BorderElement());
        public static IContainer Border(this IContainer c, float value) { var b = BorderOf(c); b.Left = b.Top = b.Right = b.Bottom = value; return b; }
        public static IContainer BorderTop(this IContainer c, float value) { var b = BorderOf(c); b.Top = value; return b; }
        public static IContainer BorderBottom(this IContainer c, float value) { var b = BorderOf(c); b.Bottom = value; return b; }
        public static IContainer BorderColor(this IContainer c, string color) { var b = BorderOf(c); b.Color = color; return b; }

        public static ITableCellContainer RowSpan(this ITableCellContainer c, uint value) { ((TableCell)c).RowSpan = (int)Math.Max(1, value); return c; }
        public static ITableCellContainer ColumnSpan(this ITableCellContainer c, uint value) { ((TableCell)c).ColumnSpan = (int)Math.Max(1, value); return c; }

        public static void Element(this IContainer c, Action<IContainer> handler) => handler(Set(c, new Container()));

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var d = new RowDescriptor();
            handler(d);
            Set(c, d.Row);
        }

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var d = new ColumnDescriptor();
            handler(d);
            Set(c, d.Column);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var d = new TableDescriptor();
            handler(d);
            Set(c, d.Table);
        }

        public static TextBlockDescriptor Text(this IContainer c, string? text)
        {
            var element = Set(c, new TextElement());
            element.Spans.Add(new TextSpan(_ => text ?? ""));
            return new(element);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler)
        {
            var d = new TextDescriptor();
            handler(d);
            Set(c, d.Text);
        }

        public static ImageDescriptor Image(this IContainer c, byte[] data) => new(Set(c, new ImageElement(data)));
    }
}
