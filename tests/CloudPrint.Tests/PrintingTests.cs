/*
 * End-to-end print tests. PrintPdf and PrintJob send generated PDFs to PdfPrinter, and the tests
 * read back the pages it wrote to compare page counts and orientation. The PrintedFiles snapshot
 * taken before each print marks which output is new.
 */
using System.Net;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using Xunit;

namespace CloudPrint.Tests;

public class PrintingTests : TestBase
{
    /// <summary>
    /// An assignment on PdfPrinter with only copies and landscape set.
    /// </summary>
    private static PrintJobConfiguration Configuration(int copies = 1, bool landscape = false)
    {
        return new PrintJobConfiguration(new PrinterCloudQueueAssignment { PrinterName = PdfPrinter, PrintCopies = copies, PrintLandscape = landscape });
    }

    [Fact]
    public void PrintPdf_PrintsEveryPageOnThePdfPrinter()
    {
        var before = PrintedFiles();
        Assert.True(PrinterService.PrintPdf(new MemoryStream(MakePdf(3)), Configuration()));
        var pages = WaitForPrintedPages(before);
        Assert.Equal(3, pages.Count);
        // A height greater than the width means a portrait page.
        Assert.All(pages, p => Assert.True(p.Height > p.Width));
    }

    [Fact]
    public void PrintPdf_CopiesAndLandscape()
    {
        var before = PrintedFiles();
        Assert.True(PrinterService.PrintPdf(new MemoryStream(MakePdf(2)), Configuration(copies: 2, landscape: true)));
        var pages = WaitForPrintedPages(before);
        // Two copies of two pages give four printed pages, all wider than tall.
        Assert.Equal(4, pages.Count);
        Assert.All(pages, p => Assert.True(p.Width > p.Height));
    }

    [Fact]
    public void PrintPdf_UnknownPrinterOrUnreadableDocument_ReturnsFalse()
    {
        Assert.False(PrinterService.PrintPdf(new MemoryStream(MakePdf(1)), new PrintJobConfiguration(new PrinterCloudQueueAssignment { PrinterName = "NoSuchPrinter" })));
        // Three bytes are no PDF, so opening fails and PrintPdf reports false.
        Assert.False(PrinterService.PrintPdf(new MemoryStream(new byte[] { 1, 2, 3 }), Configuration()));
        // A job with no document and nowhere to download it from.
        Assert.False(PrinterService.PrintJob(new Job(), new Printer { Name = PdfPrinter }));
    }

    [Fact]
    public void PrintPdf_OnEachPrinterOfTheList()
    {
        var before = PrintedFiles();
        var printers = new List<Printer> { new Printer { Name = PdfPrinter }, new Printer { Name = PdfPrinter } };
        Assert.True(PrinterService.PrintPdf(new MemoryStream(MakePdf(2)), printers));
        // WaitForPrintedPages sees two pages, then the loop waits up to 60 seconds for two new
        // output files, one for each list entry.
        Assert.Equal(2, WaitForPrintedPages(before).Count);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (PrintedFiles().Except(before).Count() < 2 && DateTime.UtcNow < deadline) Thread.Sleep(500);
        Assert.Equal(2, PrintedFiles().Except(before).Count());

        // A print that fails while reading the document leaves it whole for the next printer.
        before = PrintedFiles();
        // The stream throws only once, so the list's result is false, yet three pages still print
        // from the other entry.
        Assert.False(PrinterService.PrintPdf(new FailingOnceStream(MakePdf(3)), printers));
        Assert.Equal(3, WaitForPrintedPages(before).Count);
    }

    /// <summary>
    /// A document whose first read past its start fails once, as a broken connection would.
    /// </summary>
    private class FailingOnceStream : MemoryStream
    {
        private bool _failed;

        public FailingOnceStream(byte[] buffer) : base(buffer) { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The first read, at position 0, passes; the next read throws, and later reads pass
            // again.
            if (!_failed && Position > 0)
            {
                _failed = true;
                throw new IOException("The connection was lost.");
            }
            return base.Read(buffer, offset, count);
        }
    }

    [Fact]
    public async Task PrintJob_DownloadsTheDocumentFromItsSourceUrl()
    {
        using var listener = new HttpListener();
        // A random port from 18000 to 18999, for a listener that answers one request with the PDF.
        int port = 18000 + Random.Shared.Next(1000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var document = MakePdf(2);
        var serve = Task.Run(() =>
        {
            var context = listener.GetContext();
            context.Response.OutputStream.Write(document);
            context.Response.Close();
        });

        var before = PrintedFiles();
        var job = new Job { SourceUrl = $"http://127.0.0.1:{port}/document.pdf" };
        Assert.True(PrinterService.PrintJob(job, new Printer { Name = PdfPrinter }));
        await serve;
        // PrintJob stores the downloaded bytes on the job.
        Assert.Equal(document, job.Document);
        Assert.Equal(2, WaitForPrintedPages(before).Count);
    }
}
