/*
 * Shows and edits the cloud print connection token, reports whether the client is signed in and
 * whether the background Windows service is installed and running, lets the user start, stop or
 * install that service, and shows an update notice. The constructor reads the configuration into
 * fields and controls, starts the update check and sign-in on BackgroundWorkers, and starts a
 * one-second poll of the service status. The isLoading flag and the LoadingIndicator animation are
 * set and cleared together, so only one token operation runs at a time. After sign-in changes, the
 * Navigation passed to setNavigation is told to refresh its other pages.
 */
using CloudPrint.Library.Services;
using CloudPrint.WindowsClient.Components;
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CloudPrint.WindowsClient.Pages;
public partial class Configuration : Page
{
    /// <summary>
    /// True while a sign-in or token worker is running; the save and clear handlers return early
    /// while it is set, and each worker's completion handler clears it together with the animation.
    /// </summary>
    public bool isLoading = false;
    /// <summary>
    /// Set to true by checkBackgroundService when it finds the service running.
    /// </summary>
    public bool backgroundServiceRunning = false;
    public bool connectionTokenValid = false;
    public bool isSignedIn = false;
    /// <summary>
    /// Copied from the configuration by loadConfiguration and read on a worker thread by
    /// checkForUpdate, which only queries when it is non-null and starts with the expected API
    /// host.
    /// </summary>
    private string? apiUrl;
    private string clientVersion;
    /// <summary>
    /// Null until setNavigation is called; checkSignInStatus skips the refresh while it is null.
    /// </summary>
    private Navigation navigationReference;

