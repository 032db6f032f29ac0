/*
 * Backs the editor for one printer-to-cloud-queue assignment: the chosen printer, queue, enabled
 * state and print settings, plus the lists each choice is picked from. Every editable value has an
 * Initial snapshot and a Changed flag comparing the two, and SelectedPrinterChanged ORs the
 * printer and all print-setting flags together. Print-setting setters also re-announce
 * SelectedPrinter and SelectedPrinterChanged, since that aggregate depends on them. Changing the
 * printer clears paper source, size and resolution and, when anything differs from its snapshot,
 * reloads that printer's option lists asynchronously.
 */
using System.ComponentModel;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;

namespace CloudPrint.WindowsClient.ViewModels;

/// <summary>
/// Derives from Printer, but the printer being assigned is held in SelectedPrinter; Created is the
/// only member written here that this class does not declare.
/// </summary>
internal class PrinterCloudQueueAssignmentView : Printer, INotifyPropertyChanged
{

    private bool _collated;

    private bool _printColor;

    public Guid Id { get; set; }

    /// <summary>
    /// Drops the paper source, size and resolution first, since they came from the previous
    /// printer's lists, and only then tests SelectedPrinterChanged, so the cleared values count in
    /// that test. Example: reselecting the initial printer after a non-null initial paper source
    /// still reloads, because SelectedPaperSource is now null.
    /// </summary>
    public Printer SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            _selectedPrinter = value;
            SelectedPaperSource = null;
            SelectedPaperSize = null;
            SelectedPrinterResolution = null;

