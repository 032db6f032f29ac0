using CloudPrint.Library.Services;
using CloudPrint.WindowsClient.Pages;
using System.Windows;

namespace CloudPrint.WindowsClient;
public partial class MainWindow : Window
{
    /// <summary>
    /// These page fields are not assigned: Navigation builds and holds the pages.
    /// </summary>
    private PrinterQueueAssignment printerQueueAssignmentPage;
    private Configuration configurationPage;
    private Help helpPage;

    public MainWindow()
    {
        InitializeComponent();
        NavigationFrame.Content = new Navigation();
    }
}