    public Configuration()
    {
        InitializeComponent();

        // Stays hidden unless checkForUpdate's completion handler receives a newer version.
        this.UpdateInformation.Visibility = Visibility.Collapsed;

        // Marking the page busy before any worker starts means save and clear clicks are ignored
        // until the sign-in worker completes.
        this.isLoading = true;
        this.LoadingIndicator.Children.Add(new LoadingAnimation());
        // Must run before checkForUpdate, because that worker reads the apiUrl field set here.
        this.loadConfiguration();
        this.checkForUpdate();
        // Contains no await, so this first status check runs to completion synchronously before
        // the constructor continues.
        this.checkBackgroundService();

        BackgroundWorker bw = new();
        bw.DoWork += (sender, e) => {
            // Runs off the UI thread, so no controls are touched here; the status is shown in the
            // completion handler.
            CloudPrintConfigurationService.SignIn(null);
        };
        // Raised on the UI thread that started the worker, so controls can be updated and the busy
        // state cleared here.
        bw.RunWorkerCompleted += (s, e) => {
            this.checkSignInStatus();
            this.LoadingIndicator.Children.Clear();
            this.isLoading = false;
        };
        bw.RunWorkerAsync();

        // Not awaited; after each await the loop resumes on the UI thread, so
        // checkBackgroundService can update controls. No cancellation token is passed, so the loop
        // runs for as long as the application does.
        timerTask(this.checkBackgroundService, TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// saveConnectionToken calls into this reference without a null check when sign-in succeeds, so
    /// this must be called before a token is saved.
    /// </summary>
    public void setNavigation(Navigation navigation)
    {
        this.navigationReference = navigation;
    }

    /// <summary>
    /// If the page is loaded while busy and an animation is showing, the animation is replaced with
    /// a new instance; an idle page or an empty indicator is left alone.
    /// </summary>
    private void configurationPageLoaded(object sender, RoutedEventArgs e)
    {
        if (this.isLoading && this.LoadingIndicator.Children.Count > 0) {
            this.LoadingIndicator.Children.Clear();
            this.LoadingIndicator.Children.Add(new LoadingAnimation());
        }
    }

    private void loadConfiguration()
    {
        var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration(false);
        configuration.ClientVersion = "CloudPrint.WindowsClient-" + Assembly.GetEntryAssembly().GetName().Version.ToString();
        this.ConnectionToken.Text = configuration.ConnectionToken;
        this.connectionTokenValid = configuration.ConnectionTokenIsValid;
        this.isSignedIn = configuration.IsSignedIn;
        this.apiUrl = configuration.ApiUrl;
        this.clientVersion = configuration.ClientVersion;

        if (this.connectionTokenValid) {
            this.ConnectionToken.IsReadOnly = true;
            this.ConnectionToken.Background = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));
            this.ResetConnectionTokenButton.Visibility = Visibility.Visible;
            this.SaveConnectionTokenButton.Visibility = Visibility.Collapsed;
        } else {
            this.ConnectionToken.IsReadOnly = false;
            this.ConnectionToken.Background = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            this.ResetConnectionTokenButton.Visibility = Visibility.Collapsed;
            this.SaveConnectionTokenButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Reads a new configuration on every call, because it runs after background sign-in, after
    /// token saves and on each poll while the service runs. The status is green text when signed in
    /// and red otherwise, and Navigation's support information is refreshed whenever a reference
    /// exists.
    /// </summary>
    private void checkSignInStatus()
    {
        var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration(false);
        this.isSignedIn = configuration.IsSignedIn;
        if (this.isSignedIn) {
            this.SigninStatusImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/VelvonixCloudPrintService-active.png"));
            this.SigninStatusText.Text = "Client is signed in";
            this.SigninStatusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 133, 186, 64));
            this.SigninStatusImage.Visibility = Visibility.Visible;
            this.SigninStatusText.Visibility = Visibility.Visible;
        } else {
            this.SigninStatusImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/VelvonixCloudPrintService-inactive.png"));
            this.SigninStatusText.Text = "Client is not signed in";
            this.SigninStatusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 209, 31, 38));
            this.SigninStatusImage.Visibility = Visibility.Visible;
            this.SigninStatusText.Visibility = Visibility.Visible;
        }

        if (this.navigationReference != null) {
            this.navigationReference.reloadSupportInformation();
        }
    }

    /// <summary>
    /// Ignored while another operation is running, so overlapping saves cannot start.
    /// </summary>
    private void saveConnectionToken(object sender, RoutedEventArgs e)
    {
        if (this.isLoading) { return; }

        this.isLoading = true;
        this.LoadingIndicator.Children.Add(new LoadingAnimation());

        // Read on the UI thread before the worker starts, because the TextBox cannot be read from
        // the worker thread.
        string currentToken = this.ConnectionToken.Text;
        BackgroundWorker bw = new();
        bw.DoWork += (sender, e) => {
            CloudPrintConfigurationService.SaveConnectionToken(currentToken);
        };
        bw.RunWorkerCompleted += (s, e) => {
            // Reloading first updates the box's lock state and the reset and save buttons before
            // the sign-in status is checked.
            this.loadConfiguration();
            this.checkSignInStatus();
            if (this.isSignedIn) {
                // Only a signed-in client reloads the queues on the printer queue assignment page.
                this.navigationReference.reloadQueuesOnPrinterQueueAssignment();
            }

            this.LoadingIndicator.Children.Clear();
            this.isLoading = false;
        };
        bw.RunWorkerAsync();
    }

    private void clearConnectionToken(object sender, RoutedEventArgs e)
    {
        // The busy check comes after the confirmation, so while an operation is running the dialog
        // still appears, and a Yes answer then does nothing.
        if (MessageBox.Show(
            "Are you sure that you want to clear the Connection Token? The client will be unable to establish a connection to the cloud until you add a new Connection Token.",
            "Clear Connection Token",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes)
        {
            if (this.isLoading) { return; }

            this.isLoading = true;
            this.LoadingIndicator.Children.Add(new LoadingAnimation());

            BackgroundWorker bw = new();
            bw.DoWork += (sender, e) => {
                // Saving an empty string is how the token is cleared; the reload that follows
                // unlocks the box and shows the save button again.
                CloudPrintConfigurationService.SaveConnectionToken("");
            };
            bw.RunWorkerCompleted += (s, e) => {
                this.loadConfiguration();
                this.checkSignInStatus();

                this.LoadingIndicator.Children.Clear();
                this.isLoading = false;
            };
            bw.RunWorkerAsync();
        }
    }

    /// <summary>
    /// Lists every installed service and keeps the first one whose name matches exactly; returns
    /// null when none matches.
    /// </summary>
    private System.ServiceProcess.ServiceController? getService()
    {
        var services = System.ServiceProcess.ServiceController.GetServices();
        var myService = (from service in services
                         where service.ServiceName == "Velvonix Cloud Print Service"
                         select service).FirstOrDefault();
        // The other controllers are released here; the caller releases the one returned.
        foreach (var service in services.Where(s => s != myService)) service.Dispose();

        return myService;
    }

    /// <summary>
    /// Shows one of three states: running (green), installed but not running (red, "stopped"), or
    /// not found (red). Any exception while querying is swallowed, so a failed lookup is displayed
    /// as not installed. The sign-in status is refreshed only when the service is running.
    /// </summary>
    private async Task checkBackgroundService()
    {
        bool serviceIsInstalled = false;
        bool serviceIsRunning = false;
        try {
            using var service = this.getService();
            if (service != null) {
                serviceIsInstalled = true;
                if (service.Status == System.ServiceProcess.ServiceControllerStatus.Running) {
                    serviceIsRunning = true;
                    this.backgroundServiceRunning = true;
                    this.checkSignInStatus();
                }
            }
        } catch (Exception) { }

        if (serviceIsInstalled && serviceIsRunning) {
            this.ServiceStatusImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/VelvonixCloudPrintService-active.png"));
            this.ServiceStatusText.Text = "Service is running in background";
            this.ServiceStatusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 133, 186, 64));
            this.ServiceStatusImage.Visibility = Visibility.Visible;
            this.ServiceStatusText.Visibility = Visibility.Visible;
        } else if (serviceIsInstalled) {
            this.ServiceStatusImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/VelvonixCloudPrintService-inactive.png"));
            this.ServiceStatusText.Text = "Service is stopped";
            this.ServiceStatusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 209, 31, 38));
            this.ServiceStatusImage.Visibility = Visibility.Visible;
            this.ServiceStatusText.Visibility = Visibility.Visible;
        } else {
            this.ServiceStatusImage.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/VelvonixCloudPrintService-inactive.png"));
            this.ServiceStatusText.Text = "Service is not installed on this computer";
            this.ServiceStatusText.Foreground = new SolidColorBrush(Color.FromArgb(255, 209, 31, 38));
            this.ServiceStatusImage.Visibility = Visibility.Visible;
            this.ServiceStatusText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Calls the action immediately, awaits it, then waits for the next tick, so calls never
    /// overlap. If a call takes longer than the interval, the next wait returns at once instead of
    /// queuing several ticks.
    /// </summary>
    public static async Task timerTask(Func<Task> action, TimeSpan interval, CancellationToken cancellationToken = default)
    {
        using var timer = new PeriodicTimer(interval);
        while (true)
        {
            await action();
            await timer.WaitForNextTickAsync(cancellationToken);
        }
    }

    /// <summary>
    /// An installed service that is not running gets Start, and the failure message depends on
    /// whether the user is an administrator. A service that is not found is installed only for
    /// administrators, followed by a status refresh.
    /// </summary>
    private void startBackgroundService(object sender, RoutedEventArgs e)
    {
        try {

            using var service = this.getService();
            if (service != null) {
                if (service.Status != System.ServiceProcess.ServiceControllerStatus.Running) {
                    try {
                        service.Start();
                    } catch (Exception) {
                        if (!checkIfUserIsAdministrator()) {
                            MessageBox.Show(
                                "You may need to run the application as an administrator to start the service.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        } else {
                            MessageBox.Show(
                                "There was an error while starting the service. You may need to restart the system if the error persists.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }
            } else {
                try {
                    if (checkIfUserIsAdministrator()) {
                        if (tryInstallingBackgroundService()) {
                            this.checkBackgroundService();
                        } else {
                            MessageBox.Show(
                                "Failed to install service on this computer. Try to reinstall the application with the installer.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    } else {
                        MessageBox.Show(
                                "Run this application running as an administrator to install the service.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                    }
                } catch (Exception) { }
            }
        } catch (Exception) { }

        // Start returns without waiting for the Running state, so this check can still show the
        // service stopped; the one-second poll shows the change later.
        this.checkBackgroundService();
    }

    /// <summary>
    /// Same pattern as startBackgroundService but without an install branch; nothing happens when
    /// the service is missing or already stopped.
    /// </summary>
    private void stopBackgroundService(object sender, RoutedEventArgs e)
    {
        try {

            using var service = this.getService();
            if (service != null)
            {
                if (service.Status != System.ServiceProcess.ServiceControllerStatus.Stopped)
                {
                    try
                    {
                        service.Stop();
                    }
                    catch (Exception)
                    {
                        if (!checkIfUserIsAdministrator())
                        {
                            MessageBox.Show(
                                "You may need to run the application as an administrator to stop the service.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                        else
                        {
                            MessageBox.Show(
                                "There was an error while stopping the service. You may need to restart the system if the error persists.",
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        }
                    }
                }
            }
        } catch (Exception) { }

        // Stop also returns before the service has stopped, so the poll reflects the final state
        // later.
        this.checkBackgroundService();
    }


    /// <summary>
    /// Runs the worker service executable with the /Install argument from the directory of this
    /// assembly, and blocks the calling UI thread until it exits. A launch failure or any exception
    /// gives false.
    /// </summary>
    private static bool tryInstallingBackgroundService()
    {
        System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
        startInfo.CreateNoWindow = false;
        startInfo.UseShellExecute = false;
        startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        startInfo.FileName = "CloudPrint.WorkerService.exe";
        startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
        startInfo.Arguments = "/Install";

        try {
            using (System.Diagnostics.Process exeProcess = System.Diagnostics.Process.Start(startInfo))
            {
                exeProcess.WaitForExit();
                // A nonzero exit code means the install failed.
                return exeProcess.ExitCode == 0;
            }
        } catch {
            return false;
        }
    }

    private static bool checkIfUserIsAdministrator()
    {
        // Checks the Administrators role of the current process token; under UAC a non-elevated
        // administrator is reported as false.
        return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Each part is collapsed here and shown again individually by checkForUpdate only when the
    /// server sends that field.
    /// </summary>
    private void hideUpdateMessage()
    {
        this.UpdateInformation.Visibility = Visibility.Collapsed;
        this.UpdateTitle.Visibility = Visibility.Collapsed;
        this.UpdateMessage.Visibility = Visibility.Collapsed;
        this.UpdateDownload.Visibility = Visibility.Collapsed;
    }

    private void checkForUpdate()
    {
        this.hideUpdateMessage();

        BackgroundWorker bw = new();
        bw.DoWork += (sender, e) => {
            // Only the expected API host is queried; otherwise Result stays null and no notice is
            // shown.
            if (this.apiUrl != null && this.apiUrl.StartsWith("https://api.cloudprint.velvonix.net")) {
                try {
                    using (HttpClient http = new HttpClient())
                    {
                        // Blocking on Result only holds the worker thread, not the UI.
                        var currentVersion = http.GetFromJsonAsync<ResponseModels.CurrentVersion>(this.apiUrl + "/windows-client/currentversion").Result;

                        if (currentVersion != null && new Version(currentVersion.Version) > Assembly.GetEntryAssembly().GetName().Version)
                        {
                            e.Result = currentVersion;
                        }
                    }
                } catch (Exception) {
                }
            }
        };
        bw.RunWorkerCompleted += (s, e) => {
            // Result is null when no newer version was found or the request failed, so the panel
            // stays hidden.
            var result = (ResponseModels.CurrentVersion?)e.Result;
            if (result != null) {
                if (result.Title != null) {
                    this.UpdateTitle.Text = result.Title;
                    this.UpdateTitle.Visibility = Visibility.Visible;
                }

                if (result.Message != null) {
                    this.UpdateMessage.Text = result.Message;
                    this.UpdateMessage.Visibility = Visibility.Visible;
                }

                if (result.DownloadUrl != null) {
                    this.DownloadUrl.NavigateUri = new Uri(result.DownloadUrl);
                    // Adds the URL as the link's visible text; the click opens NavigateUri through
                    // downloadUpdate.
                    this.DownloadUrl.Inlines.Add(result.DownloadUrl);
                    this.UpdateDownload.Visibility = Visibility.Visible;
                }

                this.UpdateInformation.Visibility = Visibility.Visible;
            }
        };
        bw.RunWorkerAsync();
    }

    private void downloadUpdate(object sender, RoutedEventArgs e)
    {
        // Marks the navigation event handled, so the Page does not try to navigate to the link
        // itself.
        e.Handled = true;

        try {
            // Shell execution hands the URL to the default browser; launch failures are ignored.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = this.DownloadUrl.NavigateUri.ToString(),
                    UseShellExecute = true
                }
            );
        } catch (Exception) { }
    }
}
