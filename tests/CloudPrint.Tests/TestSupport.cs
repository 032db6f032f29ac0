using System.Diagnostics;
using System.Text;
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

    protected TestBase()
    {
        if (Directory.Exists(DataRoot)) Directory.Delete(DataRoot, true);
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
