/*
 * Tests the worker program, partly by running it as a child `dotnet` process. In that process, the
 * stubs directory comes first on PATH and SC_REGISTRY points at a temp folder unique to each test.
 * The files under the service name in that folder are read back to check what /Install and
 * /Uninstall registered. The printing tests sign in, empty Azurite's queue and container, and
 * store printer settings and queue assignments. They then either call
 * PrintDocumentsFromCloudQueues in-process or run the program as a service and stop it with
 * SIGTERM, counting the pages the PDF printer wrote.
 */
using System.Diagnostics;
using App.WindowsService;
using CloudPrint.Library.Models;
using CloudPrint.Library.Services;
using Xunit;

namespace CloudPrint.Tests;

public class WorkerTests : TestBase
{
    private const string ServiceName = "Velvonix Cloud Print Service";
    private static readonly string WorkerDll = Path.Combine(AppContext.BaseDirectory, "CloudPrint.WorkerService.dll");
    private static readonly string Stubs = FindStubs();
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fresh registry folder.
    /// </summary>
    private readonly string _registry = Path.Combine(Path.GetTempPath(), "cloudprint-sc-" + Guid.NewGuid());
    /// <summary>
    /// Each registered setting is a file named after its key, inside a folder named after the
    /// service; the content is trimmed before comparing.
    /// </summary>
    private string Registration(string key) => File.ReadAllText(Path.Combine(_registry, ServiceName, key)).Trim();

    private static string FindStubs()
    {
        // This walks up parent directories from the test binaries until one holds stubs/sc.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sc"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs");
    }

    /// <summary>
    /// The worker program as the README starts it: stubs/ first on PATH.
    /// </summary>
    private Process StartWorker(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(WorkerDll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // The ':' separator is the Unix PATH form, so the stub sc is found before any other sc.
        info.Environment["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["SC_REGISTRY"] = _registry;
        return Process.Start(info)!;
    }

    private (int ExitCode, string Output) RunWorker(params string[] args)
    {
        using var process = StartWorker(args);
        // Standard output and standard error are joined, so the Contains checks match text from
        // either stream.
        string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public void Install_RegistersAndStartsTheService()
    {
        Assert.Equal(0, RunWorker("/Install").ExitCode);
        // The registered path is the .exe next to the test binaries, although the test runs the
        // .dll.
        Assert.Equal(Path.Combine(AppContext.BaseDirectory, "CloudPrint.WorkerService.exe"), Registration("binPath"));
        Assert.Equal("auto", Registration("start"));
        Assert.Equal("0", Registration("reset"));
        // The service restarts after 15000, 60000 and 120000 ms, and reset 0 is the value checked
        // on the line above.
        Assert.Equal("restart/15000/restart/60000/restart/120000", Registration("actions"));
        Assert.Equal("Fetches documents from the cloud and prints them using locally installed printers.", Registration("description"));
        // The start is not awaited by the program.
        for (int i = 0; i < 50 && Registration("state") != "RUNNING"; i++) Thread.Sleep(100);
        Assert.Equal("RUNNING", Registration("state"));
    }

    [Fact]
    public void Uninstall_DeletesTheServiceAndTheConfiguration()
    {
        Assert.Equal(0, RunWorker("/Install").ExitCode);
        for (int i = 0; i < 50 && Registration("state") != "RUNNING"; i++) Thread.Sleep(100);
        // The configuration is read so that the CloudPrint data folder exists, letting the
        // uninstall be shown to remove it.
        CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.True(Directory.Exists(Path.Combine(DataRoot, "CloudPrint")));

        Assert.Equal(0, RunWorker("/Uninstall").ExitCode);
        Assert.False(Directory.Exists(Path.Combine(_registry, ServiceName)));
        Assert.False(Directory.Exists(DataRoot));

        // With the service already deleted, sc delete fails; the program reports that in its
        // output and still exits with 0.
        var again = RunWorker("/Uninstall");
        Assert.Equal(0, again.ExitCode);
        Assert.Contains("non-zero exit code", again.Output);
        Assert.Contains("sc delete", again.Output);
    }

    /// <summary>
    /// Signed in, the PDF printer stored enabled and assigned to queue A, the Trays printer stored
    /// disabled and assigned to queue B.
    /// </summary>
    private static async Task<(Guid QueueA, Guid QueueB)> PrepareService()
    {
        var queueA = Guid.NewGuid();
        var queueB = Guid.NewGuid();
        await SignedIn((queueA, "A"), (queueB, "B"));
        EmptyStorage();
        // Single throws unless exactly one printer is named Trays.
        var printers = await PrinterService.GetPrintersAsync(fetchFromRemote: true);
        var trays = printers.Single(p => p.Name == "Trays");
        trays.Enabled = false;
        PrinterService.SavePrinter(trays);
        // The PDF assignment asks for 2 copies in landscape, which the page count and the width >
        // height checks depend on.
        PrinterCloudQueueAssignmentService.SavePrinterCloudQueueAssignments(new List<PrinterCloudQueueAssignment>
        {
            new PrinterCloudQueueAssignment { PrinterName = PdfPrinter, CloudQueueId = queueA, Enabled = true, PrintCopies = 2, PrintLandscape = true },
            new PrinterCloudQueueAssignment { PrinterName = "Trays", CloudQueueId = queueB, Enabled = true },
        });
        return (queueA, queueB);
    }

    [Fact]
    public async Task PrintDocumentsFromCloudQueues_PrintsJobsWithTheAssignmentsSettings()
    {
        var (queueA, queueB) = await PrepareService();
        var worker = new CloudPrintWorkerService();
        SendJob(queueB, "b.pdf", MakePdf(1));
        // The result is asserted as 0 here and 1 once queue A has a job.
        Assert.Equal(0, worker.PrintDocumentsFromCloudQueues(TimeSpan.FromSeconds(5), null!));
        // Queue B's printer is disabled, so its message was never received.
        Assert.Single(JobQueue.PeekMessages(32).Value);

        SendJob(queueA, "a.pdf", MakePdf(2));
        var before = PrintedFiles();
        Assert.Equal(1, worker.PrintDocumentsFromCloudQueues(TimeSpan.FromSeconds(5), null!));
        var pages = WaitForPrintedPages(before);
        // Two pages times 2 copies gives 4 printed pages.
        Assert.Equal(4, pages.Count);
        Assert.All(pages, p => Assert.True(p.Width > p.Height));
        Assert.False(Payload.GetBlobClient("a.pdf").Exists().Value);
        // Queue A's message is deleted: once its visibility timeout is over, only queue B's is there.
        Thread.Sleep(6000);
        Assert.Single(JobQueue.PeekMessages(32).Value);
    }

    [Fact]
    public async Task Service_PrintsJobsUntilItIsStopped()
    {
        var (queueA, _) = await PrepareService();
        SendJob(queueA, "a.pdf", MakePdf(1));
        var before = PrintedFiles();

        using var service = StartWorker();
        // One page times 2 copies gives 2 printed pages.
        Assert.Equal(2, WaitForPrintedPages(before).Count);
        // SIGTERM asks the service to stop; the test then expects a clean exit with code 0 within
        // 30 seconds.
        Process.Start("kill", new[] { "-TERM", service.Id.ToString() })!.WaitForExit();
        Assert.True(service.WaitForExit(30000));
        Assert.Equal(0, service.ExitCode);
        // Standard output is read only after exit, so it holds the whole run's log.
        Assert.Contains("Printed document a.pdf", service.StandardOutput.ReadToEnd());
    }
}
