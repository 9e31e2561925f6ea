using System.Printing;

namespace FennoRa;

/// <summary>
/// Windows printer queue, through PrintTicket: the chosen copies, the paper's printable area
/// (so nothing is cut off at the edges on any printer), and the queue's real status, so an
/// empty or jammed printer is a message instead of a trusted lie.
/// </summary>
sealed class WpfPrinter : IPrinter
{
    // Local printers and printer connections, the same list the printer selects read.
    static readonly EnumeratedPrintQueueTypes[] Kinds =
        { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections };

    /// <summary>
    /// Any failure to reach the print server yields an empty list, not an exception.
    /// </summary>
    public IReadOnlyList<string> ListPrinters()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues(Kinds).Select(q => q.FullName).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    public PrintResult Print(string imagePath, int copies, string printerName, int rotateDegrees = 0) =>
        Platform.OnSta(() =>
        {
            bool queued = false;
            try
            {
                using var server = new LocalPrintServer();
                // An empty or unmatched printer name falls back to the default queue.
                var queue = (printerName != "" ? server.GetPrintQueues(Kinds).FirstOrDefault(q => q.FullName == printerName) : null)
                    ?? LocalPrintServer.GetDefaultPrintQueue();

                System.Windows.Media.Imaging.BitmapSource? src = Platform.LoadBitmap(imagePath);
                if (src is null) return PrintResult.NotQueued("The photo couldn't be opened (" + Path.GetFileName(imagePath) + ").");
                // Rotate the layout to suit the paper's orientation.
                if (rotateDegrees % 360 != 0)
                    src = new System.Windows.Media.Imaging.TransformedBitmap(src, new System.Windows.Media.RotateTransform(rotateDegrees));

                var ticket = queue.UserPrintTicket ?? queue.DefaultPrintTicket;
                // A copy count of zero or below is raised to 1.
                ticket.CopyCount = Math.Max(1, copies);

                var area = queue.GetPrintCapabilities(ticket).PageImageableArea;
                // The image is fitted inside the imageable area without cropping, keeping its
                // aspect ratio, and centred. Example: a 600x400 image in a 500x500 area gets scale
                // 0.833, so it prints 500x333 and is centred vertically.
                double scale = Math.Min(area.ExtentWidth / src.Width, area.ExtentHeight / src.Height);
                double w = src.Width * scale, h = src.Height * scale;
                var visual = new System.Windows.Media.DrawingVisual();
                using (var dc = visual.RenderOpen())
                    dc.DrawImage(src, new System.Windows.Rect(area.OriginWidth + (area.ExtentWidth - w) / 2,
                                                              area.OriginHeight + (area.ExtentHeight - h) / 2, w, h));

                PrintQueue.CreateXpsDocumentWriter(queue).Write(visual, ticket);
                // The queued flag tells the caller whether a retry would print a duplicate.
                queued = true;  // past this line the spool has the job: a thrown status read isn't an error
                // Refresh re-reads the queue so the status flags reflect the state after the job
                // was submitted.
                queue.Refresh();
                var notice = Problem(queue);
                if (notice != null) Program.Log("print: " + notice);
                return new PrintResult(true, notice);
            }
            catch (Exception ex) { Program.Log("print: " + ex.Message); return new PrintResult(queued, ex.Message); }
        });

    /// <summary>
    /// Checks run in priority order, and only the first matching fault is reported. Null means no
    /// known problem.
    /// </summary>
    static string? Problem(PrintQueue q)
        => q.IsOutOfPaper || q.HasPaperProblem ? q.Name + " is out of paper or ribbon"
        : q.IsPaperJammed ? q.Name + " has a paper jam"
        : q.IsDoorOpened ? q.Name + " has a door open"
        : q.IsOffline || q.IsNotAvailable ? q.Name + " is offline: check it's on and connected"
        : q.IsPaused ? q.Name + " is paused in Windows"
        : q.IsInError || q.NeedUserIntervention ? q.Name + " needs attention"
        : null;
}

/// <summary>Stand-in printer for selftests, with scripted behaviour.</summary>
sealed class FakePrinter(string mode) : IPrinter
{
    int calls;
    public int Calls => calls;

    public IReadOnlyList<string> ListPrinters() => ["Selftest printer"];

    public PrintResult Print(string imagePath, int copies, string printerName, int rotateDegrees = 0)
    {
        // Hardware is slow: if the caller blocks the preview timer on this, the UI freezes.
        Thread.Sleep(800);
        // Interlocked keeps the count exact if several prints overlap on pool threads.
        int n = Interlocked.Increment(ref calls);
        Program.Log($"selftest: fake print {n} of {Path.GetFileName(imagePath)} x{copies} on thread {(Thread.CurrentThread.IsThreadPoolThread ? "pool" : "other")}");
        return mode switch
        {
            "fail" => new PrintResult(true, "Selftest printer is out of paper or ribbon"),
            // A job that never reached the spool may be sent again; one that did, not.
            "dead" => PrintResult.NotQueued("Selftest printer driver error"),
            "flaky" when n == 1 => PrintResult.NotQueued("Selftest printer driver error"),
            _ => new PrintResult(true, null),
        };
    }
}
