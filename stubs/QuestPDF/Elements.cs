// Stand-in for QuestPDF written for this project: the element tree behind the fluent calls. Each element
// measures what of it fits in a given space and draws that part on an SKCanvas (see Painter.cs); columns
// and tables resume on the next page where the last one stopped.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

internal enum Fit { Full, Partial, Wrap }

/// <summary>Size the element takes in the space offered, and whether all of it (Full), part (Partial) or nothing (Wrap) fits.</summary>
internal readonly record struct Plan(Fit Fit, float Width, float Height)
{
    public static readonly Plan Wrap = new(Fit.Wrap, 0, 0);
}

internal abstract class Element
{
    internal const float Eps = 0.01f;
    internal abstract Plan Measure(Context c, float width, float height);
    /// <summary>Draws what fits in (0, 0, width, height); after its last part the element starts over.</summary>
    internal abstract void Draw(Context c, float width, float height);

    internal static void DrawAt(Context c, Element e, float x, float y, float width, float height)
    {
        c.Canvas.Save();
        c.Canvas.Translate(x, y);
        e.Draw(c, width, height);
        c.Canvas.Restore();
    }
}

internal class Container : Element, IContainer
{
    internal Element? Child;
    internal override Plan Measure(Context c, float width, float height) => Child?.Measure(c, width, height) ?? new(Fit.Full, 0, 0);
    internal override void Draw(Context c, float width, float height) => Child?.Draw(c, width, height);
}

internal sealed class PaddingElement : Container
{
    internal float Left, Top, Right, Bottom;

    internal override Plan Measure(Context c, float width, float height)
    {
        if (height < Top + Bottom - Eps) return Plan.Wrap;
        // When the left and right padding exceed the width, this stub squeezes the content to zero
        // width and goes on laying it out. QuestPDF instead reports that the padded element does
        // not fit, as this stub already does for height just above.
        var p = base.Measure(c, Math.Max(0, width - Left - Right), height - Top - Bottom);
        return p.Fit == Fit.Wrap ? p : p with { Width = p.Width + Left + Right, Height = p.Height + Top + Bottom };
    }

    internal override void Draw(Context c, float width, float height)
    {
        if (Child is not null) DrawAt(c, Child, Left, Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
    }
}

/// <summary>Fixed width and/or height; the content is laid out inside it.</summary>
internal sealed class SizeElement : Container
{
    internal float? Width, Height;

    internal override Plan Measure(Context c, float width, float height)
    {
        if (Height > height + Eps) return Plan.Wrap;
        // A fixed width larger than the space offered is cut down to that space here, and the
        // element still fits. QuestPDF's width constraint instead reports that the element does
        // not fit when its required width is more than the available width.
        float w = Math.Min(Width ?? width, width);
        var p = base.Measure(c, w, Height ?? height);
        if (Height is null && p.Fit == Fit.Wrap) return p;
        return new(Height is null ? p.Fit : Fit.Full, Width is null ? p.Width : w, Height ?? p.Height);
    }

    internal override void Draw(Context c, float width, float height) =>
        base.Draw(c, Math.Min(Width ?? width, width), Math.Min(Height ?? height, height));
}

/// <summary>Gives the content its own size and places it within the space (0 = left/top, 0.5 = centre, 1 = right).</summary>
internal sealed class AlignElement : Container
{
    internal float? Horizontal, Vertical;

    internal override void Draw(Context c, float width, float height)
    {
        var p = Measure(c, width, height);
        if (Child is null || p.Fit == Fit.Wrap) return;
        float w = Horizontal is null ? width : p.Width, h = Vertical is null ? height : p.Height;
        DrawAt(c, Child, (width - w) * (Horizontal ?? 0), (height - h) * (Vertical ?? 0), w, h);
    }
}

internal sealed class BackgroundElement : Container
{
    internal string Color = Colors.White;

    internal override void Draw(Context c, float width, float height)
    {
        using var paint = Painter.Paint(Color);
        c.Canvas.DrawRect(0, 0, width, height, paint);
        base.Draw(c, width, height);
    }
}

/// <summary>Lines centred on the edges; they take no room from the content.</summary>
internal sealed class BorderElement : Container
{
    internal float Left, Top, Right, Bottom;
    internal string Color = Colors.Black;

    internal override void Draw(Context c, float width, float height)
    {
        base.Draw(c, width, height);
        using var paint = Painter.Paint(Color);
        if (Top > 0) c.Canvas.DrawRect(SKRect.Create(0, -Top / 2, width, Top), paint);
        if (Bottom > 0) c.Canvas.DrawRect(SKRect.Create(0, height - Bottom / 2, width, Bottom), paint);
        if (Left > 0) c.Canvas.DrawRect(SKRect.Create(-Left / 2, 0, Left, height), paint);
        if (Right > 0) c.Canvas.DrawRect(SKRect.Create(width - Right / 2, 0, Right, height), paint);
    }
}

/// <summary>Items side by side: constant items take their width, relative items share the rest by weight.</summary>
internal sealed class RowElement : Element
{
    internal readonly List<(Container Item, float Size, bool Constant)> Items = new();

