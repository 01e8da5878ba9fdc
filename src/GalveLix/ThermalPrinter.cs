using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalveLix;

/// <summary>
/// ჩეკის (თერმული) პრინტერი: WPF ელემენტი იბეჭდება ქვითრად — რულონის სიგანეზე,
/// სიგრძე შიგთავსის მიხედვით, დიალოგის გარეშე.
/// </summary>
public static class ThermalPrinter
{
    /// <summary>ჩეკის პრინტერი (DeviceConfig.Apply აყენებს); "" = Windows-ის default პრინტერი.</summary>
    public static string PrinterOverride { get; set; } = "";

    /// <summary>Resolution assumed when the driver does not report one (most 58/80-mm receipt printers).</summary>
    private const int DefaultDpi = 203;

    /// <summary>
    /// Prints <paramref name="content"/> as a receipt, <paramref name="copies"/> times.
    /// <paramref name="widthDots"/> is the printable width of the roll in printer dots (576 = 72 mm at 203 dpi, an 80-mm roll);
    /// content wider than that is scaled down to fit. <paramref name="feedDots"/> is blank paper added after the last line,
    /// so it clears the cutter (135 dots ≈ 17 mm at 203 dpi). Printer: <paramref name="printer"/>, else
    /// <see cref="PrinterOverride"/>, else the default printer. Returns false on any failure.
    /// </summary>
    public static bool PrintVisual(FrameworkElement content, int copies, int widthDots, int feedDots, string? printer)
    {
        // A null element prints nothing and returns false.
        if (content == null) return false;
        // WPF elements are bound to their dispatcher. Off-thread callers block here until printing
        // finishes.
        if (!content.Dispatcher.CheckAccess())
            return content.Dispatcher.Invoke(() => PrintVisual(content, copies, widthDots, feedDots, printer));

        LocalPrintServer? server = null;
        PrintQueue? queue = null;
        // Saved so the finally block can undo the scale applied below.
        var oldTransform = content.LayoutTransform;
        try
        {
            server = new LocalPrintServer();
            // Precedence: explicit printer, then PrinterOverride, then the default queue.
            string name = !string.IsNullOrWhiteSpace(printer) ? printer.Trim()
                        : !string.IsNullOrWhiteSpace(PrinterOverride) ? PrinterOverride.Trim() : "";
            queue = name.Length > 0 ? OpenQueue(server, name) : server.DefaultPrintQueue;
            if (queue == null) return false;

            var baseTicket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
            // Dots become 1/96-inch units. At 203 dpi, 576 dots ≈ 272.4 and 135 feed dots ≈ 63.8.
            int dpi = baseTicket?.PageResolution?.X is int x && x > 0 ? x : DefaultDpi;
            double width = Math.Max(1, widthDots) * 96.0 / dpi;     // device-independent units (1/96 in)
            double feed = Math.Max(0, feedDots) * 96.0 / dpi;

            // lay the receipt out at the roll width; a fixed-width element wider than the roll is scaled down
            double natural = double.IsNaN(content.Width) ? width : content.Width + content.Margin.Left + content.Margin.Right;
            // Example: a 400-wide element on a 272.4 roll is scaled by ≈ 0.681 in both directions,
            // keeping proportions.
            if (natural > width) content.LayoutTransform = new ScaleTransform(width / natural, width / natural);
            // Infinite height lets the content take its natural length, which becomes the page
            // length.
            content.Measure(new Size(width, double.PositiveInfinity));
            double height = Math.Ceiling(content.DesiredSize.Height);
            // Zero height means there is nothing to print.
            if (height <= 0) return false;
            content.Arrange(new Rect(0, 0, width, height));
            content.UpdateLayout();

            // page = one piece of the roll: its width, the content's length plus the feed
            var ticket = baseTicket?.Clone() ?? new PrintTicket();
            // PageMediaSize takes 1/96-inch units, the same as width and height here.
            ticket.PageMediaSize = new PageMediaSize(width, height + feed);
            ticket.PageOrientation = PageOrientation.Portrait;
            // Copies are sent as separate jobs by the loop below, so the ticket asks for one.
            ticket.CopyCount = 1;
            // If the driver rejects validation, the unvalidated ticket is used.
            try { ticket = queue.MergeAndValidatePrintTicket(baseTicket ?? ticket, ticket).ValidatedPrintTicket; } catch { }

            var dlg = new PrintDialog { PrintQueue = queue, PrintTicket = ticket };
            // A copies value of zero or less still prints once.
            for (int i = 0; i < Math.Max(1, copies); i++)
                dlg.PrintVisual(content, "ქვითარი");
            return true;
        }
        catch { return false; }
        finally
        {
            // Restored only when changed. InvalidateMeasure makes the next layout pass use the
            // original transform.
            if (!ReferenceEquals(content.LayoutTransform, oldTransform)) { content.LayoutTransform = oldTransform; content.InvalidateMeasure(); }
            try { queue?.Dispose(); } catch { }
            try { server?.Dispose(); } catch { }
        }
    }

    /// <summary>A queue by name: local or connected (a "\\server\printer" connection is opened on its server).</summary>
    private static PrintQueue? OpenQueue(LocalPrintServer server, string name)
    {
        // Opening by exact name is tried first, then a scan of local and connected queues.
        try { return new PrintQueue(server, name); } catch { }
        try
        {
            foreach (var q in server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }))
            {
                if (string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase))
                    return q;
                // Queues that don't match are disposed; only the match is returned.
                q.Dispose();
            }
        }
        catch { }
        if (name.StartsWith(@"\\"))
        {
            int cut = name.IndexOf('\\', 2);
            // Example: "\\srv\pos" gives server "\\srv" and queue "pos". The bounds require both
            // parts to be non-empty.
            if (cut > 2 && cut < name.Length - 1)
                try { return new PrintServer(name[..cut]).GetPrintQueue(name[(cut + 1)..]); } catch { }
        }
        return null;
    }
}