            if (_selectedPrinter != null && _selectedPrinter.Name != "" && SelectedPrinterChanged)
            {
                SetPrinterSettingsAsync();
            }

            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
            OnPropertyChanged("InactivePrinter");
        }
    }

    private Printer _selectedPrinter { get; set; }

    /// <summary>
    /// True when the selected printer's name is not in AvailablePrinters, as with the name-only
    /// placeholder the first constructor builds; matching is by name.
    /// </summary>
    public bool InactivePrinter
    {
        get
        {
            if (SelectedPrinter == null)
            {
                return false;
            }
            return AvailablePrinters.FindIndex(p => p.Name == SelectedPrinter.Name) == -1;
        }
    }

    /// <summary>
    /// The Initial properties hold the starting values; each Changed property compares against one
    /// of them.
    /// </summary>
    private Printer InitialSelectedPrinter { get; set; }

    /// <summary>
    /// Queue and Enabled changes raise only their own flags and are left out of
    /// SelectedPrinterChanged, so they never start a reload of printer options.
    /// </summary>
    public CloudQueue SelectedCloudQueue
    {
        get => _selectedCloudQueue;
        set
        {
            _selectedCloudQueue = value;
            OnPropertyChanged("SelectedCloudQueue");
            OnPropertyChanged("SelectedCloudQueueChanged");
            OnPropertyChanged("InactiveCloudQueue");
        }
    }

    private CloudQueue _selectedCloudQueue { get; set; }
    /// <summary>
    /// Matched by Id only, so a queue whose DisplayName differs but whose Id is listed still counts
    /// as active.
    /// </summary>
    public bool InactiveCloudQueue
    {
        get
        {
            if (SelectedCloudQueue == null)
            {
                return false;
            }
            return AvailableCloudQueues.FindIndex(q => q.Id == SelectedCloudQueue.Id) == -1;
        }
    }
    private CloudQueue InitialSelectedCloudQueue { get; set; }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            OnPropertyChanged("Enabled");
            OnPropertyChanged("EnabledChanged");
        }
    }

    private bool _enabled { get; set; }

    private bool InitialEnabled { get; set; }


    public PaperSource SelectedPaperSource
    {
        get => _selectedPaperSource;
        set
        {
            _selectedPaperSource = value;
            OnPropertyChanged("SelectedPaperSource");
            OnPropertyChanged("SelectedPaperSourceChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private PaperSource _selectedPaperSource { get; set; }

    public PaperSource InitialSelectedPaperSource { get; set; }

    /// <summary>
    /// A standard size copies its Width and Height into the two millimetre properties; Custom
    /// leaves their current values for editing; null clears both. Example: a size with Width 210
    /// and Height 297 sets them to 210 and 297.
    /// </summary>
    public PaperSize SelectedPaperSize
    {
        get => _selectedPaperSize;
        set
        {
            if (value != null)
            {
                if (value.PaperSizeKind != PaperSizeKind.Custom)
                {
                    PaperSizeWidthMillimeters = value.Width;
                    PaperSizeHeightMillimeters = value.Height;
                }
            }
            else
            {
                PaperSizeWidthMillimeters = null;
                PaperSizeHeightMillimeters = null;
            }

            // The dimensions are written before the size is stored, so their notifications fire
            // while IsCustomPaperSize still reflects the old size; the names are raised again
            // below.
            _selectedPaperSize = value;
            OnPropertyChanged("SelectedPaperSize");
            OnPropertyChanged("SelectedPaperSizeChanged");
            OnPropertyChanged("IsCustomPaperSize");
            OnPropertyChanged("IsCustomPaperSizeChanged");
            OnPropertyChanged("PaperSizeWidthMillimeters");
            OnPropertyChanged("PaperSizeWidthMillimetersChanged");
            OnPropertyChanged("PaperSizeHeightMillimeters");
            OnPropertyChanged("PaperSizeHeightMillimetersChanged");
            OnPropertyChanged("IsCustomPaperSizeChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private PaperSize _selectedPaperSize { get; set; }

    public bool IsCustomPaperSize
    {
        get
        {
            if (SelectedPaperSize == null)
            {
                return false;
            }
            return SelectedPaperSize.PaperSizeKind == PaperSizeKind.Custom;
        }
    }

    public PaperSize InitialSelectedPaperSize { get; set; }

    public int? PaperSizeWidthMillimeters
    {
        get => _paperSizeWidthMillimeters;
        set
        {
            _paperSizeWidthMillimeters = value;
            OnPropertyChanged("PaperSizeWidthMillimeters");
            OnPropertyChanged("PaperSizeWidthMillimetersChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private int? _paperSizeWidthMillimeters { get; set; }

    private int? InitialPaperSizeWidthMillimeters { get; set; }

    public int? PaperSizeHeightMillimeters
    {
        get => _paperSizeHeightMillimeters;
        set
        {
            _paperSizeHeightMillimeters = value;
            OnPropertyChanged("PaperSizeHeightMillimeters");
            OnPropertyChanged("PaperSizeHeightMillimetersChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private int? _paperSizeHeightMillimeters { get; set; }

    private int? InitialPaperSizeHeightMillimeters { get; set; }


    public PrinterResolution SelectedPrinterResolution
    {
        get => _selectedPrinterResolution;
        set
        {
            _selectedPrinterResolution = value;
            OnPropertyChanged("SelectedPrinterResolution");
            OnPropertyChanged("SelectedPrinterResolutionChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");


        }
    }

    private PrinterResolution _selectedPrinterResolution { get; set; }

    public PrinterResolution InitialSelectedPrinterResolution { get; set; }
    public int PrintCopies
    {
        get => _printCopies;
        set
        {
            _printCopies = value;
            OnPropertyChanged("PrintCopies");
            OnPropertyChanged("PrintCopiesChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private int _printCopies { get; set; }

    private int InitialPrintCopies { get; set; }

    public bool PrintDuplex
    {
        get => _printDuplex;
        set
        {
            _printDuplex = value;
            // Turning duplex off clears the horizontal flag through its setter, which raises that
            // flag's notifications too; turning it on leaves the flag as it was.
            if (_printDuplex == false)
            {
                PrintDuplexHorizontal = false;
            }
            OnPropertyChanged("PrintDuplex");
            OnPropertyChanged("PrintDuplexChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private bool _printDuplex { get; set; }

    private bool InitialPrintDuplex { get; set; }

    public bool PrintDuplexHorizontal
    {
        get => _printDuplexHorizontal;
        set
        {
            _printDuplexHorizontal = value;
            OnPropertyChanged("PrintDuplexHorizontal");
            OnPropertyChanged("PrintDuplexHorizontalChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private bool _printDuplexHorizontal { get; set; }

    private bool InitialPrintDuplexHorizontal { get; set; }

    public bool PrintLandscape
    {
        get => _printLandscape;
        set
        {
            _printLandscape = value;
            OnPropertyChanged("PrintLandscape");
            OnPropertyChanged("PrintLandscapeChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private bool _printLandscape { get; set; }

    private bool InitialPrintLandscape { get; set; }

    public bool Collated
    {
        get => _collated;
        set
        {
            _collated = value;
            OnPropertyChanged("Collated");
            OnPropertyChanged("CollatedChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private bool InitialCollated { get; set; }

    public bool PrintColor
    {
        get => _printColor;
        set
        {
            _printColor = value;
            OnPropertyChanged("PrintColor");
            OnPropertyChanged("PrintColorChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private bool InitialPrintColor { get; set; }

    public List<Printer> AvailablePrinters { get; set; }

    public List<CloudQueue> AvailableCloudQueues { get; set; }


    /// <summary>
    /// These three notify when replaced because SetPrinterSettingsAsync swaps them in after its
    /// awaited requests finish.
    /// </summary>
    public List<PaperSource> AvailablePaperSources
    {
        get => _availablePaperSources;
        set
        {
            _availablePaperSources = value;
            OnPropertyChanged("AvailablePaperSources");
        }
    }

    private List<PaperSource> _availablePaperSources { get; set; }

    public List<PaperSize> AvailablePaperSizes
    {
        get => _availablePaperSizes;
        set
        {
            _availablePaperSizes = value;
            OnPropertyChanged("AvailablePaperSizes");
        }
    }

    private List<PaperSize> _availablePaperSizes { get; set; }

    public List<PrinterResolution> AvailablePrinterResolutions
    {
        get => _availablePrinterResolutions;
        set
        {
            _availablePrinterResolutions = value;
            OnPropertyChanged("AvailablePrinterResolutions");
        }
    }

    private List<PrinterResolution> _availablePrinterResolutions { get; set; }

    /// <summary>
    /// Example: with the printer untouched and copies raised from 1 to 2, this is true through
    /// SelectedPrintCopiesChanged, which is enough for the SelectedPrinter setter to reload.
    /// </summary>
    public bool SelectedPrinterChanged => InitialSelectedPrinter != SelectedPrinter || SelectedPaperSourceChanged || SelectedPaperSizeChanged || PaperSizeWidthMillimetersChanged || PaperSizeHeightMillimetersChanged || SelectedPrinterResolutionChanged || SelectedPrintCopiesChanged || SelectedPrintDuplexChanged || SelectedPrintDuplexHorizontalChanged || SelectedPrintLandscapeChanged || SelectedCollatedChanged || SelectedPrintColorChanged;

    public bool SelectedCloudQueueChanged => InitialSelectedCloudQueue != SelectedCloudQueue;

    public bool EnabledChanged => InitialEnabled != Enabled;
    public bool SelectedPaperSourceChanged => InitialSelectedPaperSource != SelectedPaperSource;

    public bool SelectedPaperSizeChanged => InitialSelectedPaperSize != SelectedPaperSize;

    /// <summary>
    /// Counts only for a Custom size. Example: initial width 100, then a standard size copying 210
    /// in, gives false here; the change shows through SelectedPaperSizeChanged instead.
    /// </summary>
    public bool PaperSizeWidthMillimetersChanged
    {
        get
        {
            if (IsCustomPaperSize == false)
            {
                return false;
            }
            return InitialPaperSizeWidthMillimeters != PaperSizeWidthMillimeters;
        }
    }

    public bool PaperSizeHeightMillimetersChanged
    {
        get
        {
            if (IsCustomPaperSize == false)
            {
                return false;
            }
            return InitialPaperSizeHeightMillimeters != PaperSizeHeightMillimeters;
        }
    }

    public bool SelectedPrinterResolutionChanged => InitialSelectedPrinterResolution != SelectedPrinterResolution;

    public bool SelectedPrintCopiesChanged => InitialPrintCopies != PrintCopies;

    public bool SelectedPrintDuplexChanged => InitialPrintDuplex != PrintDuplex;

    public bool SelectedPrintDuplexHorizontalChanged => InitialPrintDuplexHorizontal != PrintDuplexHorizontal;

    public bool SelectedPrintLandscapeChanged => InitialPrintLandscape != PrintLandscape;

    public bool SelectedCollatedChanged => InitialCollated != Collated;

    public bool SelectedPrintColorChanged => InitialPrintColor != PrintColor;

    /// <summary>
    /// Rebuilds the editor for a stored assignment: the printer and queue are looked up, option
    /// lists narrowed to that printer, and each setting matched with a fallback before values and
    /// snapshots are set.
    /// </summary>
    public PrinterCloudQueueAssignmentView(
        PrinterCloudQueueAssignment assignment,
        List<CloudQueue>? availableQueues,
        List<Printer>? availablePrinters,
        List<PaperSource>? allPaperSources,
        List<PaperSize>? allPaperSizes,
        List<PrinterResolution>? allPrinterResolutions)
    {
        Id = assignment.Id;

        // Empty lists in place of null let the lookups and FindAll calls below run without null
        // checks.
        availableQueues ??= [];
        availablePrinters ??= [];
        allPaperSources ??= [];
        allPaperSizes ??= [];
        allPrinterResolutions ??= [];

        AvailableCloudQueues = availableQueues;
        AvailablePrinters = availablePrinters;

        // With no printer of the stored name, a placeholder carrying only that name is used, which
        // makes InactivePrinter true since FindIndex cannot find the name either.
        Printer currentPrinter = AvailablePrinters.FirstOrDefault(p => p.Name == assignment.PrinterName)
            ?? new Printer()
            {
                Name = assignment.PrinterName
            };

        // A missing queue likewise becomes a placeholder with the stored Id and display name,
        // reported through InactiveCloudQueue.
        CloudQueue currentCloudQueue = AvailableCloudQueues.FirstOrDefault(q => q.Id == assignment.CloudQueueId)
            ?? new CloudQueue()
            {
                Id = assignment.CloudQueueId,
                DisplayName = assignment.CloudQueueName
            };

        // Keeps only options whose PrinterName equals this printer's name; an empty name yields
        // empty lists.
        if (currentPrinter != null && currentPrinter.Name != "")
        {
            AvailablePaperSources = allPaperSources.FindAll(s => s.PrinterName == currentPrinter.Name);
            AvailablePaperSizes = allPaperSizes.FindAll(s => s.PrinterName == currentPrinter.Name);
            AvailablePrinterResolutions = allPrinterResolutions.FindAll(r => r.PrinterName == currentPrinter.Name);
        }
        else
        {
            AvailablePaperSources = [];
            AvailablePaperSizes = [];
            AvailablePrinterResolutions = [];
        }

        // Fallback order: the source with the stored name, else the first marked Default, else
        // null.
        PaperSource? currentPaperSource = AvailablePaperSources.FirstOrDefault(s => s.SourceName == assignment.PaperSourceName);
        if (currentPaperSource == null)
        {
            currentPaperSource = AvailablePaperSources.FirstOrDefault(s => s.Default);
        }

        // Sizes are matched by kind only, falling back to the first Default size, else null.
        PaperSize? currentPaperSize = AvailablePaperSizes.FirstOrDefault(p => p.PaperSizeKind == assignment.PaperSizeKind);
        if (currentPaperSize == null)
        {
            currentPaperSize = AvailablePaperSizes.FirstOrDefault(p => p.Default);
        }

        // Resolution falls back to the first entry of kind High rather than to a Default flag,
        // else null.
        PrinterResolution? currentPrinterResolution = AvailablePrinterResolutions.FirstOrDefault(r => r.PrinterResolutionKind == assignment.PrinterResolutionKind);
        if (currentPrinterResolution == null)
        {
            currentPrinterResolution = AvailablePrinterResolutions.FirstOrDefault(r => r.PrinterResolutionKind == PrinterResolutionKind.High);
        }

        // Each snapshot is set before its value so the flags read false; here every other snapshot
        // still equals its unset value, so SelectedPrinterChanged is false inside the setter and
        // no reload replaces the filtered lists. The printer must precede source, size and
        // resolution, as its setter clears them.
        InitialSelectedPrinter = currentPrinter;
        SelectedPrinter = currentPrinter;

        InitialSelectedCloudQueue = currentCloudQueue;
        SelectedCloudQueue = currentCloudQueue;

        InitialEnabled = assignment.Enabled;
        Enabled = assignment.Enabled;

        InitialSelectedPaperSource = currentPaperSource;
        SelectedPaperSource = currentPaperSource;

        InitialSelectedPaperSize = currentPaperSize;
        SelectedPaperSize = currentPaperSize;

        // Set after SelectedPaperSize, so the stored custom dimensions replace any a standard size
        // copied in.
        InitialPaperSizeWidthMillimeters = assignment.CustomPaperSizeWidthMillimeters;
        PaperSizeWidthMillimeters = assignment.CustomPaperSizeWidthMillimeters;

        InitialPaperSizeHeightMillimeters = assignment.CustomPaperSizeHeightMillimeters;
        PaperSizeHeightMillimeters = assignment.CustomPaperSizeHeightMillimeters;

        InitialSelectedPrinterResolution = currentPrinterResolution;
        SelectedPrinterResolution = currentPrinterResolution;

        // Value before snapshot here, so the flag is briefly true; after both lines it reads
        // false.
        PrintCopies = assignment.PrintCopies;
        InitialPrintCopies = assignment.PrintCopies;

        PrintDuplex = assignment.PrintDuplex;
        InitialPrintDuplex = assignment.PrintDuplex;

        PrintDuplexHorizontal = assignment.PrintDuplexHorizontal;
        InitialPrintDuplexHorizontal = assignment.PrintDuplexHorizontal;

        PrintLandscape = assignment.PrintLandscape;
        InitialPrintLandscape = assignment.PrintLandscape;

        Collated = assignment.Collated;
        InitialCollated = assignment.Collated;

        PrintColor = assignment.PrintColor;
        InitialPrintColor = assignment.PrintColor;

        Created = assignment.Created;
    }


    /// <summary>
    /// Starts a new assignment with the lists stored as given, unfiltered. Snapshots stay at
    /// defaults, so EnabledChanged, SelectedPrintColorChanged and SelectedPrintCopiesChanged start
    /// true (copies: snapshot 0 against 1), making SelectedPrinterChanged true so the first printer
    /// choice reloads.
    /// </summary>
    public PrinterCloudQueueAssignmentView(
        List<CloudQueue>? availableQueues,
        List<Printer>? availablePrinters,
        List<PaperSource>? allPaperSources,
        List<PaperSize>? allPaperSizes,
        List<PrinterResolution>? allPrinterResolutions)
    {
        AvailableCloudQueues = availableQueues;
        AvailablePrinters = availablePrinters;
        AvailablePaperSources = allPaperSources;
        AvailablePaperSizes = allPaperSizes;
        AvailablePrinterResolutions = allPrinterResolutions;

        Enabled = true;
        PrintColor = true;
        PrintCopies = 1;
        Created = DateTime.UtcNow;
    }

    /// <summary>
    /// Same defaults as the list-taking constructor, but fetches queues and printers through the
    /// services and blocks until both arrive.
    /// </summary>
    public PrinterCloudQueueAssignmentView()
    {
        // Get all Available CloudQueues and Printers
        var cloudQueuesTask = CloudQueueService.GetCloudQueuesAsync(true, false, null);
        // Both requests start here so they run while the rest of the constructor proceeds.
        var printersTask = PrinterService.GetPrintersAsync(true, false, null);

        Enabled = true;
        PrintColor = true;
        PrintCopies = 1;
        Created = DateTime.UtcNow;

        // If a Printer is set and Name is not empty set the printer settings
        if (SelectedPrinter != null && SelectedPrinter.Name != "")
        {
            SetPrinterSettingsAsync();
        }
        else
        {
            AvailablePaperSources = [];
            AvailablePaperSizes = [];
            AvailablePrinterResolutions = [];
        }

        // Wait to finish previously started async logic
        Task.WaitAll(cloudQueuesTask, printersTask);

        // Results are read only after WaitAll, which blocks the calling thread and rethrows a
        // failed request as an AggregateException.
        AvailableCloudQueues = cloudQueuesTask.Result;
        AvailablePrinters = printersTask.Result;
    }

    /// <summary>
    /// Called without awaiting from the SelectedPrinter setter and the parameterless constructor;
    /// all three requests are keyed by the printer's name.
    /// </summary>
    private async Task SetPrinterSettingsAsync()
    {
        // Three sequential requests; the lists are replaced only while their printer is still the
        // selected one, so a slower load for an earlier choice neither overwrites nor mixes them.
        var printer = _selectedPrinter;
        var paperSources = await PrinterService.GetPaperSourcesAsync(printer.Name);
        var paperSizes = await PrinterService.GetPaperSizesAsync(printer.Name);
        var printerResolutions = await PrinterService.GetPrinterResolutionsAsync(printer.Name);
        if (printer != _selectedPrinter) return;
        // Assigned through the setters so bound controls refresh; after a printer change the
        // selections were already cleared and stay null.
        AvailablePaperSources = paperSources;
        AvailablePaperSizes = paperSizes;
        AvailablePrinterResolutions = printerResolutions;
    }


    // PropertyChanged function for UI
    private void OnPropertyChanged(string propertyName)
    {
        // The null-conditional call makes raising with no subscribers, as during the constructors,
        // a no-op.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
