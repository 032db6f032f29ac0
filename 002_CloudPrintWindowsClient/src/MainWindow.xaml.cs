using CloudPrint.Library.Services;
using CloudPrint.WindowsClient.Pages;
using System.Windows;

namespace CloudPrint.WindowsClient;
public partial class MainWindow : Window
{
    /// <summary>
    /// These page fields are only declared here; the constructor shown assigns none of them.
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
