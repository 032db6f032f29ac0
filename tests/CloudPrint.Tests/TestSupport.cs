using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using CloudPrint.Library.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudPrint.Tests;

/// <summary>
/// Shared by every test: the product's single data folder is emptied before each test, and the
/// helpers make PDF documents and read what the CUPS PDF printer wrote.
/// </summary>
public abstract class TestBase
{
    public const string PdfPrinter = "PDF";
    public static readonly string DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velvonix");
    public static readonly string PdfOutput = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");

    public const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==;QueueEndpoint=http://127.0.0.1:10001/devstoreaccount1;BlobEndpoint=http://127.0.0.1:10000/devstoreaccount1/";
    public static readonly string ApiData = Environment.GetEnvironmentVariable("CLOUDAPI_DATA") ?? "/tmp/cloudprint-stubs/customers.json";
    public static readonly QueueClient JobQueue = new QueueClient("UseDevelopmentStorage=true", "jobs");
    public static readonly BlobContainerClient Payload = new BlobContainerClient("UseDevelopmentStorage=true", "payload");

    static TestBase()
    {
        Environment.SetEnvironmentVariable("CLOUDPRINT_API_URL", Environment.GetEnvironmentVariable("CLOUDPRINT_API_URL") ?? "http://127.0.0.1:5080/v1");
    }

    protected TestBase()
    {
        if (Directory.Exists(DataRoot)) Directory.Delete(DataRoot, true);
    }

    /// <summary>
    /// Writes a customer with one environment into the cloud API stand-in's data, replacing one of
    /// the same id.
    /// </summary>
    public static void SetCustomer(string customerId, string accessToken, string environmentId, params (Guid Id, string Name)[] queues)
    {
        var data = File.Exists(ApiData) ? JsonNode.Parse(File.ReadAllText(ApiData))!.AsObject() : new JsonObject { ["customers"] = new JsonArray() };
        var customers = data["customers"]!.AsArray();
        foreach (var old in customers.Where(c => (string?)c!["customerId"] == customerId).ToList()) customers.Remove(old);
        customers.Add(new JsonObject
        {
            ["customerId"] = customerId,
            ["accessToken"] = accessToken,
            ["environments"] = new JsonArray(new JsonObject
            {
                ["environmentId"] = environmentId,
                ["storageAccountName"] = "devstoreaccount1",
                ["storageAccountKey"] = AzuriteKey,
                ["queues"] = new JsonArray(queues.Select(q => (JsonNode)new JsonObject { ["queueId"] = q.Id.ToString(), ["displayName"] = q.Name }).ToArray()),
            }),
        });
        Directory.CreateDirectory(Path.GetDirectoryName(ApiData)!);
        File.WriteAllText(ApiData, data.ToJsonString());
    }

    public static string Token(string accessToken, string customerId, string environmentId, string version = "v1")
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(version + ";" + accessToken + ";" + customerId + ";" + environmentId));
    }

    /// <summary>
    /// Saves the connection token of a customer served with these queues and signs in, as the
    /// client does.
    /// </summary>
    public static async Task SignedIn(params (Guid Id, string Name)[] queues)
    {
        SetCustomer("test-customer", "test-access", "test-env", queues);
        Assert.True(await CloudPrintConfigurationService.SaveConnectionToken(Token("test-access", "Test-Customer", "Test-Env")));
        await WaitForSignIn();
        Assert.True(await CloudPrintConfigurationService.SignIn());
    }

    /// <summary>
    /// SaveConnectionToken starts a sign-in that it does not await: it is let finish, since the
    /// configuration file may be read while it is written.
    /// </summary>
    public static async Task WaitForSignIn()
    {
        for (int i = 0; i < 50 && CloudPrintConfigurationService.GetCloudPrintConfiguration()?.IsSignedIn != true; i++) await Task.Delay(100);
    }

    /// <summary>
    /// An empty job queue and payload container in Azurite.
    /// </summary>
    public static void EmptyStorage()
    {
        JobQueue.CreateIfNotExists();
        JobQueue.ClearMessages();
        Payload.CreateIfNotExists();
        foreach (var blob in Payload.GetBlobs()) Payload.DeleteBlob(blob.Name);
    }

    /// <summary>
    /// Sends a job message (base64 of the XML) for the queue id and uploads its document.
    /// </summary>
    public static string SendJob(Guid queueId, string documentName, byte[] document, string version = "2")
    {
        Payload.UploadBlob(documentName, new BinaryData(document));
        return SendMessage($"<Job Version=\"{version}\"><QueueId>{queueId}</QueueId><DocumentName>{documentName}</DocumentName></Job>");
    }

    public static string SendMessage(string text)
    {
        return JobQueue.SendMessage(Convert.ToBase64String(Encoding.UTF8.GetBytes(text))).Value.MessageId;
    }

    /// <summary>
    /// A PDF of the given number of pages (width x height in points), each with a line of text.
    /// </summary>
    public static byte[] MakePdf(int pages, int width = 595, int height = 842)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", Enumerable.Range(0, pages).Select(i => (4 + 2 * i) + " 0 R")) + "] /Count " + pages + " >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        for (int i = 0; i < pages; i++)
        {
            string text = "BT /F1 48 Tf 72 " + (height - 120) + " Td (Page " + (i + 1) + ") Tj ET";
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + width + " " + height + "] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (5 + 2 * i) + " 0 R >>");
            objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Files the PDF printer has written so far; cups-pdf's names do not carry the document name.
    /// </summary>
    public static HashSet<string> PrintedFiles()
    {
        return Directory.Exists(PdfOutput) ? Directory.GetFiles(PdfOutput, "*.pdf").ToHashSet() : new HashSet<string>();
    }

    /// <summary>
    /// Waits for the PDF printer's next output file after the given listing, and returns the size
    /// in points of each of its pages.
    /// </summary>
    public static List<(double Width, double Height)> WaitForPrintedPages(HashSet<string> before, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var file = PrintedFiles().Except(before).OrderBy(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (file != null)
            {
                // cups-pdf writes the file in place; it is read once pdfinfo can parse it whole.
                var pages = PageSizes(file);
                if (pages != null) return pages;
            }
            Thread.Sleep(500);
        }
        throw new TimeoutException("The PDF printer wrote no document.");
    }

    private static List<(double, double)>? PageSizes(string file)
    {
        var info = new ProcessStartInfo("pdfinfo", new[] { "-f", "1", "-l", "9999", file }) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(info)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) return null;
        var sizes = new List<(double, double)>();
        foreach (var line in output.Split('\n').Where(l => l.StartsWith("Page") && l.Contains("size:")))
        {
            var parts = line.Substring(line.IndexOf("size:") + 5).Trim().Split(' ');
            sizes.Add((double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)));
        }
        return sizes;
    }
}
