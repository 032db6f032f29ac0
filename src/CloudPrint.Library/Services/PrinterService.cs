/*
 * Lists the printers installed on this machine, with their paper sources, paper sizes and
 * resolutions, through System.Drawing.Printing. It keeps the printer records in the local database
 * in step with that list and prints PDF streams through an IPdfPrintService. Each static entry
 * point builds its own DatabaseService or PrinterService, and creating a PrinterService
 * initializes the PDF library before its print service is made. Job printing first downloads the
 * document from the job's source URL when it holds no bytes. It then prints to one or more
 * printers or configurations and asks CloudQueueService to remove the job only when every print
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing.Printing;
using System.Net.Http;
using CloudPrint.Pdfium;
using CloudPrint.Pdfium.Native;
using CloudPrint.Library.Models;
using CloudPrint.Library.Database;
using Microsoft.Extensions.Logging;
using PaperSize = CloudPrint.Library.Models.PaperSize;
using PaperSource = CloudPrint.Library.Models.PaperSource;
using PrinterResolution = CloudPrint.Library.Models.PrinterResolution;

namespace CloudPrint.Library.Services;

public class PrinterService
{
    /// <summary>
    /// Created in the constructor for each instance; the static print helpers reach it through a
    /// new PrinterService built on each call.
    /// </summary>
    private readonly IPdfPrintService _pdfPrintService;

    /// <summary>
    /// PdfLibrary.EnsureInitialized runs before the print service is built, so the PDF library is
    /// ready before any Print call. The optional logger is handed on to the print service.
    /// </summary>
    public PrinterService(ILogger? logger = null)
    {
        PdfLibrary.EnsureInitialized();
        _pdfPrintService = new PdfPrintService(logger);
    }

    /// <summary>
    /// When fetchFromRemote is true, stored printers are synced with the installed ones before the
    /// read. New names are inserted with a Created time, known names are updated, and stored
    /// printers missing from the installed list are marked disabled. Any exception during the sync
    /// is logged when a logger is given and then swallowed, and the stored list is still read and
    /// returned, sorted by name.
    /// </summary>
    public static async Task<List<Printer>> GetPrintersAsync(bool enabledOnly = false, bool fetchFromRemote = false, ILogger? logger = null)
    {
        if (fetchFromRemote)
        {
            using var _databaseService = new DatabaseService();
            try
            {
                var remotePrinters = GetInstalledPrinters();
                var localPrinters = _databaseService.GetAll<Printer>();

                foreach (var remotePrinter in remotePrinters)
                {
                    // Every installed printer is written as enabled; installed and stored printers
                    // are matched by exact Name only.
                    remotePrinter.Enabled = true;
                    if (!localPrinters.Any(p => p.Name == remotePrinter.Name))
                    {
                        remotePrinter.Created = DateTime.Now;
                        _databaseService.Insert(remotePrinter);
                    }
                    else
                    {
                        var localPrinter = localPrinters.First(p => p.Name == remotePrinter.Name);
                        // Created is copied from the stored record so that the updated record
                        // keeps the time it was first inserted.
                        remotePrinter.Created = localPrinter.Created;
                        _databaseService.Update(remotePrinter);
                    }
                }

                // Disable printers not in the remote list
                foreach (var localPrinter in localPrinters)
                {
                    // Example: with A and B stored and A and C installed, C is inserted and A
                    // updated above; in this loop A is written as enabled and B as disabled.
                    var isOnline = false;
                    foreach (var remotePrinter in remotePrinters)
                    {
                        if (localPrinter.Name == remotePrinter.Name)
                        {
                            isOnline = true;
                            break;
                        }
                    }
                    localPrinter.Enabled = isOnline;
                    _databaseService.Update(localPrinter);
                }
            }
            catch (Exception ex)
            {
                if (logger is not null)
                {
                    logger.LogError("Unhandled error fetching printers. " + ex.Message);
                }
            }
        }

        // A second DatabaseService reads the result after any sync above has finished; enabledOnly
        // filters on the Enabled flag before sorting by name.
        using var storedPrintersDatabaseService = new DatabaseService();
        if (enabledOnly)
        {
            return storedPrintersDatabaseService.GetAll<Printer>().Where(p => p.Enabled).OrderBy(p => p.Name).ToList();
        }
        else
        {
            return storedPrintersDatabaseService.GetAll<Printer>().OrderBy(p => p.Name).ToList();
        }
    }

    /// <summary>
    /// Makes one enabled Printer for each name in PrinterSettings.InstalledPrinters; the list is
    /// empty when no printer is installed.
    /// </summary>
    public static List<Printer> GetInstalledPrinters()
    {
        var printers = new List<Printer>();
        for (int i = 0; i < PrinterSettings.InstalledPrinters.Count; i++)
        {
            var printerName = PrinterSettings.InstalledPrinters[i];
            var printer = new Printer
            {
                Name = printerName,
                Enabled = true
            };
            printers.Add(printer);
        }

        return printers;
    }

    /// <summary>
    /// An unknown or unavailable printer name makes IsValid false, and the result is then an empty
    /// list. A source is marked Default when its SourceName equals the source name in the default
    /// page settings, so sources that share that name are all marked.
    /// </summary>
    public static List<PaperSource> GetPaperSources(string printerName)
    {
        var paperSources = new List<PaperSource>();

        var settings = new PrinterSettings();
        settings.PrinterName = printerName;

        if (settings.IsValid)
        {
            var defaultPaperSource = settings.DefaultPageSettings.PaperSource.SourceName;

            foreach (System.Drawing.Printing.PaperSource paperSource in settings.PaperSources)
            {
                paperSources.Add(new PaperSource
                {
                    PrinterName = printerName,
                    SourceName = paperSource.SourceName,
                    Default = (defaultPaperSource == paperSource.SourceName)
                });
            }
        }

        return paperSources;
    }

    public static async Task<List<PaperSource>> GetPaperSourcesAsync(string printerName)
    {
        // Runs the blocking System.Drawing query on a thread-pool thread.
        return await Task.Run(() => GetPaperSources(printerName));
    }

    /// <summary>
    /// Starts one query per printer at once and waits for all of them. The results are joined in
    /// the order of the given printers, and each entry carries its PrinterName. If any query
    /// throws, the awaited WhenAll throws and nothing is returned.
    /// </summary>
    public static async Task<List<PaperSource>> GetPaperSourcesAsync(List<Printer> printers)
    {
        var paperSourceTasks = new List<Task<List<PaperSource>>>();
        foreach (var printer in printers)
        {
            paperSourceTasks.Add(GetPaperSourcesAsync(printer.Name));
        }

        var results = await Task.WhenAll(paperSourceTasks);

        var paperSources = new List<PaperSource>();
        foreach (var result in results)
        {
            paperSources.AddRange(result);
        }

        return paperSources;
    }

    /// <summary>
    /// Sizes the driver reports as Custom are skipped. For a valid printer a single custom entry
    /// with no dimensions is added at the end instead. Default is matched by PaperKind, and width
    /// and height are the driver's values in hundredths of an inch.
    /// </summary>
    public static List<PaperSize> GetPaperSizes(string printerName)
    {
        var paperSizes = new List<PaperSize>();

        var settings = new PrinterSettings();
        settings.PrinterName = printerName;

        if (settings.IsValid)
        {
            var paperSizeCollection = settings.PaperSizes;
            var defaultPaperSize = settings.DefaultPageSettings.PaperSize.Kind;

            foreach (System.Drawing.Printing.PaperSize paperSize in paperSizeCollection)
            {
                if (paperSize.Kind != PaperKind.Custom)
                {
                    paperSizes.Add(new PaperSize
                    {
                        PrinterName = printerName,
                        PaperSizeName = paperSize.PaperName,
                        PaperSizeKind = (int)paperSize.Kind,
                        WidthHundrethInch = paperSize.Width,
                        HeightHundrethInch = paperSize.Height,
                        Default = (paperSize.Kind == defaultPaperSize)
                    });
                }
            }

            // Width, height and Default are not set on this entry, even when the printer's default
            // page size is a custom one.
            paperSizes.Add(new PaperSize
            {
                PrinterName = printerName,
                PaperSizeName = "Custom (Milimeters)",
                PaperSizeKind = (int)PaperKind.Custom,
            });
        }

        return paperSizes;
    }

    public static async Task<List<PaperSize>> GetPaperSizesAsync(string printerName)
    {
        return await Task.Run(() => GetPaperSizes(printerName));
    }

    public static async Task<List<PaperSize>> GetPaperSizesAsync(List<Printer> printers)
    {
        var paperSizeTasks = new List<Task<List<PaperSize>>>();
        foreach (var printer in printers)
        {
            paperSizeTasks.Add(GetPaperSizesAsync(printer.Name));
        }

        var results = await Task.WhenAll(paperSizeTasks);

        var paperSizes = new List<PaperSize>();
        foreach (var result in results)
        {
            paperSizes.AddRange(result);
        }

        return paperSizes;
    }

    /// <summary>
    /// A Custom default resolution is treated as High, so that printer's High entry, if it lists
    /// one, is marked Default. Custom entries are skipped, and the name is the
    /// PrinterResolutionKind member name, such as High or Draft.
    /// </summary>
    public static List<PrinterResolution> GetPrinterResolutions(string printerName)
    {
        var printerResolutions = new List<PrinterResolution>();

        var settings = new PrinterSettings();
        settings.PrinterName = printerName;

        if (settings.IsValid)
        {
            var defaultResolution = settings.DefaultPageSettings.PrinterResolution.Kind;
            if (defaultResolution == PrinterResolutionKind.Custom)
            {
                defaultResolution = PrinterResolutionKind.High;
            }

            foreach (System.Drawing.Printing.PrinterResolution printerResolution in settings.PrinterResolutions)
            {
                if (printerResolution.Kind != PrinterResolutionKind.Custom)
                {
                    printerResolutions.Add(new PrinterResolution
                    {
                        PrinterName = printerName,
                        PrinterResolutionKind = (int)printerResolution.Kind,
                        PrinterResolutionName = Enum.GetName(printerResolution.Kind),
                        Default = (printerResolution.Kind == defaultResolution)
                    });
                }
            }
        }

        return printerResolutions;
    }

    public static async Task<List<PrinterResolution>> GetPrinterResolutionsAsync(string printerName)
    {
        return await Task.Run(() => GetPrinterResolutions(printerName));
    }

    public static async Task<List<PrinterResolution>> GetPrinterResolutionsAsync(List<Printer> printers)
    {
        var printerResolutionTasks = new List<Task<List<PrinterResolution>>>();
        foreach (var printer in printers)
        {
            printerResolutionTasks.Add(GetPrinterResolutionsAsync(printer.Name));
        }

        var results = await Task.WhenAll(printerResolutionTasks);

        var printerResolutions = new List<PrinterResolution>();
        foreach (var result in results)
        {
            printerResolutions.AddRange(result);
        }

        return printerResolutions;
    }

    /// <summary>
    /// Deletes each disabled stored printer, ignores a delete that throws and goes on to the next
    /// one. Nothing is awaited, so the work runs synchronously before the task is returned.
    /// </summary>
    public static async Task DeleteDisabledPrinters()
    {
        using var _databaseService = new DatabaseService();

        var disabledPrinters = _databaseService.GetAll<Printer>().Where(p => !p.Enabled).ToList();

        foreach (var printer in disabledPrinters)
        {
            try
            {
                _databaseService.Delete(printer);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Every print setting is taken from the configuration; null optional paper or resolution
    /// fields are passed through as they are. Any exception from the print service is logged and
    /// turned into false, so true only means Print returned without throwing.
    /// </summary>
    public static bool PrintPdf(Stream pdfStream, PrintJobConfiguration printJobConfiguration, ILogger? logger = null)
    {
        var printerService = new PrinterService(logger);

        try
        {
            printerService._pdfPrintService.Print(pdfStream, printJobConfiguration.PrinterName, printJobConfiguration.PrintCopies,
                                       printJobConfiguration.PrintColor, printJobConfiguration.PrintLandscape,
                                       printJobConfiguration.PrintDuplex, printJobConfiguration.PrintDuplexHorizontal,
                                       printJobConfiguration.Collated, printJobConfiguration.PaperSource,
                                       printJobConfiguration.PaperSizeKind, printJobConfiguration.CustomPaperSizeWidth, printJobConfiguration.CustomPaperSizeHeight,
                                       printJobConfiguration.PrinterResolutionKind);
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                logger.LogError("Error printing document on printer \"" + printJobConfiguration.PrinterName + "\". " + ex.Message);
            }
            return false;
        }

        return true;
    }

    public static bool PrintPdf(Stream pdfStream, Printer printer, ILogger? logger = null)
    {
        var printerService = new PrinterService(logger);

        try
        {
            // One copy with fixed settings: color, portrait, one-sided, collated, and no paper
            // source, paper size or resolution overrides.
            printerService._pdfPrintService.Print(pdfStream, printer.Name, 1, true, false, false, false, true, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                logger.LogError("Error printing document on printer \"" + printer.Name + "\". " + ex.Message);
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries every configuration, even after a failure, and returns false if any one failed.
    /// </summary>
    public static bool PrintPdf(Stream pdfStream, List<PrintJobConfiguration> printJobConfigurations, ILogger? logger = null)
    {
        var success = true;

        foreach (var printJobConfiguration in printJobConfigurations)
        {
            try
            {
                if (!PrintPdf(pdfStream, printJobConfiguration, logger))
                {
                    success = false;
                }
                // The single-configuration overload returns false instead of throwing, so this
                // rewind also runs after a failed print and the next configuration reads the
                // stream from byte 0. The catch below only handles exceptions from the call or
                // from the rewind itself.
                pdfStream.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception ex)
            {
                if (logger is not null)
                {
                    logger.LogError("Error printing document on printer \"" + printJobConfiguration.PrinterName + "\". " + ex.Message);
                }
                success = false;
            }
        }


        return success;
    }

    /// <summary>
    /// One PrinterService is shared by all printers; a failure is logged and marks the result
    /// false, and the loop moves on to the next printer.
    /// </summary>
    public static bool PrintPdf(Stream pdfStream, List<Printer> printers, ILogger? logger = null)
    {
        var success = true;

        var printerService = new PrinterService(logger);

        foreach (var printer in printers)
        {
            try
            {
                printerService._pdfPrintService.Print(pdfStream, printer.Name, 1, true, false, false, false, true, null, null, null, null, null);
            }
            catch (Exception ex)
            {
                if (logger is not null)
                {
                    logger.LogError("Error printing document on printer \"" + printer.Name + "\". " + ex.Message);
                }
                success = false;
            }
            finally
            {
                // The rewind comes after every print, a throwing one too, so the next printer
                // reads the stream from byte 0.
                pdfStream.Seek(0, SeekOrigin.Begin);
            }
        }

        return success;
    }

    /// <summary>
    /// Uses the same fixed settings as the Printer overload, with the printer chosen by name. Here
    /// the logger is used only for the error message and is not given to the PrinterService.
    /// </summary>
    public static bool PrintPdf(Stream pdfStream, string printerName, ILogger? logger = null)
    {
        var printerService = new PrinterService();

        try
        {
            printerService._pdfPrintService.Print(pdfStream, printerName, 1, true, false, false, false, true, null, null, null, null, null);
        }
        catch (Exception ex)
        {
            if (logger is not null)
            {
                logger.LogError("Error printing document on printer \"" + printerName + "\". " + ex.Message);
            }
            return false;
        }

        return true;
    }

    /// <summary>
    /// Fetches the document when needed, then prints it once to the given printer.
    /// </summary>
    public static bool PrintJob(Job job, Printer printer, bool removeJobFromCloudQueueAfterPrint = false, ILogger? logger = null)
    {
        job = FetchDocument(job, logger);

        // A failed or skipped download leaves Document null or empty; either is printed as an
        // empty document, which fails and returns false.
        var success = PrintPdf(new MemoryStream(job.Document ?? Array.Empty<byte>()), printer, logger);

        // Removal is requested only when printing returned true, so a failed print leaves the job
        // in its cloud queue.
        if (success && removeJobFromCloudQueueAfterPrint)
        {
            CloudQueueService.RemoveJobFromCloudQueue(job, logger);
        }

        return success;
    }

    /// <summary>
    /// Same flow for several printers; a failure on any one of them keeps the job queued, even if
    /// the other printers printed it.
    /// </summary>
    public static bool PrintJob(Job job, List<Printer> printers, bool removeJobFromCloudQueueAfterPrint = false, ILogger? logger = null)
    {
        job = FetchDocument(job, logger);

        var success = PrintPdf(new MemoryStream(job.Document ?? Array.Empty<byte>()), printers, logger);

        if (success && removeJobFromCloudQueueAfterPrint)
        {
            CloudQueueService.RemoveJobFromCloudQueue(job, logger);
        }

        return success;
    }

    /// <summary>
    /// Same flow, with every print setting taken from the one configuration.
    /// </summary>
    public static bool PrintJob(Job job, PrintJobConfiguration printJobConfiguration, bool removeJobFromCloudQueueAfterPrint = false, ILogger? logger = null)
    {
        job = FetchDocument(job, logger);

        var success = PrintPdf(new MemoryStream(job.Document ?? Array.Empty<byte>()), printJobConfiguration, logger);

        if (success && removeJobFromCloudQueueAfterPrint)
        {
            CloudQueueService.RemoveJobFromCloudQueue(job, logger);
        }

        return success;
    }

    /// <summary>
    /// Same flow for several configurations; the job is removed only when every configuration
    /// printed.
    /// </summary>
    public static bool PrintJob(Job job, List<PrintJobConfiguration> printJobConfigurations, bool removeJobFromCloudQueueAfterPrint = false, ILogger? logger = null)
    {
        job = FetchDocument(job, logger);

        var success = PrintPdf(new MemoryStream(job.Document ?? Array.Empty<byte>()), printJobConfigurations, logger);

        if (success && removeJobFromCloudQueueAfterPrint)
        {
            CloudQueueService.RemoveJobFromCloudQueue(job, logger);
        }

        return success;
    }

    /// <summary>
    /// Upserts each printer within one DatabaseService session; an empty list writes nothing.
    /// </summary>
    public static void SavePrinters(List<Printer> printers)
    {
        using var _databaseService = new DatabaseService();

        foreach (var printer in printers)
        {
            _databaseService.Upsert(printer);
        }
    }

    public static void SavePrinter(Printer printer)
    {
        using var _databaseService = new DatabaseService();

        _databaseService.Upsert(printer);
    }

    /// <summary>
    /// Downloads only when Document is null or empty and SourceUrl is non-empty, blocking on the
    /// HTTP call through Result. A failed download is logged when a logger is given and leaves
    /// Document as it was. The same Job object is changed in place and returned.
    /// </summary>
    private static Job FetchDocument(Job job, ILogger? logger = null)
    {
        if (job.Document == null || job.Document.Length == 0)
        {
            if (job.SourceUrl is not null && job.SourceUrl.Length > 0)
            {
                try
                {
                    using var httpClient = new HttpClient();
                    job.Document = httpClient.GetByteArrayAsync(job.SourceUrl).Result;
                }
                catch (Exception ex)
                {
                    if (logger is not null)
                    {
                        logger.LogError("Error fetching document from " + job.SourceUrl + ". " + ex.Message);
                    }
                }
            }
        }

        return job;
    }
}
