/*
 * Tests PrinterService against the CUPS printers of the test setup, PdfPrinter and Trays. It
 * covers printer sync and the paper sources, sizes and resolutions that each printer reports, both
 * one printer at a time and for a list.
 */
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using Xunit;

namespace CloudPrint.Tests;

public class PrinterServiceTests : TestBase
{
    [Fact]
    public async Task GetPrinters_SyncsWithCupsAndDeletesDisabled()
    {
        // A stored printer that CUPS doesn't know; the sync keeps it but disables it.
        PrinterService.SavePrinter(new Printer { Name = "Gone", Enabled = true });

        var printers = await PrinterService.GetPrintersAsync(fetchFromRemote: true);
        Assert.Contains(printers, p => p.Name == PdfPrinter && p.Enabled);
        Assert.Contains(printers, p => p.Name == "Trays" && p.Enabled);
        Assert.False(printers.Single(p => p.Name == "Gone").Enabled);
        Assert.DoesNotContain(await PrinterService.GetPrintersAsync(enabledOnly: true), p => p.Name == "Gone");

        await PrinterService.DeleteDisabledPrinters();
        Assert.DoesNotContain(await PrinterService.GetPrintersAsync(), p => p.Name == "Gone");

        var trays = printers.Single(p => p.Name == "Trays");
        trays.Enabled = false;
        // A saved Enabled flag stays set across a plain read without a remote fetch.
        PrinterService.SavePrinters(new List<Printer> { trays });
        Assert.False((await PrinterService.GetPrintersAsync()).Single(p => p.Name == "Trays").Enabled);
    }

    [Fact]
    public async Task Capabilities_OfCupsPrinters()
    {
        var sources = PrinterService.GetPaperSources("Trays");
        Assert.NotEmpty(sources);
        // Each source's Name is the printer name, a dash and the source's own name.
        Assert.All(sources, s => Assert.Equal("Trays-" + s.SourceName, s.Name));

        var sizes = PrinterService.GetPaperSizes(PdfPrinter);
        Assert.Contains(sizes, s => s.PaperSizeName == "US Letter" && s.Width == 216 && s.Height == 279);
        // Exactly one size has kind 0, the custom one, and it comes last.
        Assert.Single(sizes, s => s.PaperSizeKind == 0);
        Assert.Equal(0, sizes.Last().PaperSizeKind);

        // CUPS lists only custom (dpi) resolutions, and custom ones are never offered.
        Assert.Empty(PrinterService.GetPrinterResolutions("Trays"));

        var printers = new List<Printer> { new Printer { Name = PdfPrinter }, new Printer { Name = "Trays" } };
        // The list versions return the sum of the per-printer results.
        Assert.Equal(sizes.Count + PrinterService.GetPaperSizes("Trays").Count, (await PrinterService.GetPaperSizesAsync(printers)).Count);
        Assert.Equal(sources.Count + PrinterService.GetPaperSources(PdfPrinter).Count, (await PrinterService.GetPaperSourcesAsync(printers)).Count);
        Assert.Empty(await PrinterService.GetPrinterResolutionsAsync(printers));

        // An unknown printer gives empty lists rather than an exception.
        Assert.Empty(PrinterService.GetPaperSources("NoSuchPrinter"));
        Assert.Empty(PrinterService.GetPaperSizes("NoSuchPrinter"));
        Assert.Empty(PrinterService.GetPrinterResolutions("NoSuchPrinter"));
    }
}
