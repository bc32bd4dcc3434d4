// Stand-in for QuestPDF written for this project: pagination, text wrapping and fonts, and the outputs.
// One painter draws the pages on an SKCanvas: a PDF page from SKDocument.CreatePdf, or an SKSurface per
// page encoded as PNG. A first pass on a canvas that draws nothing counts the pages for TotalPages().
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuestPDF.Elements;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements
{
    internal sealed class Context
    {
        internal SKCanvas Canvas = null!;
        internal int PageNumber, TotalPages;
        internal TextStyle PageStyle = new();
    }

    internal sealed class DocumentContainer : IDocumentContainer
    {
        internal readonly List<PageDescriptor> Pages = new();
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    internal static partial class Painter
    {
        internal sealed record Run(string Text, SKFont Font, SKColor Color, float X, float Width);
        internal sealed class Line
        {
            internal readonly List<Run> Runs = new();
            internal float Width, Ascent, Height;
        }

        internal static readonly TextStyle BaseStyle = new() { Size = 12, Color = "#000000", IsBold = false, IsItalic = false };

        private const string FontDir = "/usr/share/fonts/truetype/dejavu/";
        /// <summary>
        /// Every style is drawn in one of these four DejaVu Sans faces, picked only by bold and
        /// italic, and a file that fails to load gives the default typeface. QuestPDF instead uses
        /// the font family named in the text style, and falls back to other fonts for glyphs that
        /// family lacks.
        /// </summary>
        private static readonly SKTypeface[] Faces =
            new[] { "DejaVuSans.ttf", "DejaVuSans-Bold.ttf", "DejaVuSans-Oblique.ttf", "DejaVuSans-BoldOblique.ttf" }
                .Select(f => SKTypeface.FromFile(FontDir + f) ?? SKTypeface.Default).ToArray();
        private static readonly ConcurrentDictionary<(int, float), SKFont> Fonts = new();

        private static SKFont Font(TextStyle s) =>
            Fonts.GetOrAdd(((s.IsBold == true ? 1 : 0) + (s.IsItalic == true ? 2 : 0), s.Size ?? 12), k => new SKFont(Faces[k.Item1], k.Item2) { Subpixel = true });

        private static SKColor Color(string? color) => SKColor.TryParse(color, out var c) ? c : SKColors.Black;

        internal static SKPaint Paint(string color) => new() { Color = Color(color), IsAntialias = true, Style = SKPaintStyle.Fill };

        [GeneratedRegex(@"\n|[^\S\n]+|\S+")]
        private static partial Regex Tokens();

        /// <summary>Greedy word wrap; a word wider than the line is cut where it reaches the edge.</summary>
        internal static List<Line> Wrap(IEnumerable<(string Text, TextStyle Style)> spans, float width)
        {
            var lines = new List<Line>();
            var line = new Line();
            bool wrapped = false;

            void Grow(SKFont f) { line.Ascent = Math.Max(line.Ascent, -f.Metrics.Ascent); line.Height = Math.Max(line.Height, f.Spacing); }
            float End() => line.Runs.Count == 0 ? 0 : line.Runs[^1].X + line.Runs[^1].Width;
            void Finish()
            {
                while (line.Runs.Count > 0 && string.IsNullOrWhiteSpace(line.Runs[^1].Text)) line.Runs.RemoveAt(line.Runs.Count - 1);
                line.Width = End();
                lines.Add(line);
            }
            void Close(SKFont f, bool wrap)
            {
                Finish();
                line = new Line();
                wrapped = wrap;
                Grow(f);
            }

            foreach (var (text, style) in spans)
            {
                var font = Font(style);
                var color = Color(style.Color);
                Grow(font);
                foreach (Match m in Tokens().Matches(text))
                {
                    string token = m.Value;
                    if (token == "\n") { Close(font, false); continue; }
                    if (char.IsWhiteSpace(token[0]))
                    {
                        // Spaces where a line was wrapped are dropped; others are kept as written.
                        if (!(wrapped && line.Runs.Count == 0)) line.Runs.Add(new(token, font, color, End(), font.MeasureText(token)));
                        continue;
                    }
                    while (token.Length > 0)
                    {
                        float w = font.MeasureText(token);
                        if (End() + w <= width + Element.Eps) { line.Runs.Add(new(token, font, color, End(), w)); break; }
                        if (line.Runs.Any(r => !string.IsNullOrWhiteSpace(r.Text))) { Close(font, true); continue; }
                        int n = Math.Max(1, font.BreakText(token, Math.Max(0, width - End())));
                        line.Runs.Add(new(token[..n], font, color, End(), font.MeasureText(token[..n])));
                        token = token[n..];
                        if (token.Length > 0) Close(font, true);
                    }
                }
            }
            Finish();
            return lines;
        }

        /// <summary>Lays the document out twice (the first pass counts the pages) and draws every page of the second.</summary>
        internal static void Render(IDocument document, Func<float, float, SKCanvas> beginPage, Action endPage)
        {
            if (QuestPDF.Settings.License is null)
                throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");
            var container = new DocumentContainer();
            document.Compose(container);
            using var nothing = new SKNoDrawCanvas(1, 1);
            int total = Paginate(container.Pages, 0, (_, _) => nothing, () => { });
            Paginate(container.Pages, total, beginPage, endPage);
        }

        private static int Paginate(List<PageDescriptor> pages, int total, Func<float, float, SKCanvas> beginPage, Action endPage)
        {
            var c = new Context { TotalPages = total };
            foreach (var page in pages)
            {
                c.PageStyle = page.TextStyle;
                float m = page.MarginSize, width = page.PageSize.Width - 2 * m, height = page.PageSize.Height - 2 * m;
                Plan content;
                do
                {
                    c.PageNumber++;
                    c.Canvas = beginPage(page.PageSize.Width, page.PageSize.Height);
                    var header = page.HeaderSlot.Measure(c, width, height);
                    var footer = page.FooterSlot.Measure(c, width, height - header.Height);
                    float room = height - header.Height - footer.Height;
                    content = page.ContentSlot.Measure(c, width, room);
                    if (header.Fit == Fit.Wrap || footer.Fit == Fit.Wrap || content.Fit == Fit.Wrap)
                        throw new InvalidOperationException($"Page {c.PageNumber}: the content does not fit in the page.");
                    Element.DrawAt(c, page.HeaderSlot, m, m, width, header.Height);
                    Element.DrawAt(c, page.ContentSlot, m, m + header.Height, width, room);
                    Element.DrawAt(c, page.FooterSlot, m, m + height - footer.Height, width, footer.Height);
                    endPage();
                } while (content.Fit == Fit.Partial);
            }
            return c.PageNumber;
        }
    }
}

namespace QuestPDF.Fluent
{
    public static class GenerateExtensions
    {
        public static void GeneratePdf(this IDocument document, Stream stream)
        {
            using var output = new SKManagedWStream(stream);
            using var pdf = SKDocument.CreatePdf(output);
            Painter.Render(document, (w, h) => pdf.BeginPage(w, h), pdf.EndPage);
            pdf.Close();
        }

        public static void GeneratePdf(this IDocument document, string filePath)
        {
            using var file = File.Create(filePath);
            document.GeneratePdf(file);
        }

        /// <summary>One PNG per page at settings.RasterDpi.</summary>
        public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
        {
            // Only RasterDpi is read from the settings, and each page becomes a PNG at quality
            // 100. QuestPDF instead takes the format and quality from the settings' ImageFormat
            // and ImageCompressionQuality.
            float scale = settings.RasterDpi / 72f;
            var images = new List<byte[]>();
            SKSurface? surface = null;
            Painter.Render(document, (w, h) =>
            {
                surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(w * scale), (int)Math.Ceiling(h * scale)));
                surface.Canvas.Clear(SKColors.White);
                surface.Canvas.Scale(scale);
                return surface.Canvas;
            }, () =>
            {
                using (var image = surface!.Snapshot())
                using (var png = image.Encode(SKEncodedImageFormat.Png, 100))
                    images.Add(png.ToArray());
                surface.Dispose();
            });
            return images;
        }
    }
}
