using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace CyriLin.Tests.Stubs;

public class QuestPdfStandInTests
{
    private static readonly SKColor Blue = SKColor.Parse("#1F3B73"), Red = SKColor.Parse("#C62828");

    // Built with the calls the report exports make: a table that runs onto a second page.
    private static IDocument Report() => Document.Create(doc => doc.Page(page =>
    {
        page.Size(PageSizes.A4.Landscape());
        page.Margin(24);
        page.DefaultTextStyle(x => x.FontSize(8.5f));
        page.Header().PaddingBottom(6).Column(col => col.Item().Text("Report").FontSize(14).Bold());
        page.Content().Table(table =>
        {
            table.ColumnsDefinition(c => { c.RelativeColumn(2); c.RelativeColumn(1); });
            table.Header(h => { foreach (var name in new[] { "Employee", "Hours" }) h.Cell().Background("#1F3B73").Padding(3).Text(name).FontColor(Colors.White).Bold(); });
            for (int i = 1; i <= 60; i++)
            {
                var last = table.Cell().BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2);
                if (i == 60) last = last.Background("#C62828");
                last.PaddingVertical(2).Text("Employee " + i);
                table.Cell().PaddingVertical(2).AlignRight().Text(i.ToString()).AlignRight();
            }
        });
        page.Footer().AlignRight().Text(x => { x.CurrentPageNumber(); x.Span(" / "); x.TotalPages(); });
    }));

    [Fact]
    public void TableRunsOntoSecondPageWithItsHeader()
    {
        QuestPDF.Settings.License = LicenseType.Community;
        var pdf = new MemoryStream();
        Report().GeneratePdf(pdf);
        var text = Encoding.Latin1.GetString(pdf.ToArray());
        Assert.StartsWith("%PDF", text);
        Assert.Equal(2, Regex.Matches(text, @"/Type\s*/Page\b(?!s)").Count);

        var pages = Report().GenerateImages(new ImageGenerationSettings { RasterDpi = 72 }).ToList();
        Assert.Equal(2, pages.Count);
        Assert.All(pages, p => Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, p[..8]));
        var second = SKBitmap.Decode(pages[1]);
        var rows = Enumerable.Range(0, second.Height).Select(y => Enumerable.Range(0, second.Width).Select(x => second.GetPixel(x, y)).ToList()).ToList();
        // The repeated header band: blue with white lettering; the last row (red) ends up on page 2.
        var band = rows.Where(r => r.Count(p => p == Blue) > second.Width / 2).ToList();
        Assert.NotEmpty(band);
        Assert.Contains(band, r => r.Any(p => p.Red > 200 && p.Green > 200 && p.Blue > 200));
        Assert.Contains(rows, r => r.Count(p => p == Red) > second.Width / 3);
    }
}
