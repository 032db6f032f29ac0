/*
 * Tests the connection token, sign-in, queue sync and job messages against the cloud API stub and
 * a storage emulator, using TestBase helpers. SetCustomer writes the stub's customer data and
 * SignedIn signs in with it. SendJob and SendMessage put messages on JobQueue, with document blobs
 * in Payload. Each job test empties storage first and then counts what stays visible on the queue.
 */
using System.Text;
using CloudPrint.Library.Services;
using Xunit;

namespace CloudPrint.Tests;

public class CloudTests : TestBase
{
    /// <summary>
    /// New ids on each test run, shared by every test in the class.
    /// </summary>
    private static readonly Guid QueueA = Guid.NewGuid();
    private static readonly Guid QueueB = Guid.NewGuid();
    /// <summary>
    /// The stored configuration record, read as raw text so tests can check what reaches disk.
    /// </summary>
    private static string StoredConfiguration => File.ReadAllText(Path.Combine(DataRoot, "CloudPrint", "Data", "00000000-0000-0000-0000-000000000001.json"));

    [Fact]
    public async Task SaveConnectionToken_StoresItsPartsWithSecretsEncrypted()
    {
        SetCustomer("test-customer", "secret-access", "test-env");
        // The ids in the token differ in case from the stub's data, yet the stored configuration
        // holds them lower-case.
        string token = Token("secret-access", "Test-Customer", "TEST-ENV");
        Assert.True(await CloudPrintConfigurationService.SaveConnectionToken(token));
        await WaitForSignIn();

        var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.True(configuration.ConnectionTokenIsValid);
        Assert.Equal("test-customer", configuration.CustomerId);
        Assert.Equal("test-env", configuration.EnvironmentId);
        Assert.Equal(token, configuration.ConnectionToken);
        Assert.Equal("secret-access", configuration.CustomerAccessToken);
        Assert.True(configuration.IsSignedIn);
        Assert.Equal("devstoreaccount1", configuration.StorageAccountName);

        // None of the secrets, nor the account name or the start of the account key, appear in
        // plain text in the file.
        string stored = StoredConfiguration;
        Assert.DoesNotContain(token, stored);
        Assert.DoesNotContain("secret-access", stored);
        Assert.DoesNotContain("devstoreaccount1", stored);
        Assert.DoesNotContain("Eby8vdM02", stored);
    }

    [Theory]
    [InlineData("not base64!")]
    [InlineData("djE7b25seTt0d28=")] // "v1;only;two"
    [InlineData("djI7YTtiO2M=")] // "v2;a;b;c"
    public async Task SaveConnectionToken_RefusesMalformedTokens(string token)
    {
        // A malformed token is refused before anything is stored: the configuration stays invalid
        // and sign-in fails.
        Assert.False(await CloudPrintConfigurationService.SaveConnectionToken(token));
        var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.False(configuration.ConnectionTokenIsValid);
        Assert.False(configuration.IsSignedIn);
        Assert.False(await CloudPrintConfigurationService.SignIn());
    }

    [Fact]
    public async Task SignIn_StoresTheStorageAccount_OrStaysSignedOutOnAWrongAccessToken()
    {
        await SignedIn();
        var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.True(configuration.IsSignedIn);
        Assert.True(configuration.LastSuccessFullSignIn > DateTime.UtcNow.AddMinutes(-1));
        Assert.Equal("devstoreaccount1", configuration.StorageAccountName);
        Assert.Equal(AzuriteKey, configuration.StorageAccountKey);

        // The token is well formed, so saving succeeds; the stub refuses its access token, so
        // sign-in fails, clears IsSignedIn and empties the stored key.
        Assert.True(await CloudPrintConfigurationService.SaveConnectionToken(Token("wrong-access", "test-customer", "test-env")));
        Assert.False(await CloudPrintConfigurationService.SignIn());
        configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
        Assert.False(configuration.IsSignedIn);
        Assert.Equal("", configuration.StorageAccountKey);
    }