    private float[] Widths(float width)
    {
        float fixedSum = Items.Where(i => i.Constant).Sum(i => i.Size), weights = Items.Where(i => !i.Constant).Sum(i => i.Size);
        float free = Math.Max(0, width - fixedSum);
        return Items.Select(i => i.Constant ? i.Size : weights > 0 ? free * i.Size / weights : 0).ToArray();
    }

    internal override Plan Measure(Context c, float width, float height)
    {
        var widths = Widths(width);
        var plans = Items.Select((i, k) => i.Item.Measure(c, widths[k], height)).ToList();
        if (plans.Any(p => p.Fit == Fit.Wrap)) return Plan.Wrap;
        return new(plans.Any(p => p.Fit == Fit.Partial) ? Fit.Partial : Fit.Full, widths.Sum(), plans.Count == 0 ? 0 : plans.Max(p => p.Height));
    }

    internal override void Draw(Context c, float width, float height)
    {
        var widths = Widths(width);
        float x = 0;
        for (int k = 0; k < Items.Count; x += widths[k], k++) DrawAt(c, Items[k].Item, x, 0, widths[k], height);
    }
}

/// <summary>Items one under the other; an item that does not fit goes on to the next page.</summary>
internal sealed class ColumnElement : Element
{
    internal readonly List<Container> Items = new();
    private int _next;

    internal override Plan Measure(Context c, float width, float height)
    {
        float used = 0, widest = 0;
        for (int i = _next; i < Items.Count; i++)
        {
            var p = Items[i].Measure(c, width, height - used);
            if (p.Fit == Fit.Wrap) return i == _next ? Plan.Wrap : new(Fit.Partial, widest, used);
            used += p.Height;
            widest = Math.Max(widest, p.Width);
            if (p.Fit == Fit.Partial) return new(Fit.Partial, widest, used);
        }
        return new(Fit.Full, widest, used);
    }

    internal override void Draw(Context c, float width, float height)
    {
        float y = 0;
        while (_next < Items.Count)
        {
            var p = Items[_next].Measure(c, width, height - y);
            if (p.Fit == Fit.Wrap) return;
            DrawAt(c, Items[_next], 0, y, width, p.Height);
            y += p.Height;
            if (p.Fit == Fit.Partial) return;
            _next++;
        }
        _next = 0;
    }
}

internal sealed class TableCell : Container, ITableCellContainer
{
    internal int RowSpan = 1, ColumnSpan = 1, Row, Column;
}

/// <summary>
/// Relative columns; cells placed left to right in the first free slots (row spans reserve the slots
/// below them). The body breaks between rows, never inside a row span; the header is drawn on every page.
/// </summary>
internal sealed class TableElement : Element
{
    internal List<float> Columns = new();
    internal List<TableCell> Header = new(), Body = new();
    private int _nextRow, _headerRows, _bodyRows = -1;
    private float _width = -1;
    private float[] _x = Array.Empty<float>(), _headerHeights = Array.Empty<float>(), _bodyHeights = Array.Empty<float>();
    private bool[] _breakBefore = Array.Empty<bool>();

    private static int Place(List<TableCell> cells, int n)
    {
        var taken = new HashSet<(int, int)>();
        int row = 0, col = 0, rows = 0;
        foreach (var cell in cells)
        {
            cell.ColumnSpan = Math.Min(cell.ColumnSpan, n);
            while (true)
            {
                if (col + cell.ColumnSpan > n) { row++; col = 0; continue; }
                if (Enumerable.Range(col, cell.ColumnSpan).Any(k => taken.Contains((row, k)))) { col++; continue; }
                break;
            }
            (cell.Row, cell.Column) = (row, col);
            for (int r = row; r < row + cell.RowSpan; r++)
                for (int k = col; k < col + cell.ColumnSpan; k++) taken.Add((r, k));
            col += cell.ColumnSpan;
            rows = Math.Max(rows, row + cell.RowSpan);
        }
        return rows;
    }

    private float[] Heights(Context c, List<TableCell> cells, int rows)
    {
        var heights = new float[rows];
        // Single-row cells first; a spanning cell then stretches the last row it covers as needed.
        foreach (var cell in cells.OrderBy(x => x.RowSpan > 1).ThenBy(x => x.Row + x.RowSpan))
        {
            float need = cell.Measure(c, CellWidth(cell), float.PositiveInfinity).Height;
            float have = heights.Skip(cell.Row).Take(cell.RowSpan).Sum();
            if (need > have) heights[cell.Row + cell.RowSpan - 1] += need - have;
        }
        return heights;
    }

    private float CellWidth(TableCell cell) => _x[cell.Column + cell.ColumnSpan] - _x[cell.Column];

