/*
 * Holds version, title, message and download link as settable strings.
 */
namespace CloudPrint.WindowsClient.ResponseModels;

internal class CurrentVersion
{
    public string Version { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public string DownloadUrl { get; set; }
}
