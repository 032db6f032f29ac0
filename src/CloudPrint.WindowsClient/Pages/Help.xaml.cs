/*
 * Fills the help page's version, client id and last sign-in texts once, from the configuration
 * returned by CloudPrintConfigurationService, right after InitializeComponent has created the
 * named elements.
 */
using CloudPrint.Library.Services;
using System.Windows.Controls;

namespace CloudPrint.WindowsClient.Pages;

/// <summary>
/// Interaction logic for Help.xaml
/// </summary>
public partial class Help : Page
{
    public Help()
    {
        InitializeComponent();
        loadSupportInformation();
    }

    public void loadSupportInformation()
    {
        var config = CloudPrintConfigurationService.GetCloudPrintConfiguration(false);

        // Application Version
        Version.Text = "Application Version: " + config.ClientVersion;

        // Client Id
        ClientId.Text = "Client Id: " + config.ClientId;

        // Last SignIn
        if (config.LastSuccessFullSignIn == DateTime.MinValue)
        {
            // DateTime.MinValue marks a sign-in that never succeeded.
            LastSignIn.Text = "Last Sign In: Never";
        }
        else
        {
            TimeZoneInfo timeZone = TimeZoneInfo.Local;
            // The stored time is treated as UTC and shown in the machine's local zone as weekday,
            // day.month.year and 24-hour time.
            DateTime dateTime = TimeZoneInfo.ConvertTimeFromUtc(
                config.LastSuccessFullSignIn, timeZone
                );
            LastSignIn.Text = "Last Sign In: " + dateTime.ToString("ddd, dd.MM.yyyy HH:mm");
        }


    }
}