    private void Prepare(Context c, float width)
    {
        int n = Columns.Count;
        if (_bodyRows < 0)
        {
            _headerRows = Place(Header, n);
            _bodyRows = Place(Body, n);
            _breakBefore = Enumerable.Repeat(true, _bodyRows + 1).ToArray();
            foreach (var cell in Body)
                for (int r = cell.Row + 1; r < cell.Row + cell.RowSpan; r++) _breakBefore[r] = false;
        }
        if (width == _width) return;
        _width = width;
        float total = Columns.Sum();
        _x = new float[n + 1];
        for (int k = 0; k < n; k++) _x[k + 1] = _x[k] + width * Columns[k] / total;
        _headerHeights = Heights(c, Header, _headerRows);
        _bodyHeights = Heights(c, Body, _bodyRows);
    }

    /// <summary>The body rows from _nextRow that fit under the header in the given height.</summary>
    private (int End, float Used) Fill(float height)
    {
        float used = _headerHeights.Sum();
        int row = _nextRow;
        while (row < _bodyRows)
        {
            int end = row + 1;
            while (!_breakBefore[end]) end++;
            float band = _bodyHeights.Skip(row).Take(end - row).Sum();
            if (used + band > height + Eps) break;
            used += band;
            row = end;
        }
        return (row, used);
    }

    internal override Plan Measure(Context c, float width, float height)
    {
        if (Columns.Count == 0) return new(Fit.Full, 0, 0);
        Prepare(c, width);
        var (end, used) = Fill(height);
        if (used > height + Eps || (_bodyRows > 0 && end == _nextRow)) return Plan.Wrap;
        return new(end == _bodyRows ? Fit.Full : Fit.Partial, width, used);
    }

    internal override void Draw(Context c, float width, float height)
    {
        if (Measure(c, width, height).Fit == Fit.Wrap || Columns.Count == 0) return;
        var (end, _) = Fill(height);
        DrawCells(c, Header, _headerHeights, 0, _headerRows, 0);
        DrawCells(c, Body, _bodyHeights, _nextRow, end, _headerHeights.Sum());
        _nextRow = end == _bodyRows ? 0 : end;
    }

    private void DrawCells(Context c, List<TableCell> cells, float[] heights, int from, int to, float top)
    {
        foreach (var cell in cells.Where(x => x.Row >= from && x.Row < to))
        {
            float y = top + heights.Skip(from).Take(cell.Row - from).Sum();
            DrawAt(c, cell, _x[cell.Column], y, CellWidth(cell), heights.Skip(cell.Row).Take(cell.RowSpan).Sum());
        }
    }
}

internal sealed class TextSpan(Func<Context, string> text)
{
    internal readonly Func<Context, string> Text = text;
    internal TextStyle Style = new();
}

/// <summary>Spans wrapped at word boundaries to the width given; lines placed by Align (0 left, 0.5 centre, 1 right).</summary>
internal sealed class TextElement : Element
{
    internal readonly List<TextSpan> Spans = new();
    internal TextStyle Style = new();
    internal float Align;
    private (float Width, int Page, int Total, TextStyle PageStyle)? _key;
    private List<Painter.Line> _lines = new();

    private List<Painter.Line> Lines(Context c, float width)
    {
        var key = (width, c.PageNumber, c.TotalPages, c.PageStyle);
        if (_key != key)
        {
            _lines = Painter.Wrap(Spans.Select(s => (s.Text(c), s.Style.Over(Style).Over(c.PageStyle).Over(Painter.BaseStyle))), width);
            _key = key;
        }
        return _lines;
    }

    internal override Plan Measure(Context c, float width, float height)
    {
        var lines = Lines(c, width);
        float h = lines.Sum(l => l.Height);
        return h > height + Eps ? Plan.Wrap : new(Fit.Full, lines.Count == 0 ? 0 : lines.Max(l => l.Width), h);
    }

    internal override void Draw(Context c, float width, float height)
    {
        float y = 0;
        foreach (var line in Lines(c, width))
        {
            float x = (width - line.Width) * Align;
            foreach (var run in line.Runs)
            {
                using var paint = new SKPaint { Color = run.Color, IsAntialias = true };
                c.Canvas.DrawText(run.Text, x + run.X, y + line.Ascent, run.Font, paint);
            }
            y += line.Height;
        }
    }
}

internal sealed class ImageElement(byte[] data) : Element
{
    /// <summary>
    /// SKImage.FromEncodedData gives null for bytes SkiaSharp cannot decode. The stub then measures
    /// the image as taking no room and draws nothing. QuestPDF rejects image data it cannot decode
    /// with an exception.
    /// </summary>
    private readonly SKImage? _image = SKImage.FromEncodedData(data);
    internal bool FitArea;

    internal override Plan Measure(Context c, float width, float height)
    {
        if (_image is null) return new(Fit.Full, 0, 0);
        float scale = FitArea ? Math.Min(width / _image.Width, height / _image.Height) : width / _image.Width;
        float h = _image.Height * scale;
        return h > height + Eps ? Plan.Wrap : new(Fit.Full, _image.Width * scale, h);
    }

    internal override void Draw(Context c, float width, float height)
    {
        var p = Measure(c, width, height);
        if (_image is not null && p.Fit != Fit.Wrap)
            c.Canvas.DrawImage(_image, SKRect.Create(0, 0, p.Width, p.Height), new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}
