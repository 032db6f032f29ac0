/*
 * Tests of the file-backed store: the single configuration record, printer-to-queue assignments
 * and DatabaseService itself. They check that a failed save leaves disk untouched, that orphaned
 * markers are dropped and that [Ignore] properties stay out of the JSON.
 */
using CloudPrint.Library.Database;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using Xunit;

namespace CloudPrint.Tests;

public class StoreTests : TestBase
{
    [Fact]
    public void GetCloudPrintConfiguration_CreatesTheRowOnceAndUpdatesTheClientVersion()
    {
        // The first read creates the configuration with a client id, signed out.
        var first = CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.False(string.IsNullOrEmpty(first.ClientId));
        Assert.False(first.IsSignedIn);

        first.ClientVersion = "old";
        CloudPrintConfigurationService.SaveCloudPrintConfiguration(first);
        Assert.Equal("old", CloudPrintConfigurationService.GetCloudPrintConfiguration().ClientVersion);

        // updateSchema: true keeps the client id but rewrites ClientVersion to the running
        // client's and saves it.
        var updated = CloudPrintConfigurationService.GetCloudPrintConfiguration(updateSchema: true);
        Assert.Equal(first.ClientId, updated.ClientId);
        Assert.StartsWith("CloudPrint.WindowsClient-", updated.ClientVersion);
        Assert.Equal(updated.ClientVersion, CloudPrintConfigurationService.GetCloudPrintConfiguration().ClientVersion);
    }

    [Fact]
    public async Task Assignments_SaveOneSaveAListAndFilterEnabled()
    {
        var queue = Guid.NewGuid();
        var kept = new PrinterCloudQueueAssignment { PrinterName = "B", CloudQueueId = queue, Enabled = true, PrintCopies = 3, PrintLandscape = true };
        var dropped = new PrinterCloudQueueAssignment { PrinterName = "C", CloudQueueId = queue, Enabled = true };
        PrinterCloudQueueAssignmentService.SavePrinterCloudQueueAssignment(kept);
        PrinterCloudQueueAssignmentService.SavePrinterCloudQueueAssignment(dropped);
        Assert.Equal(2, (await PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync()).Count);

        // Enabled but with no queue reads as disabled.
        var noQueue = new PrinterCloudQueueAssignment { PrinterName = "A", Enabled = true };
        // Saving a list replaces the stored set: C, left out of the list, is removed and A is
        // added.
        PrinterCloudQueueAssignmentService.SavePrinterCloudQueueAssignments(new List<PrinterCloudQueueAssignment> { kept, noQueue });

        var all = await PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync();
        // Read back ordered by printer name, so B is at index 1.
        Assert.Equal(new[] { "A", "B" }, all.Select(a => a.PrinterName));
        Assert.Equal(3, all[1].PrintCopies);
        Assert.True(all[1].PrintLandscape);
        // Only B counts as enabled, since A has no queue.
        Assert.Equal(new[] { kept.Id }, (await PrinterCloudQueueAssignmentService.GetPrinterCloudQueueAssignmentsAsync(enabledOnly: true)).Select(a => a.Id));
    }

    [Fact]
    public void DatabaseService_InsertUpsertGetAllAndIgnore()
    {
        using var database = new DatabaseService();
        var printer = new Printer { Name = "first" };
        database.Insert(printer);
        // Insert gives a new id to a record whose id is empty.
        Assert.NotEqual(Guid.Empty, printer.Id);

        // Insert never overwrites; Upsert keeps the id and does.
        database.Insert(new Printer { Id = printer.Id, Name = "second" });
        Assert.Equal("first", database.Get<Printer>(printer.Id)!.Name);
        database.Upsert(new Printer { Id = printer.Id, Name = "third" });
        Assert.Equal("third", database.Get<Printer>(printer.Id)!.Name);

        // A record that cannot be written fails its save, and the stored file stays as it was.
        Assert.ThrowsAny<Exception>(() => database.Update(new Unwritable { Id = printer.Id }));
        Assert.ThrowsAny<Exception>(() => database.Upsert(new Unwritable { Id = printer.Id }));
        Assert.Equal("third", database.Get<Printer>(printer.Id)!.Name);

        // A marker whose data file is gone is dropped from the listing and from disk.
        var gone = new Printer { Name = "gone" };
        database.Insert(gone);
        // Each record has a data file at DatabaseLocation/{id}.json and a marker under a folder
        // named after its type; only the data file is deleted here.
        File.Delete(Path.Combine(database.DatabaseLocation, gone.Id + ".json"));
        Assert.Equal(new[] { printer.Id }, database.GetAll<Printer>().Select(p => p.Id));
        Assert.False(File.Exists(Path.Combine(database.DatabaseLocation, "Printer", gone.Id + ".json")));

        // [Ignore] properties stay off disk.
        database.Upsert(new PrinterCloudQueueAssignment { PrinterName = "P", CustomPaperSizeWidth = 827 });
        // Finds the one data file that holds the assignment, by its printer name "P".
        string stored = File.ReadAllText(Directory.GetFiles(database.DatabaseLocation, "*.json").Single(f => File.ReadAllText(f).Contains("\"P\"")));
        Assert.Contains("CustomPaperSizeWidth", stored);
        // No property whose name contains Millimeters reaches the file.
        Assert.DoesNotContain("Millimeters", stored);
    }

    /// <summary>
    /// A record that JSON cannot hold: NaN is no JSON number.
    /// </summary>
    private class Unwritable : IData
    {
        public Guid Id { get; set; }
        /// <summary>
        /// NaN from the start, so every write of this record fails.
        /// </summary>
        public double Value { get; set; } = double.NaN;
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
    }
}
