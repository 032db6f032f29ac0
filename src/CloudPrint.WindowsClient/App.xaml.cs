/*
 * Calls the library's configuration lookup with true when the application object is constructed.
 */
using CloudPrint.Library.Services;
using System.Windows;

namespace CloudPrint.WindowsClient;

public partial class App : Application
{
    public App()
    {
        CloudPrintConfigurationService.GetCloudPrintConfiguration(true);
    }
}
