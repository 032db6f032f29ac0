/*
 * Hosts the main window's navigation bar. It builds the queue assignment, configuration and help
 * pages once and swaps them into the main window's ContentFrame. Each handler also sets all three
 * bar icons, so only the shown page has its active image. The start page is chosen in the
 * constructor from two flags on the configuration page and appears once the main window raises
 * ContentRendered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CloudPrint.WindowsClient.Pages;
using Microsoft.Win32;

namespace CloudPrint.WindowsClient;

public partial class Navigation : Page
{
    private MainWindow? mainWindow;
    /// <summary>
    /// The pages are kept for this object's lifetime, so returning to one shows the same instance
    /// with any edits still in place.
    /// </summary>
    private PrinterQueueAssignment? printerQueueAssignmentPage;
    private Configuration? configurationPage;
    private Pages.Help? helpPage;

    public Navigation()
    {
        InitializeComponent();
        mainWindow = Window.GetWindow(Application.Current.MainWindow) as MainWindow;
        printerQueueAssignmentPage = new PrinterQueueAssignment();
        // Gives the page a reference back, so it can reach the reload methods below.
        printerQueueAssignmentPage.setNavigation(this);
        configurationPage = new Configuration();
        configurationPage.setNavigation(this);
        helpPage = new Pages.Help();

        // The assignment page is the start page only when both the token and the service check
        // pass; otherwise the user lands on configuration.
        if (configurationPage.connectionTokenValid && configurationPage.backgroundServiceRunning)
        {
            // Subscribing instead of navigating here delays the first page switch until the main
            // window has rendered its content.
            mainWindow.ContentRendered += navigateToPrinterQueueAssignment;
        }
        else
        {
            mainWindow.ContentRendered += navigateToConfiguration;
        }
    }

    private void navigateToConfiguration(object? sender, EventArgs e)
    {
        // With two nulls, overload resolution picks the public RoutedEventArgs overload because it
        // is more specific, so this forwards to it rather than calling itself.
        navigateToConfiguration(null, null);
    }

    private void navigateToPrinterQueueAssignment(object? sender, EventArgs e)
    {
        navigateToPrinterQueueAssignment(null, null);
    }

    public void navigateToPrinterQueueAssignment(object sender, RoutedEventArgs e)
    {
        // Each navigate method replaces the frame content and sets all three icons, creating new
        // BitmapImages from pack URIs on every call.
        mainWindow.ContentFrame.Content = printerQueueAssignmentPage;
        PrinterQueueAssignmentImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/CloudQueue-active.png"));
        ConfigurationImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Configuration-inactive.png"));
        HelpImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Help-inactive.png"));
    }

    public void navigateToConfiguration(object sender, RoutedEventArgs e)
    {
        mainWindow.ContentFrame.Content = configurationPage;
        ConfigurationImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Configuration-active.png"));
        PrinterQueueAssignmentImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/CloudQueue-inactive.png"));
        HelpImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Help-inactive.png"));
    }

    public void navigateToHelp(object sender, RoutedEventArgs e)
    {
        mainWindow.ContentFrame.Content = helpPage;
        HelpImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Help-active.png"));
        PrinterQueueAssignmentImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/CloudQueue-inactive.png"));
        ConfigurationImage.Source = new BitmapImage(
            new Uri("pack://application:,,,/Resources/Configuration-inactive.png"));
    }

    /// <summary>
    /// Reload the queues on the printer queue assignment page if the data does not match the website
    /// </summary>
    public void reloadQueuesOnPrinterQueueAssignment()
    {
        printerQueueAssignmentPage.loadCloudQueuesFromRemote();
    }

    /// <summary>
    /// Reload the support information on the help page
    /// </summary>
    public void reloadSupportInformation()
    {
        helpPage.loadSupportInformation();
    }
}
