using System.ComponentModel;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;

namespace CloudPrint.WindowsClient.ViewModels;

/// <summary>
/// View model for one printer-to-cloud-queue pairing; every editable setting keeps an Initial copy,
/// and the matching ...Changed property compares the two to flag unsaved edits.
/// </summary>
internal class PrinterCloudQueueAssignmentView : Printer, INotifyPropertyChanged
{

    private bool _collated;

    private bool _printColor;

    public Guid Id { get; set; }

    public Printer SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            // Paper source, size and resolution belong to one printer, so they are cleared
            // whenever the printer changes; a setting picked for the old printer would otherwise
            // stay selected.
            _selectedPrinter = value;
            SelectedPaperSource = null;
            SelectedPaperSize = null;
            SelectedPrinterResolution = null;

            // Only reloads the option lists when the choice differs from the loaded state; the
            // call is not awaited, so the lists arrive after this setter has returned.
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

    public bool InactivePrinter
    {
        get
        {
            if (SelectedPrinter == null)
            {
                return false;
            }
            // True when the saved printer name is no longer among the local printers, so the UI
            // can flag a pairing whose printer was removed.
            return AvailablePrinters.FindIndex(p => p.Name == SelectedPrinter.Name) == -1;
        }
    }

    private Printer InitialSelectedPrinter { get; set; }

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
    public bool InactiveCloudQueue
    {
        get
        {
            if (SelectedCloudQueue == null)
            {
                return false;
            }
            // Matched by Id rather than by reference, since the constructor may build a
            // placeholder queue that is never in the list.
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
            // Every setting also raises SelectedPrinterChanged because that flag aggregates all
            // per-setting changes.
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private PaperSource _selectedPaperSource { get; set; }

    public PaperSource InitialSelectedPaperSource { get; set; }

    public PaperSize SelectedPaperSize
    {
        get => _selectedPaperSize;
        set
        {
            // Non-custom sizes carry their own dimensions and overwrite the width and height; a
            // custom size keeps whatever the user typed.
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

            _selectedPaperSize = value;
            OnPropertyChanged("SelectedPaperSize");
            OnPropertyChanged("SelectedPaperSizeChanged");
            OnPropertyChanged("IsCustomPaperSize");
            OnPropertyChanged("IsCustomPaperSizeChanged");
            OnPropertyChanged("PaperSizeWidthMillimeters");
            OnPropertyChanged("PaperSizeWidthMillimetersChanged");
            OnPropertyChanged("PaperSizeHeightMillimeters");
            OnPropertyChanged("PaperSizeHeightMillimetersChanged");
            // Raised twice in this list; the duplicate has no further effect.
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
            PaperSize ps = SelectedPaperSize;
            if (ps == null)
            {
                return false;
            }
            return ps.PaperSizeKind == PaperSizeKind.Custom;
        }
    }

    public PaperSize InitialSelectedPaperSize { get; set; }

    public int? PaperSizeWidthMillimeters
    {
        get => _paperSizeWidthMilimeters;
        set
        {
            _paperSizeWidthMilimeters = value;
            OnPropertyChanged("PaperSizeWidthMillimeters");
            OnPropertyChanged("PaperSizeWidthMillimetersChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private int? _paperSizeWidthMilimeters { get; set; }

    private int? InitialPaperSizeWidthMillimeters { get; set; }

    public int? PaperSizeHeightMillimeters
    {
        get => _paperSizeHeightMilimeters;
        set
        {
            _paperSizeHeightMilimeters = value;
            OnPropertyChanged("PaperSizeHeightMillimeters");
            OnPropertyChanged("PaperSizeHeightMillimetersChanged");
            OnPropertyChanged("SelectedPrinter");
            OnPropertyChanged("SelectedPrinterChanged");
        }
    }

    private int? _paperSizeHeightMilimeters { get; set; }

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
            // Horizontal duplex only has meaning with duplex on, so turning duplex off also clears
            // it.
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
    /// Uses reference inequality on the printer, so a different Printer instance with the same name
    /// still counts as changed.
    /// </summary>
    public bool SelectedPrinterChanged => InitialSelectedPrinter != SelectedPrinter || SelectedPaperSourceChanged || SelectedPaperSizeChanged || PaperSizeWidthMilimetersChanged || PaperSizeHeightMilimetersChanged || SelectedPrinterResolutionChanged || SelectedPrintCopiesChanged || SelectedPrintDuplexChanged || SelectedPrintDuplexHorizontalChanged || SelectedPrintLandscapeChanged || SelectedCollatedChanged || SelectedPrintColorChanged;

    public bool SelectedCloudQueueChanged => InitialSelectedCloudQueue != SelectedCloudQueue;

    public bool EnabledChanged => InitialEnabled != Enabled;
    public bool SelectedPaperSourceChanged => InitialSelectedPaperSource != SelectedPaperSource;

    public bool SelectedPaperSizeChanged => InitialSelectedPaperSize != SelectedPaperSize;

    /// <summary>
    /// Width and height edits only count as unsaved changes for a custom size; for standard sizes
    /// they follow the size choice.
    /// </summary>
    public bool PaperSizeWidthMilimetersChanged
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

    public bool PaperSizeHeightMilimetersChanged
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
    /// Builds the view from a saved assignment; null lists become empty so later lookups never
    /// throw.
    /// </summary>
    public PrinterCloudQueueAssignmentView(
        PrinterCloudQueueAssignment assignments,
        List<CloudQueue>? availableQueues,
        List<Printer>? availablePrinters,
        List<PaperSource>? allPaperSources,
        List<PaperSize>? allPaperSizes,
        List<PrinterResolution>? allPrinterResolutions)
    {
        Id = assignments.Id;

        availableQueues ??= [];
        availablePrinters ??= [];
        allPaperSources ??= [];
        allPaperSizes ??= [];
        allPrinterResolutions ??= [];

        AvailableCloudQueues = availableQueues;
        AvailablePrinters = availablePrinters;

        // A printer or queue missing from the available lists gets a placeholder built from the
        // saved values, which the Inactive flags then report.
        Printer currentPrinter = AvailablePrinters.FirstOrDefault(p => p.Name == assignments.PrinterName)
            ?? new Printer()
            {
                Name = assignments.PrinterName
            };

        CloudQueue currentCloudQueue = AvailableCloudQueues.FirstOrDefault(q => q.Id == assignments.CloudQueueId)
            ?? new CloudQueue()
            {
                Id = assignments.CloudQueueId,
                DisplayName = assignments.CloudQueueName
            };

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

        // Falls back to the printer's default source when the saved one is gone; stays null if
        // neither exists.
        PaperSource? cps = AvailablePaperSources.FirstOrDefault(s => s.SourceName == assignments.PaperSourceName);
        if (cps == null)
        {
            cps = AvailablePaperSources.FirstOrDefault(s => s.Default);
        }

        PaperSize? cpz = AvailablePaperSizes.FirstOrDefault(p => p.PaperSizeKind == assignments.PaperSizeKind);
        if (cpz == null)
        {
            cpz = AvailablePaperSizes.FirstOrDefault(p => p.Default);
        }

        PrinterResolution? cpr = AvailablePrinterResolutions.FirstOrDefault(r => r.PrinterResolutionKind == assignments.PrinterResolutionKind);
        if (cpr == null)
        {
            // Resolution falls back to the High kind rather than a default flag.
            cpr = AvailablePrinterResolutions.FirstOrDefault(r => r.PrinterResolutionKind == PrinterResolutionKind.High);
        }

        // Initial values are set before Selected ones, so SelectedPrinterChanged is false during
        // construction and the printer setter does not reload the lists loaded above.
        InitialSelectedPrinter = currentPrinter;
        SelectedPrinter = currentPrinter;

        InitialSelectedCloudQueue = currentCloudQueue;
        SelectedCloudQueue = currentCloudQueue;

        InitialEnabled = assignments.Enabled;
        Enabled = assignments.Enabled;

        InitialSelectedPaperSource = cps;
        SelectedPaperSource = cps;

        InitialSelectedPaperSize = cpz;
        // Setting a non-custom size overwrites the width and height, which the next lines then
        // replace with the saved custom values.
        SelectedPaperSize = cpz;

        InitialPaperSizeWidthMillimeters = assignments.CustomPaperSizeWidthMillimeters;
        PaperSizeWidthMillimeters = assignments.CustomPaperSizeWidthMillimeters;

        InitialPaperSizeHeightMillimeters = assignments.CustomPaperSizeHeightMillimeters;
        PaperSizeHeightMillimeters = assignments.CustomPaperSizeHeightMillimeters;

        InitialSelectedPrinterResolution = cpr;
        SelectedPrinterResolution = cpr;

        // Here the current value is set before the initial one; order does not matter because
        // these setters read nothing.
        PrintCopies = assignments.PrintCopies;
        InitialPrintCopies = assignments.PrintCopies;

        PrintDuplex = assignments.PrintDuplex;
        InitialPrintDuplex = assignments.PrintDuplex;

        PrintDuplexHorizontal = assignments.PrintDuplexHorizontal;
        InitialPrintDuplexHorizontal = assignments.PrintDuplexHorizontal;

        PrintLandscape = assignments.PrintLandscape;
        InitialPrintLandscape = assignments.PrintLandscape;

        Collated = assignments.Collated;
        InitialCollated = assignments.Collated;

        PrintColor = assignments.PrintColor;
        InitialPrintColor = assignments.PrintColor;

        Created = assignments.Created;
    }


    /// <summary>
    /// Blank pairing for a new entry, with enabled, colour and one copy as defaults; the lists are
    /// stored as given, including null.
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
    /// Loads queues and printers itself and blocks on both tasks before returning.
    /// </summary>
    public PrinterCloudQueueAssignmentView()
    {
        // Get all Available CloudQueues and Printers
        var cloudQueuesTask = CloudQueueService.GetCloudQueuesAsync(true, false, null);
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

        // Wait to finish previously sarted async logic
        Task.WaitAll(cloudQueuesTask, printersTask);

        AvailableCloudQueues = cloudQueuesTask.Result;
        AvailablePrinters = printersTask.Result;
    }

    private async Task SetPrinterSettingsAsync()
    {
        // Three sequential requests; the lists are replaced only while their printer is still the
        // selected one, so a slower load for an earlier choice neither overwrites nor mixes them.
        var printer = _selectedPrinter;
        var paperSources = await PrinterService.GetPaperSourcesAsync(printer.Name);
        var paperSizes = await PrinterService.GetPaperSizesAsync(printer.Name);
        var printerResolutions = await PrinterService.GetPrinterResolutionsAsync(printer.Name);
        if (printer != _selectedPrinter) return;
        AvailablePaperSources = paperSources;
        AvailablePaperSizes = paperSizes;
        AvailablePrinterResolutions = printerResolutions;
    }


    // PropertyChanged function for UI
    private void OnPropertyChanged(string propertyName)
    {
        PropertyChangedEventHandler? handler = PropertyChanged;
        handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
