/*
 * Edits which local printer serves which cloud queue, one grid row per assignment. Building the
 * page first fills a read-only grid with blocking service calls, then starts a BackgroundWorker
 * load. That load also fetches paper sources, sizes and resolutions for the printers, rebuilds the
 * rows, and unlocks the grid. The isLoading flag is set before each load, reset or save and
 * cleared in the worker completion handlers, so these actions never overlap. Saving turns rows
 * back into assignment models and then forces a reload without a remote fetch, which unlocks the
 * grid again.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using CloudPrint.WindowsClient.Components;
using CloudPrint.WindowsClient.ViewModels;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;
using System.Reflection;

namespace CloudPrint.WindowsClient;

/// <summary>
/// Interaction logic for PrinterQueueAssignment.xaml
/// </summary>
public partial class PrinterQueueAssignment
{
    /// <summary>
    /// Lets an unforced reload run exactly once; it is cleared as soon as the first background load
    /// starts.
    /// </summary>
    private bool isFirstLoad = true;
    /// <summary>
    /// Busy flag shared by every load and save path; only the worker completion handlers clear it.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// These caches are shared by the first synchronous fill, the worker results and the remote
    /// queue merge.
    /// </summary>
    private List<CloudQueue>? _cloudQueues;
    private List<Printer>? _printers;
    private List<PaperSource>? _paperSources;
    private List<PaperSize>? _paperSizes;
    private List<PrinterResolution>? _printerResolutions;
    private Navigation navigationReference = default!;
    public PrinterQueueAssignment()
    {
        InitializeComponent();
        // Set from construction, so a save or remote queue load attempted before the first
        // background load finishes returns without doing anything.
        isLoading = true;
        LoadingIndicator.Children.Add(new LoadingAnimation());
        printerCloudQueueAssignmentGridLoaded();
    }

    /// <summary>
    /// Set the navigation reference
    /// </summary>
    public void setNavigation(Navigation navigation)
    {
        this.navigationReference = navigation;
    }

    /// <summary>
    /// Reload the printerCloudQueueAssignmentGrid
    /// Loads the grid once on first load of the page
    /// </summary>
    private void reloadPrinterCloudQueueAssignmentGrid(object sender, RoutedEventArgs e)
    {
        // The constructor has already used the first load, so this unforced call returns without
        // work and only the indicator step below has an effect.
        reloadPrinterCloudQueueAssignmentGrid();

        if (isLoading && LoadingIndicator.Children.Count > 0)
        {
            // Replaces the running animation with a new instance, leaving exactly one animation
            // child while a load is still in progress.
            LoadingIndicator.Children.Clear();
            LoadingIndicator.Children.Add(new LoadingAnimation());
        }
    }

    /// <summary>
    /// Fill the read-only grid with the locally known assignments, then start the full load
    /// </summary>
    private void printerCloudQueueAssignmentGridLoaded()
    {
        // The grid stays locked with details collapsed until the background load's completion
        // handler unlocks it.
        PrinterCloudQueueAssignmentGrid.IsReadOnly = true;
        PrinterCloudQueueAssignmentGrid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
        // Result blocks the UI thread until each service call completes.
        _cloudQueues = CloudQueueService.GetCloudQueuesAsync().Result;
        _printers = PrinterService.GetPrintersAsync().Result;

        List<PrinterCloudQueueAssignment> assignments = PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync().Result;

        List<PrinterCloudQueueAssignmentView> printerCloudQueueAssignmentViews = new List<PrinterCloudQueueAssignmentView>();
        foreach (PrinterCloudQueueAssignment assignment in assignments)
        {
            // The paper source, size and resolution lists are still null at this point, because
            // only the background load fills them.
            PrinterCloudQueueAssignmentView printerCloudQueueAssignmentView = new PrinterCloudQueueAssignmentView(assignment, _cloudQueues, _printers, _paperSources, _paperSizes, _printerResolutions);
            printerCloudQueueAssignmentViews.Add(printerCloudQueueAssignmentView);
        }

        PrinterCloudQueueAssignmentGrid.DataContext = printerCloudQueueAssignmentViews;
        // Call again to completely load the grid with the correct data on creation
        reloadPrinterCloudQueueAssignmentGrid();
    }

    /// <summary>
    /// Reload the printerCloudQueueAssignmentGrid
    /// Only reloads the grid on first load or when forced
    /// </summary>
    internal void reloadPrinterCloudQueueAssignmentGrid(bool forceReload = false, bool fetchFromRemote = true)
    {
        // Unforced calls after the first return at once; reset and save pass forceReload to get
        // through.
        if (!isFirstLoad && !forceReload)
        {
            return;
        }

        // DoWork runs off the UI thread and touches no controls; RunWorkerCompleted runs on the
        // thread that started the worker, so all grid updates happen there.
        BackgroundWorker backgroundWorker = new BackgroundWorker();
        List<PrinterCloudQueueAssignment>? assignments = null;
        backgroundWorker.DoWork += (s, e) =>
        {
            // The queue and assignment tasks start first. The printer list is awaited before the
            // other three queries because they need it as input.
            Task<List<CloudQueue>> cloudQueueTask = CloudQueueService.GetCloudQueuesAsync(fetchFromRemote: fetchFromRemote);
            Task<List<PrinterCloudQueueAssignment>> printerAssignmentTask = PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync();

            _printers = PrinterService.GetPrintersAsync(fetchFromRemote: fetchFromRemote).Result;
            Task<List<PaperSource>> paperSourceTask = PrinterService.GetPaperSourcesAsync(_printers);
            Task<List<PaperSize>> paperSizeTask = PrinterService.GetPaperSizesAsync(_printers);
            Task<List<PrinterResolution>> printerResolutionTask = PrinterService.GetPrinterResolutionsAsync(_printers);
            // If any of these tasks faults, WaitAll throws an AggregateException, and the worker
            // hands it to the completion handler as e.Error.
            Task.WaitAll(cloudQueueTask, paperSourceTask, paperSizeTask, printerResolutionTask);

            _cloudQueues = cloudQueueTask.Result;
            _paperSources = paperSourceTask.Result;
            _paperSizes = paperSizeTask.Result;
            _printerResolutions = printerResolutionTask.Result;
            var assignments = printerAssignmentTask.Result;
            // The tuple order must match the six-type cast that unpacks it in the completion
            // handler; the fields are also assigned here on the worker thread.
            e.Result = (assignments, _cloudQueues, _printers, _paperSources, _paperSizes, _printerResolutions);
        };

        backgroundWorker.RunWorkerCompleted += (s, e) =>
        {
            // A failed load is shown, and the page is freed so that it can load or save again.
            if (e.Error is not null)
            {
                // On failure the indicator is cleared and the flag released, but the unlock below
                // is skipped, so the grid keeps the read-only state it had.
                MessageBox.Show("Error loading the configuration. " + e.Error.Message, "Error Loading", MessageBoxButton.OK, MessageBoxImage.Error);
                LoadingIndicator.Children.Clear();
                isLoading = false;
                return;
            }
            (assignments, _cloudQueues, _printers, _paperSources, _paperSizes, _printerResolutions) = ((List<PrinterCloudQueueAssignment>, List<CloudQueue>, List<Printer>, List<PaperSource>, List<PaperSize>, List<PrinterResolution>))e.Result;
            List<PrinterCloudQueueAssignmentView> printerCloudQueueAssignmentViews = new List<PrinterCloudQueueAssignmentView>();
            if (assignments != null && assignments.Count > 0)
            {
                foreach (PrinterCloudQueueAssignment assignment in assignments)
                {
                    PrinterCloudQueueAssignmentView printerCloudQueueAssignmentView = new PrinterCloudQueueAssignmentView(assignment, _cloudQueues, _printers, _paperSources, _paperSizes, _printerResolutions);
                    printerCloudQueueAssignmentViews.Add(printerCloudQueueAssignmentView);
                }
            }
            else
            {
                // With no stored assignments, one row built from the lists alone is shown, so the
                // grid always has at least one row.
                printerCloudQueueAssignmentViews.Add(new PrinterCloudQueueAssignmentView(_cloudQueues, _printers, _paperSources, _paperSizes, _printerResolutions));
            }
            PrinterCloudQueueAssignmentGrid.DataContext = printerCloudQueueAssignmentViews;
            // Editing and row details are enabled only now, when every list the rows draw from is
            // loaded.
            PrinterCloudQueueAssignmentGrid.IsReadOnly = false;
            PrinterCloudQueueAssignmentGrid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.VisibleWhenSelected;
            LoadingIndicator.Children.Clear();
            isLoading = false;
        };

        backgroundWorker.RunWorkerAsync();
        // Cleared right after starting rather than on completion, so a second unforced call during
        // the first load also returns.
        isFirstLoad = false;
    }

    /// <summary>
    /// Load CloudQueues from remote and add any new ones to the queues available in the grid
    /// </summary>
    internal async Task loadCloudQueuesFromRemote()
    {
        // Returns without a load while any other load or save holds the flag, including the period
        // before the first background load completes.
        if (isLoading) return;
        isLoading = true;
        LoadingIndicator.Children.Add(new LoadingAnimation());

        BackgroundWorker worker = new BackgroundWorker();
        worker.DoWork += (s, e) =>
        {
            List<CloudQueue> remoteCloudQueues = CloudQueueService.GetCloudQueuesAsync(true, true).Result;
            e.Result = remoteCloudQueues;
        };

        worker.RunWorkerCompleted += (s, e) =>
        {
            if (e.Error is not null)
            {
                MessageBox.Show("Error loading the cloud queues. " + e.Error.Message, "Error Loading", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // An error leaves the result null, so the merge is skipped while the indicator and
            // flag are still cleared below.
            List<CloudQueue>? remoteCloudQueues = e.Error is null ? (List<CloudQueue>?)e.Result : null;
            if (remoteCloudQueues is not null)
            {
                bool newQueues = false;
                foreach (CloudQueue remoteCloudQueue in remoteCloudQueues)
                {
                    // Merges by Id and only adds. For example, a cache of A and B with remote A
                    // and C becomes A, B, C with newQueues true; existing entries are never
                    // updated or removed.
                    if (!_cloudQueues!.Any(cq => cq.Id == remoteCloudQueue.Id))
                    {
                        _cloudQueues!.Add(remoteCloudQueue);
                        newQueues = true;
                    }
                }

                if (newQueues)
                {
                    // The cast holds because the grid's DataContext is only ever assigned a List
                    // of PrinterCloudQueueAssignmentView.
                    List<PrinterCloudQueueAssignmentView> printerCloudQueueAssignmentViews = (List<PrinterCloudQueueAssignmentView>)PrinterCloudQueueAssignmentGrid.DataContext;
                    printerCloudQueueAssignmentViews.ForEach(a => a.AvailableCloudQueues = _cloudQueues);
                }
            }

            LoadingIndicator.Children.Clear();
            isLoading = false;
        };

        worker.RunWorkerAsync();
    }

    /// <summary>
    /// Reload the printerCloudQueueAssignmentGrid after confirmation
    /// </summary>
    private void resetPrinterConfiguration(object sender, RoutedEventArgs e)
    {
        MessageBoxResult result = MessageBox.Show("Do you want to reload the configuration? All unsaved changes will be lost.", "Reload Configuration", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result == MessageBoxResult.Yes)
        {
            // The flag is checked after the dialog closes, so a load that started while the dialog
            // was open still blocks the reset.
            if (isLoading) return;
            isLoading = true;
            LoadingIndicator.Children.Add(new LoadingAnimation());
            PrinterCloudQueueAssignmentGrid.IsReadOnly = true;
            PrinterCloudQueueAssignmentGrid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            // Forced reload with a remote fetch; its completion handler unlocks the grid and
            // clears isLoading.
            reloadPrinterCloudQueueAssignmentGrid(true);
        }
    }

    /// <summary>
    /// Commit edits in the datagrid
    /// </summary>
    private void commitEdit(object sender, EventArgs e)
    {
        DataGrid dg = (DataGrid)sender;
        // Commits the whole row while the false argument keeps the grid in editing mode.
        dg.CommitEdit(DataGridEditingUnit.Row, false);
    }

    /// <summary>
    /// Save the printerCloudQueueAssignmentGrid
    /// Stops execution if the page is loading
    /// </summary>
    private void savePrinterConfiguration(object sender, RoutedEventArgs e)
    {
        if (isLoading) return;
        isLoading = true;
        LoadingIndicator.Children.Add(new LoadingAnimation());
        // A pending cell edit is committed before Items is read, so the value still being typed is
        // included.
        PrinterCloudQueueAssignmentGrid.CommitEdit();
        PrinterCloudQueueAssignmentGrid.IsReadOnly = true;
        PrinterCloudQueueAssignmentGrid.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
        List<PrinterCloudQueueAssignment> assignmentsToSave = new List<PrinterCloudQueueAssignment>();
        foreach (var item in PrinterCloudQueueAssignmentGrid.Items)
        {
            // Rows with no printer or an empty printer name are skipped and not saved.
            if (item is PrinterCloudQueueAssignmentView printerCloudQueueAssignment && printerCloudQueueAssignment.SelectedPrinter != null && printerCloudQueueAssignment.SelectedPrinter.Name != "")
            {
                // A missing queue becomes Guid.Empty with an empty name, a missing paper source an
                // empty string, and a missing size or resolution null. The horizontal duplex flag
                // is saved as false whenever duplex is off, even if it was checked.
                PrinterCloudQueueAssignment assignmentToSave = new PrinterCloudQueueAssignment
                {
                    Id = printerCloudQueueAssignment.Id,
                    PrinterName = printerCloudQueueAssignment.SelectedPrinter.Name,
                    CloudQueueId = printerCloudQueueAssignment.SelectedCloudQueue != null ? printerCloudQueueAssignment.SelectedCloudQueue.Id : Guid.Empty,
                    CloudQueueName = printerCloudQueueAssignment.SelectedCloudQueue != null ? printerCloudQueueAssignment.SelectedCloudQueue.DisplayName : "",
                    Enabled = printerCloudQueueAssignment.Enabled,
                    PaperSourceName = printerCloudQueueAssignment.SelectedPaperSource != null ? printerCloudQueueAssignment.SelectedPaperSource.SourceName : "",
                    PaperSizeKind = printerCloudQueueAssignment.SelectedPaperSize?.PaperSizeKind,
                    PrinterResolutionKind = printerCloudQueueAssignment.SelectedPrinterResolution?.PrinterResolutionKind,
                    CustomPaperSizeWidthMillimeters = printerCloudQueueAssignment.PaperSizeWidthMillimeters,
                    CustomPaperSizeHeightMillimeters = printerCloudQueueAssignment.PaperSizeHeightMillimeters,
                    PrintCopies = printerCloudQueueAssignment.PrintCopies,
                    PrintDuplex = printerCloudQueueAssignment.PrintDuplex,
                    PrintDuplexHorizontal = printerCloudQueueAssignment.PrintDuplex ? printerCloudQueueAssignment.PrintDuplexHorizontal : false,
                    PrintColor = printerCloudQueueAssignment.PrintColor,
                    Collated = printerCloudQueueAssignment.Collated,
                    PrintLandscape = printerCloudQueueAssignment.PrintLandscape,
                    Created = printerCloudQueueAssignment.Created,
                };
                assignmentsToSave.Add(assignmentToSave);
            }
        }

        try
        {
            PrinterCloudQueueAssignmentService.SavePrinterCloudQueueAssignments(assignmentsToSave, true);
        }
        catch (Exception ex)
        {
            // A failed save is only reported, and the reload below still runs, so the grid then
            // shows what the service returns.
            MessageBox.Show("Error saving the configuration. " + ex.Message, "Error Saving", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // The reload skips the remote fetch; its completion handler unlocks the grid and clears
        // the flag set at the start of the save.
        reloadPrinterCloudQueueAssignmentGrid(true, false);
    }

    private void localTestPrint(object sender, RoutedEventArgs e)
    {
        if (sender is Button button)
        {
            if (button.DataContext is PrinterCloudQueueAssignmentView printerCloudQueueAssignmentView)
            {
                if (printerCloudQueueAssignmentView.SelectedPrinter is null)
                {
                    MessageBox.Show("Please select a printer to test print.", "Select Printer", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                try
                {
                    // Only the printer name is carried over to the test print.
                    Printer printer = new Printer
                    {
                        Name = printerCloudQueueAssignmentView.SelectedPrinter.Name
                    };

                    // The test document is read from an embedded resource, and the stream is
                    // disposed after printing.
                    using (Stream pdfDocumentStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CloudPrint.WindowsClient.Resources.VelvonixCloudPrint-TestDocument.pdf"))
                    {
                        PrinterService.PrintPdf(pdfDocumentStream, printer);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error printing test document. " + ex.Message, "Error Printing", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
    private void TextBoxOnlyNumber(object sender, TextCompositionEventArgs e)
    {
        if (e.Text.Length > 0)
        {
            // The input is cancelled when the typed text contains any non-digit, for example "5"
            // passes while "5a" or "-" is blocked.
            e.Handled = Regex.IsMatch(e.Text, @"[^0-9]+");
        }
    }
}
