/*
 * Polls the cloud print queues once and prints whatever jobs come back, returning how many jobs
 * were printed. It first keeps only queue assignments whose printer is listed and enabled, and
 * collects each distinct queue ID from them. It then fetches the next jobs for those queues. Each
 * job is printed with the print configurations built from its queue's assignments. If that attempt
 * throws, the job is retried by sending it straight to the assigned printers, and each error is
 * logged rather than rethrown.
 */
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.WindowsService;

public sealed class CloudPrintWorkerService
{
    public int PrintDocumentsFromCloudQueues(TimeSpan? messageVisiblityTimeout = default, ILogger logger = default)
    {
        int jobsProcessed = 0;

        // Visibility timeout is clamped to at least one second; null is passed on, so that
        // GetNextJobs keeps each job hidden for its own default while it prints.
        if (messageVisiblityTimeout < TimeSpan.FromSeconds(1))
        {
            messageVisiblityTimeout = TimeSpan.FromSeconds(1);
        }

        List<Printer> printers = PrinterService.GetPrintersAsync(enabledOnly: true, logger: logger).Result;
        var assignments = PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync(true).Result;

        var configuredAssignmentsList = new List<PrinterCloudQueueAssignment>();
        var configuredCloudQueueIdsList = new List<Guid>();

        foreach (var assignment in assignments)
        {
            bool printerEnabled = false;
            foreach (var printer in printers)
            {
                // Printers are matched to assignments by exact name and the first match wins; an
                // assignment whose printer is missing from the list leaves printerEnabled false
                // and is dropped.
                if (printer.Name == assignment.PrinterName)
                {
                    printerEnabled = printer.Enabled;
                    break;
                }
            }

            if (printerEnabled)
            {
                configuredAssignmentsList.Add(assignment);
                // Several printers can share one queue, so the ID is added only once and each
                // queue is requested a single time.
                if (!configuredCloudQueueIdsList.Contains(assignment.CloudQueueId))
                {
                    configuredCloudQueueIdsList.Add(assignment.CloudQueueId);
                }
            }
        }

        if (configuredAssignmentsList.Count > 0)
        {
            var jobs = CloudQueueService.GetNextJobs(configuredCloudQueueIdsList, null, messageVisiblityTimeout, logger);
            
            if (jobs is null || jobs.Count == 0)
            {
                // An empty or null batch ends the poll with a count of zero.
                return 0;
            }

            foreach (var job in jobs)
            {
                // This query is deferred, so Count() and ToList() each run it again and build
                // fresh PrintJobConfiguration objects; a job whose queue has no matching
                // assignment prints nothing and is not counted.
                var printJobConfiguration = configuredAssignmentsList.Where(a => a.CloudQueueId == job.CloudQueueId).Select(a => new PrintJobConfiguration(a));
                try
                {
                    if (printJobConfiguration is not null && printJobConfiguration.Count() > 0)
                    {
                        //First try to use the printer configuration
                        if (PrinterService.PrintJob(job, printJobConfiguration.ToList(), removeJobFromCloudQueueAfterPrint:true, logger))
                        {
                            // Only a PrintJob result of true adds to the count; a false result
                            // neither counts nor triggers the fallback below.
                            jobsProcessed++;
                            if (logger is not null)
                            {
                                logger.LogInformation($"Printed document {job.DocumentName} from queue {job.CloudQueueId}");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger is not null)
                    {
                        logger.LogError($"Error when trying to print document {job.DocumentName} from queue {job.CloudQueueId}. {ex.Message}");
                        logger.LogInformation($"Retrying job without printer configuration for document {job.DocumentName} from queue {job.CloudQueueId}");
                    }

                    //If it failed, then try to send the job to the printers directly
                    try
                    {
                        // First cannot miss here, because every kept assignment has a printer of
                        // that name in the list; the query also runs only at ToList, inside this
                        // try, so any failure lands in the inner catch.
                        var assignedPrinters = configuredAssignmentsList.Where(a => a.CloudQueueId == job.CloudQueueId).Select(a => printers.First(p => p.Name == a.PrinterName));

                        if (PrinterService.PrintJob(job, assignedPrinters.ToList(), removeJobFromCloudQueueAfterPrint:true, logger))
                        {
                            jobsProcessed++;
                            if (logger is not null)
                            {
                                logger.LogInformation($"Printed document {job.DocumentName} from queue {job.CloudQueueId} without printer configuration");
                            }

                        }
                    }
                    catch (Exception exc)
                    {
                        if (logger is not null)
                        {
                            logger.LogError($"Error when trying to print document {job.DocumentName} from queue {job.CloudQueueId} without printer configuration. {exc.Message}");
                        }
                    }
                }
            }
        }

        // The caller compares this count with zero to judge recent activity.
        return jobsProcessed;
    }
}
