/*
 * Wraps another paginator and adds a running header, footer text and page number on top of each
 * page it returns. Page count, size and source pass straight through, so layout stays with the
 * wrapped paginator. Each GetPage call puts the original visual first in a new container and a
 * drawing layer after it, so the text renders above the page content.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace brariNia;

/// <summary>Page chrome: every page after the first carries the running header over a
/// hairline, and every page carries the footer text with the page number in the
/// opposite corner.</summary>
public sealed class FormPaginator : DocumentPaginator
{
    private static readonly Brush GY = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88));
    private static readonly FontFamily FF = new("Sylfaen");

    private readonly DocumentPaginator _in;
    private readonly string _hdr, _foot;

    public FormPaginator(DocumentPaginator inner, string runningHeader, string footerLeft)
    {
        // A null header or footer becomes empty, which suppresses that text instead of throwing.
        _in = inner; _hdr = runningHeader ?? ""; _foot = footerLeft ?? "";
    }
    public override bool IsPageCountValid => _in.IsPageCountValid;
    public override int PageCount => _in.PageCount;
    public override Size PageSize { get => _in.PageSize; set => _in.PageSize = value; }
    public override IDocumentPaginatorSource? Source => _in.Source;

    public override DocumentPage GetPage(int i)
    {
        var p = _in.GetPage(i);
        // m is the side margin; on an 816-wide page the hairline runs from 48 to 768.
        double w = p.Size.Width, h = p.Size.Height, m = 48;

        var host = new ContainerVisual();
        host.Children.Add(p.Visual);
        var dv = new DrawingVisual();
        using (var ctx = dv.RenderOpen())
        {
            var plain = new Typeface(FF, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var bold = new Typeface(FF, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            var ci = CultureInfo.CurrentCulture;
            // i is zero-based, so only the first page skips the header.
            if (i > 0 && _hdr != "")
            {
                ctx.DrawText(new FormattedText(_hdr, ci, FlowDirection.LeftToRight, bold,
                    10.5, Brushes.Black, 1.0), new Point(m, 18));
                ctx.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)), 0.6),
                    new Point(m, 36), new Point(w - m, 36));
            }
            if (_foot != "")
                ctx.DrawText(new FormattedText(_foot, ci, FlowDirection.LeftToRight, plain,
                    9, GY, 1.0), new Point(m, h - 30));
            var num = new FormattedText("გვერდი " + (i + 1), ci, FlowDirection.LeftToRight, plain, 9,
                GY, 1.0);
            // Subtracting the measured width right-aligns the number at the margin.
            ctx.DrawText(num, new Point(w - m - num.Width, h - 30));
        }
        host.Children.Add(dv);
        // Reusing the inner size, bleed and content boxes keeps the decorated page laid out like
        // the original.
        return new DocumentPage(host, p.Size, p.BleedBox, p.ContentBox);
    }
}
