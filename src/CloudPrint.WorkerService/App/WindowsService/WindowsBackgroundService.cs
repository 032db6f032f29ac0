using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.WindowsService;

/// <summary>
/// Polls the cloud queues in a loop, shortening the wait the more recently something printed.
/// </summary>
public sealed class WindowsBackgroundService : BackgroundService
{
    private readonly CloudPrintWorkerService _cloudPrintWorkerService;
    private readonly ILogger<WindowsBackgroundService> _logger;

    public WindowsBackgroundService(CloudPrintWorkerService cloudPrintWorkerService, ILogger<WindowsBackgroundService> logger) =>
        (_cloudPrintWorkerService, _logger) = (cloudPrintWorkerService, logger);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            //Track when was the last time we printed something for the service
            DateTime lastSuccessfullPrintJob = DateTime.MinValue;
            int jobsProcessed = 0;

            var delay = TimeSpan.FromSeconds(1);

            while (!stoppingToken.IsCancellationRequested)
            {
                // A 12 s visibility timeout is passed so fetched jobs stay hidden while this pass
                // prints them.
                jobsProcessed = _cloudPrintWorkerService.PrintDocumentsFromCloudQueues(TimeSpan.FromSeconds(12), _logger);

                if (jobsProcessed > 0)
                {
                    // Only a pass that printed at least one job resets the recency clock; MinValue
                    // keeps a fresh service on the slowest interval.
                    lastSuccessfullPrintJob = DateTime.UtcNow;
                }

                //Default polling interval for the service
                delay = TimeSpan.FromSeconds(16);

                // Checks run from widest to narrowest window so the most recent match wins; e.g. a
                // print 3 hours ago passes the 4-hour check and ends at 3 s.
                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-168))
                {
                    //we are online as long as there have been prints in the last 7 days
                    delay = TimeSpan.FromSeconds(12);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-96))
                {
                    //we are online as long as there have been prints in the last 4 days
                    delay = TimeSpan.FromSeconds(8);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-48))
                {
                    //we are online as long as there have been prints in the last 2 days
                    delay = TimeSpan.FromSeconds(6);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-24))
                {
                    //we are online as long as there have been prints in the last day
                    delay = TimeSpan.FromSeconds(4);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-4))
                {
                    //poll every 3 seconds ...
                    delay = TimeSpan.FromSeconds(3);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddHours(-2))
                {
                    //poll every 2 seconds ...
                    delay = TimeSpan.FromSeconds(2);
                }

                if (lastSuccessfullPrintJob > DateTime.UtcNow.AddMinutes(-15))
                {
                    //if there have been prints in the last 15 minutes, don't wait for the next iteration and request new jobs to print
                    //that way, jobs are being processed in large print operations almost continuously when they are being printed in batches
                    delay = TimeSpan.FromSeconds(1);
                }

                // Cancellation during the wait raises OperationCanceledException, which is
                // swallowed for a clean stop.
                await Task.Delay(delay, stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(exception: ex, "{Message}", ex.Message);
            // Any other error ends the process with code 1 so the service recovery actions can
            // restart it.
            Environment.Exit(exitCode: 1);
        }
    }
}