    [Fact]
    public async Task GetCloudQueues_SyncsWithTheApiAndDeletesDisabled()
    {
        await SignedIn((QueueB, "B queue"), (QueueA, "A queue"));
        var queues = await CloudQueueService.GetCloudQueuesAsync(fetchFromRemote: true);
        // The API lists B first, but the result comes back ordered by display name.
        Assert.Equal(new[] { "A queue", "B queue" }, queues.Select(q => q.DisplayName));
        Assert.All(queues, q => Assert.True(q.Enabled));

        // The API now lists only A: B stays stored but disabled, and enabledOnly leaves it out
        // until DeleteDisabledCloudQueues removes it.
        SetCustomer("test-customer", "test-access", "test-env", (QueueA, "A queue"));
        queues = await CloudQueueService.GetCloudQueuesAsync(fetchFromRemote: true);
        Assert.False(queues.Single(q => q.Id == QueueB).Enabled);
        Assert.Equal(new[] { QueueA }, (await CloudQueueService.GetCloudQueuesAsync(enabledOnly: true)).Select(q => q.Id));

        await CloudQueueService.DeleteDisabledCloudQueues();
        Assert.Equal(new[] { QueueA }, (await CloudQueueService.GetCloudQueuesAsync()).Select(q => q.Id));
    }

    [Fact]
    public async Task GetNextJobs_ReturnsJobsOfTheAskedForQueuesWithTheirDocuments()
    {
        await SignedIn();
        EmptyStorage();
        var document = MakePdf(1);
        string messageId = SendJob(QueueA, "a.pdf", document);
        SendJob(QueueB, "b.pdf", document);
        // There are four messages: a job for each queue, an A job with another version, and a
        // message that is no job. Only the current-version A job comes back.
        SendJob(QueueA, "old.pdf", document, version: "1");
        SendMessage("this is no job");

        var jobs = CloudQueueService.GetNextJobs(new List<Guid> { QueueA }, TimeSpan.FromSeconds(1));
        var job = Assert.Single(jobs);
        Assert.Equal(messageId, job.CloudQueueMessageId);
        Assert.Equal(QueueA, job.CloudQueueId);
        Assert.Equal("a.pdf", job.DocumentName);
        Assert.Equal(document, job.Document);
        Assert.NotNull(job.CloudQueuePopReceipt);

        // After the one-second visibility timeout all four messages are visible again: the
        // received job was hidden, not deleted, and the others were never taken.
        Thread.Sleep(2000);
        Assert.Equal(4, JobQueue.PeekMessages(32).Value.Length);
    }

    [Fact]
    public async Task GetNextJobs_WithoutATimeout_KeepsTheJobHiddenWhileItPrints()
    {
        await SignedIn();
        EmptyStorage();
        SendJob(QueueA, "a.pdf", MakePdf(1));

        // A null timeout keeps the received job hidden past the two seconds waited here.
        Assert.Single(CloudQueueService.GetNextJobs(new List<Guid> { QueueA }, visibilityTimeout: null));
        Thread.Sleep(2000);
        Assert.Empty(JobQueue.PeekMessages(32).Value);
    }

    [Fact]
    public async Task GetNextJobs_ReceivesNothingWhenThePeekFindsNoJobForTheQueues()
    {
        await SignedIn();
        EmptyStorage();
        SendJob(QueueB, "b.pdf", MakePdf(1));

        // The peek finds only a B job, so nothing is received.
        Assert.Empty(CloudQueueService.GetNextJobs(new List<Guid> { QueueA }, TimeSpan.FromSeconds(1)));
        // Not received: the message stays visible.
        Assert.Single(JobQueue.PeekMessages(32).Value);
    }

    [Fact]
    public async Task RemoveJobFromCloudQueue_DeletesTheMessageAndItsBlob()
    {
        await SignedIn();
        EmptyStorage();
        SendJob(QueueA, "a.pdf", MakePdf(1));
        var job = Assert.Single(CloudQueueService.GetNextJobs(new List<Guid> { QueueA }, TimeSpan.FromSeconds(1)));

        // Removing a job deletes both its queue message and its document blob in Payload.
        CloudQueueService.RemoveJobFromCloudQueue(job);
        Thread.Sleep(2000);
        Assert.Empty(JobQueue.PeekMessages(32).Value);
        Assert.False(Payload.GetBlobClient("a.pdf").Exists().Value);
    }
}
