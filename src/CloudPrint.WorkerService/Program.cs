/*
 * Installs or removes the Windows service when given exactly one argument, and otherwise runs the
 * worker as a hosted Windows service. Installing runs sc to create the service, set its failure
 * restarts, set its description and start it. Uninstalling stops and deletes the service, then
 * removes the configuration folder and the vendor folder if it is empty.
 */
using App.WindowsService;
using CliWrap;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;

// Any single argument, even an unknown one, takes this branch and returns without starting the
// host.
if (args != null && args.Length == 1)
{
    try
    {
        var serviceBinaryPath = Path.Combine(AppContext.BaseDirectory, "CloudPrint.WorkerService.exe");

        // Default validation makes a nonzero sc exit code throw, so a failed create skips the
        // remaining steps.
        if (args[0] == "/Install")
        {
            //Create and configure the service
            await Cli.Wrap("sc")
                .WithArguments(new[] {
                    "create",
                    "Velvonix Cloud Print Service",
                    $"binPath={serviceBinaryPath}",
                    "start=",
                    "auto"
                }
                )
            .ExecuteAsync();

            // After a failure the service restarts after 15000, 60000 and then 120000
            // milliseconds, and reset= 0 sets the failure-count reset period to zero.
            await Cli.Wrap("sc")
                .WithArguments(new[] { "failure", "Velvonix Cloud Print Service", "reset=", "0", "actions=", "restart/15000/restart/60000/restart/120000" })
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync();

            await Cli.Wrap("sc")
                .WithArguments(new[] {
                    "description",
                    "Velvonix Cloud Print Service",
                    "Fetches documents from the cloud and prints them using locally installed printers."
                }
                )
            .ExecuteAsync();

            Cli.Wrap("sc")
                .WithArguments(new[] {
                    "start",
                    "Velvonix Cloud Print Service"
                }
                )
            .WithValidation(CommandResultValidation.None)
            .ExecuteAsync();
        }
        else if (args[0] == "/Uninstall")
        {
            // Validation is off so that an already stopped service still goes on to be deleted.
            await Cli.Wrap("sc")
                .WithArguments(new[] {
                    "stop",
                    "Velvonix Cloud Print Service"
                })
                .WithValidation(CommandResultValidation.None)
                .ExecuteAsync();

            // A failed delete throws and skips the folder cleanup.
            await Cli.Wrap("sc")
                .WithArguments(new[] {
                    "delete",
                    "Velvonix Cloud Print Service"
                }
                )
            .ExecuteAsync(); //uninstall

            // Configuration data is stored in C:\ProgramData\Velvonix\CloudPrint
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Path.Combine("Velvonix", "CloudPrint"));
            Console.WriteLine(dir);
            if (Directory.Exists(dir))
            {
                // Recursive delete removes the folder with all its contents.
                Directory.Delete(dir, true);
            }

            //Check if there are other configuration folders in C:\ProgramData\Velvonix\* and if not delete the base folder
            dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvonix");
            // Files and folders are checked, so the base folder is removed only when it is empty.
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
            {
                Directory.Delete(dir);
            }
        }
    }
    catch(Exception ex)
    {
        // Errors are only printed; the process still ends through the return below.
        Console.WriteLine(ex);
    }

    // Ends the program so the host never starts in install or uninstall mode.
    return;
}

var builder = Host.CreateApplicationBuilder(args!);
// The name matches the one passed to sc, so the host runs as that registered service.
builder.Services.AddWindowsService(options => options.ServiceName = "Velvonix Cloud Print Service");
builder.Logging.AddEventLog();
// Registered as a singleton so the background service receives it through its constructor.
builder.Services.AddSingleton<CloudPrintWorkerService>();
builder.Services.AddHostedService<WindowsBackgroundService>();

var host = builder.Build();
host.Run();
