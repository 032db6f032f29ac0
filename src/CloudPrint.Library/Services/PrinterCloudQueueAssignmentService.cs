/*
 * Reads and writes printer-to-cloud-queue assignment records through a DatabaseService that each
 * method opens and disposes on its own. Reads return records sorted by printer name, and can be
 * limited to enabled ones. Saves upsert each given record, and the list save can also delete
 * stored records whose Id is not in the given list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CloudPrint.Library.Database;
using CloudPrint.Library.Models;

namespace CloudPrint.Library.Services;

public class PrinterCloudQueueAssignmentService
{
    public PrinterCloudQueueAssignmentService()
    {
    }

    public static async Task<List<PrinterCloudQueueAssignment>> GetPrinterCloudQueueAssignmentsAsync(bool enabledOnly = false)
    {
        using var _databaseService = new DatabaseService();

        if (enabledOnly)
        {
            return _databaseService.GetAll<PrinterCloudQueueAssignment>().Where(a => a.Enabled).OrderBy(p => p.PrinterName).ToList();
        }
        else
        {
            return _databaseService.GetAll<PrinterCloudQueueAssignment>().OrderBy(p => p.PrinterName).ToList();
        }
    }

    public static void SavePrinterCloudQueueAssignment(PrinterCloudQueueAssignment assignment)
    {
        using var _databaseService = new DatabaseService();
        _databaseService.Upsert(assignment);
    }

    /// <summary>
    /// Stored records are collected before any upsert, so the delete pass compares the given list
    /// against the database as it stood on entry. With deleteNotProvidedAssignments false that list
    /// stays empty and nothing is deleted. Example: stored Ids 1, 2, 3 and given Ids 1, 4 leaves 1
    /// and 4, with 2 and 3 deleted.
    /// </summary>
    public static void SavePrinterCloudQueueAssignments(List<PrinterCloudQueueAssignment> assignments, bool deleteNotProvidedAssignments = true)
    {
        using var _databaseService = new DatabaseService();

        var assignmentsInDatabase = new List<PrinterCloudQueueAssignment>();
        if (deleteNotProvidedAssignments)
        {
            assignmentsInDatabase.AddRange(_databaseService.GetAll<PrinterCloudQueueAssignment>());
        }

        foreach (var assignment in assignments)
        {
            _databaseService.Upsert(assignment);
        }

        foreach (var assignmentInDatabase in assignmentsInDatabase)
        {
            // Matching is by Id alone, so a given record counts as kept even if its other fields
            // differ from the stored one.
            if (!assignments.Any(a => a.Id == assignmentInDatabase.Id))
            {
                _databaseService.Delete(assignmentInDatabase);
            }
        }
    }
}
