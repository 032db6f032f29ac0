/*
 * Mirrors the customer's print queues into the local database and moves print jobs from a cloud
 * storage queue and blob container to this client. GetCloudQueuesAsync merges the remote queue
 * list with the local table: it inserts new queues, updates known ones and disables those that
 * vanished, and DeleteDisabledCloudQueues later removes the disabled ones. GetNextJobs first peeks
 * the storage queue to check whether any message targets a wanted queue. If one does, it receives
 * the messages, renews the visibility of matching ones and downloads each job's document blob.
 * RemoveJobFromCloudQueue deletes the message using the pop receipt kept on the job, then deletes
 * the blob. A 403 from storage triggers one SignIn and a single retry of the failed call.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Queues;
using CloudPrint.Library.Database;
using CloudPrint.Library.Models;
using CloudPrint.Library.ResponseModels;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace CloudPrint.Library.Services
{
    /// <summary>
    /// Holds no state besides two static values; clients are built on each call from the stored
    /// configuration's ConnectionString.
    /// </summary>
    public class CloudQueueService
    {
        /// <summary>
        /// Storage queue name used whenever callers pass a null or empty name.
        /// </summary>
        private static string _defaultStorageMessageQueueName = "jobs";
        /// <summary>
        /// Only messages whose root Version attribute equals this text are read as jobs; all others
        /// are ignored by both the peek and the receive.
        /// </summary>
        private static string _messageVersion = "2";

        /// <summary>
        /// Returns null when the stored ConnectionString is null or empty; callers treat that as
        /// nothing to do and return early.
        /// </summary>
        private static QueueServiceClient? GetQueueServiceClient(CloudPrintConfiguration? configuration = null)
        {
            QueueServiceClient? serviceClient = null;

            if(configuration == null)
            {
                configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
            }

            if (configuration.ConnectionString != null && configuration.ConnectionString != "")
            {
                serviceClient = new QueueServiceClient(configuration.ConnectionString);
            }

            return serviceClient;
        }

        /// <summary>
        /// Returns null only when ConnectionString is null; callers use the result with a
        /// null-forgiving operator inside try blocks, so a null client ends as a logged exception.
        /// </summary>
        private static BlobServiceClient? GetBlobServiceClient(CloudPrintConfiguration? configuration = null)
        {
            BlobServiceClient? serviceClient = null;
            if (configuration == null)
            {
                configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration();
            }
            if (configuration.ConnectionString != null)
            {
                serviceClient = new BlobServiceClient(configuration.ConnectionString);
            }
           
            return serviceClient;
        }
        /// <summary>
        /// Get the locally stored cloud queues, optionally refreshing them from the remote service first.
        /// </summary>
        /// <param name="enabledOnly"></param>
        /// <returns></returns>
        public static async Task<List<CloudQueue>> GetCloudQueuesAsync(bool enabledOnly = false, bool fetchFromRemote = false, ILogger? logger = null)
        {
            // With fetchFromRemote false, only the local table is read; when true, the merge below
            // runs first, so the final read sees its changes.
            if (fetchFromRemote)
            {
                // Passing false keeps ClientVersion from being rewritten on every refresh.
                var configuration = CloudPrintConfigurationService.GetCloudPrintConfiguration(false);

                using (var _database = new DatabaseService())
                {
                    List<CloudQueue> queues = new List<CloudQueue>();
                    // Snapshot of the stored queues taken before the merge; both loops below
                    // compare against this snapshot, not against the table as it changes.
                    var knownQueues = _database.GetAll<CloudQueue>();

                    try
                    {
                        // Without an access token, no request is sent and queues stays empty, so
                        // the loop after the merge disables every known queue.
                        if (configuration.CustomerAccessToken != null && configuration.CustomerAccessToken != "")
                        {
                            using HttpClient httpClient = new HttpClient();
                            httpClient.DefaultRequestHeaders.Add("Customer-Token", configuration.CustomerAccessToken);

                            // The URL is ApiUrl/queues/customerId/environmentId. Each returned
                            // queue is marked enabled, so a queue that was disabled is enabled
                            // again when it reappears.
                            var getResult = await httpClient.GetFromJsonAsync<GetQueues>(configuration.ApiUrl + "/queues/" + configuration.CustomerId + "/" + configuration.EnvironmentId);

                            if (getResult != null)
                            {
                                foreach (var q in getResult.Queues)
                                {
                                    var queue = new CloudQueue() { DisplayName = q.DisplayName, Id = q.QueueId, Enabled = true };
                                    queues.Add(queue);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // On failure the known queues stand for the remote list, so none of
                        // them is disabled in the loop below.
                        if (ex.Message.Contains("AuthenticationFailed"))
                        {
                            // SignIn refreshes the stored credentials for later calls; this call
                            // carries on with the stored queues.
                            CloudPrintConfigurationService.SignIn(logger);
                        }

                        queues = knownQueues.ToList();
                    }

                    foreach (var queue in queues)
                    {
                        // Example: with known queues A and B and a remote list of B and C, C is
                        // inserted with Created set to now. B is updated, keeping its stored
                        // Created but taking the remote display name. The next loop disables A.
                        if (!knownQueues.Any(q => q.Id == queue.Id))
                        {
                            // Only newly seen queues get Created; updated queues keep the stored
                            // one.
                            queue.Created = DateTime.Now;
                            _database.Insert(queue);
                        }
                        else
                        {
                            queue.Created = knownQueues.First(q => q.Id == queue.Id).Created;
                            _database.Update(queue);
                        }
                    }

                    foreach (var queue in knownQueues)
                    {
                        if (!queues.Any(q => q.Id == queue.Id))
                        {
                            // Missing queues are kept but disabled, so they drop out of
                            // enabledOnly results until the remote list returns them.
                            queue.Enabled = false;
                            _database.Update(queue);
                        }
                    }

                }
            }

            // The result always comes from the local table, sorted by DisplayName, whether or not
            // the remote fetch ran or succeeded.
            using (var _database = new DatabaseService())
            {
                if (enabledOnly)
                {
                    return _database.GetAll<CloudQueue>().Where(q => q.Enabled == true).OrderBy(q => q.DisplayName).ToList();
                }
                else
                {
                    return _database.GetAll<CloudQueue>().OrderBy(q => q.DisplayName).ToList();
                }
            }
        }

        public static async Task DeleteDisabledCloudQueues()
        {
            using (var _database = new DatabaseService())
            {
                // ToList materializes the disabled queues before any delete, so the table is not
                // changed while its query is being enumerated; a failed delete is ignored and the
                // rest are still tried.
                foreach (var queue in _database.GetAll<CloudQueue>().Where(q => q.Enabled == false).ToList())
                {
                    try
                    {
                        _database.Delete(queue);
                    }
                    catch (Exception)
                    {
                    }
                }
                return;
            }
        }

        /// <summary>
        /// Peeks up to 30 messages without hiding them. It returns true as soon as one decodes to a
        /// current-version message whose QueueId is in fetchQueueIds. This lets GetNextJobs skip a
        /// receive, which would hide every received message for the visibility timeout, when
        /// nothing here matches. Only the messages the peek returns are examined, so a match
        /// further back in the queue yields false.
        /// </summary>
        private static bool ShouldGetNextJobs(List<Guid>? fetchQueueIds, string? storageMessageQueueName = null, ILogger? logger = null, bool isRetry = false)
        {
            if (fetchQueueIds != null && fetchQueueIds.Count > 0)
            {

                if (storageMessageQueueName == null || storageMessageQueueName == "")
                {
                    // Applied here as well as in GetNextJobs, because this method is called with
                    // the caller's original name.
                    storageMessageQueueName = _defaultStorageMessageQueueName;
                }


                var serviceClient = GetQueueServiceClient();

                if (serviceClient != null)
                {
                    Azure.Response<Azure.Storage.Queues.Models.PeekedMessage[]>? receivedMessages = null;
                    var queueClient = serviceClient.GetQueueClient(storageMessageQueueName);

                    try
                    {
                        // Peeking changes neither the visibility nor the pop receipts of messages,
                        // so other readers are unaffected.
                        receivedMessages = queueClient.PeekMessages(maxMessages: 30);
                    }
                    catch(Azure.RequestFailedException ex)
                    {
                        // SignIn is waited on through Result because this method is synchronous.
                        // The retry passes isRetry true, so a second 403 does not recurse again.
                        // If sign-in fails, the error is logged and receivedMessages stays null,
                        // so false is returned.
                        if (ex.Status == 403 && isRetry == false)
                        {
                            // Try sign in and then fetch again
                            var signedIn = CloudPrintConfigurationService.SignIn(logger).Result;
                            if (signedIn)
                            {
                                return ShouldGetNextJobs(fetchQueueIds, storageMessageQueueName, logger, true);
                            }
                        }

                        if (logger != null)
                        {
                            logger.Log(LogLevel.Error, "Failed to peek messages. " + ex.Message);
                        }
                    }
                    catch(Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.Log(LogLevel.Error, "Error when trying to peek messages from queue " + storageMessageQueueName + ". " + ex.Message);
                        }
                        return false;
                    }

                    if (receivedMessages != null)
                    {
                        foreach (var message in receivedMessages.Value)
                        {
                            if (message != null)
                            {
                                string messageText = "";
                                string messageVersion = "";
                                Guid? queueId = null;

                                try
                                {
                                    // Message text may be base64 of UTF-8 XML or raw XML; if
                                    // base64 decoding throws, the raw text is parsed instead.
                                    byte[] data = Convert.FromBase64String(message.MessageText);
                                    messageText = Encoding.UTF8.GetString(data);
                                }
                                catch
                                {
                                    messageText = message.MessageText;
                                }

                                try
                                {
                                    var xml = XElement.Parse(messageText);
                                    if (xml != null)
                                    {
                                        var queueMsgVersionAttribute = xml.Attribute("Version");
                                        var queueIdElement = xml.Element("QueueId");

                                        // A message matches only with a root Version attribute
                                        // equal to _messageVersion and a QueueId child. For
                                        // example, a root with Version="2" and a GUID in QueueId
                                        // passes, and Version="1" does not. A QueueId that is not
                                        // a GUID makes Guid.Parse throw, and that is logged below.
                                        if (queueMsgVersionAttribute != null && queueMsgVersionAttribute.Value == _messageVersion && queueIdElement != null)
                                        {
                                            queueId = Guid.Parse(queueIdElement.Value);
                                            messageVersion = queueMsgVersionAttribute.Value;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (logger != null)
                                    {
                                        logger.Log(LogLevel.Error, "Unhandled error when trying to parse content of message from queue " + storageMessageQueueName + ". " + ex.Message);
                                    }
                                }

                                // The first match ends the scan; unreadable or non-matching
                                // messages are logged or skipped and the scan moves on.
                                if (messageVersion == _messageVersion && queueId != null && fetchQueueIds.Contains(queueId.Value))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// With no timeout, messages are received with the one-second minimum and matched ones are
        /// renewed for 30 seconds.
        /// </summary>
        public static List<Job> GetNextJobs(List<Guid>? fetchQueueIds, ILogger? logger = null)
        {
            return GetNextJobs(fetchQueueIds, null, null, logger, false);
        }

        /// <summary>
        /// The given timeout is used both for receiving and for renewing matches, but only the
        /// receive value is raised to one second when it is smaller.
        /// </summary>
        public static List<Job> GetNextJobs(List<Guid>? fetchQueueIds, TimeSpan visibilityTimeout, ILogger? logger = null)
        {
            return GetNextJobs(fetchQueueIds, null, visibilityTimeout, logger, false);
        }

        /// <summary>
        /// Returns an empty list when fetchQueueIds is null or empty, when the peek finds no match,
        /// when no queue client can be built, or when nothing is received. Each returned job
        /// carries the renewed pop receipt that RemoveJobFromCloudQueue needs later.
        /// </summary>
        public static List<Job> GetNextJobs(List<Guid>? fetchQueueIds, string? storageMessageQueueName = null, TimeSpan? visibilityTimeout = null, ILogger? logger = null, bool isRetry = false)
        {

            List<Job> jobs = new List<Job>();
            if ( fetchQueueIds != null && fetchQueueIds.Count > 0)
            {
                // The peek comes first, so messages are received, and therefore hidden, only when
                // one of the peeked messages targets a wanted queue.
                if (ShouldGetNextJobs(fetchQueueIds, storageMessageQueueName, logger, false) == false)
                {
                    return jobs;
                }


                if (storageMessageQueueName == null || storageMessageQueueName == "")
                {
                    storageMessageQueueName = _defaultStorageMessageQueueName;
                }

                // Without a timeout, a matched job is renewed below for 30 seconds, so that it
                // stays hidden while it prints.
                var jobVisibilityTimeout = visibilityTimeout ?? TimeSpan.FromSeconds(30);

                // visibilityTimeout is reused for the receive, so it is raised here to at least
                // one second; jobVisibilityTimeout was captured before this change. For example,
                // passing 500 ms receives with 1 s but renews matches for 500 ms.
                if (visibilityTimeout == null || visibilityTimeout < TimeSpan.FromSeconds(1))
                {
                    visibilityTimeout = TimeSpan.FromSeconds(1);
                }

                try
                {
                    var serviceClient = GetQueueServiceClient();

                    if(serviceClient == null)
                    {
                        return new List<Job>();
                    }

                    var queueClient = serviceClient.GetQueueClient(storageMessageQueueName);

                    Azure.Response<Azure.Storage.Queues.Models.QueueMessage[]>? receivedMessages = null;

                    try
                    {
                        // Received messages are hidden from other receivers for visibilityTimeout.
                        // Messages that are not renewed below become visible again once it runs
                        // out.
                        receivedMessages =  queueClient.ReceiveMessages(maxMessages: 30, visibilityTimeout);
                    }
                    catch (Azure.RequestFailedException ex)
                    {
                        // Same single sign-in-and-retry pattern as the peek; the retry gets the
                        // already-raised timeout and isRetry true.
                        if (ex.Status == 403 && isRetry == false)
                        {
                            // Try sign in and then fetch again
                            var signedIn = CloudPrintConfigurationService.SignIn(logger).Result;
                            if (signedIn)
                            {
                                return GetNextJobs(fetchQueueIds, storageMessageQueueName, visibilityTimeout, logger, true);
                            }
                        }

                        if (logger != null)
                        {
                            logger.Log(LogLevel.Error, "Failed to receive messages. " + ex.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger != null)
                        {
                            logger.Log(LogLevel.Error, "Unhandled error occured when trying to receive messages. " + ex.Message);
                        }
                    }

                    // A failed receive leaves receivedMessages null, so errors and an empty queue
                    // both end with an empty list.
                    if(receivedMessages == null || receivedMessages.Value.Length == 0)
                    {
                        return new List<Job>();
                    }

                    foreach (var message in receivedMessages.Value)
                    {
                        if (message != null)
                        {
                            string messageText = "";
                            string messageVersion = "";
                            string? sourceUrl = null;
                            string? documentName = null;
                            Guid? queueId = null;

                            try
                            {
                                // Same base64-or-raw decoding as in the peek.
                                byte[] data = Convert.FromBase64String(message.MessageText);
                                messageText = Encoding.UTF8.GetString(data);
                            }
                            catch
                            {
                                messageText = message.MessageText;
                            }

                            try
                            {
                                var xml = XElement.Parse(messageText);
                                if (xml != null)
                                {
                                    var queueMsgVersionAttribute = xml.Attribute("Version");
                                    var sourceUrlElement = xml.Element("SourceUrl");
                                    var documentNameElement = xml.Element("DocumentName");
                                    var queueIdElement = xml.Element("QueueId");

                                    // A job needs Version, DocumentName and QueueId; SourceUrl is
                                    // optional.
                                    if (queueMsgVersionAttribute != null && queueMsgVersionAttribute.Value == _messageVersion && documentNameElement != null && queueIdElement != null)
                                    {
                                        queueId = Guid.Parse(queueIdElement.Value);
                                        messageVersion = queueMsgVersionAttribute.Value;
                                        documentName = documentNameElement.Value;
                                        if (sourceUrlElement != null)
                                        {
                                            sourceUrl = sourceUrlElement.Value;
                                        }
                                        
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (logger != null)
                                {
                                    logger.Log(LogLevel.Error, "Unhandled error when trying to parse content of message from queue " + storageMessageQueueName + ". " + ex.Message);
                                }
                            }

                            // Guid.Empty is also rejected. Messages that fail these checks are
                            // left in the queue and reappear after the receive timeout.
                            if (messageVersion == _messageVersion && documentName != null && queueId != null && queueId != Guid.Empty && fetchQueueIds.Contains(queueId.Value))
                            {
                                Azure.Response<Azure.Storage.Queues.Models.UpdateReceipt>? result = null;

                                try
                                {
                                    // Updating a message returns a new pop receipt and the old one
                                    // stops working, which is why the job stores
                                    // result.Value.PopReceipt. If the update fails, the message is
                                    // skipped and reappears after the receive timeout.
                                    result = queueClient.UpdateMessage(messageId: message.MessageId, popReceipt: message.PopReceipt, visibilityTimeout: jobVisibilityTimeout);
                                }
                                catch (Exception ex)
                                {
                                    if (logger != null)
                                    {
                                        logger.Log(LogLevel.Error, $"Error when trying to update message {message.MessageId} with Pop-Receipt {message.PopReceipt} from queue {storageMessageQueueName}. {ex.Message}");
                                    }
                                    continue;
                                }

                                if (result != null)
                                {
                                    try
                                    {
                                        Job job = new Job()
                                        {
                                            MessageQueueName = storageMessageQueueName,
                                            CloudQueueMessageId = message.MessageId,
                                            CloudQueuePopReceipt = result.Value.PopReceipt,
                                            CloudQueueId = queueId.Value,
                                            DocumentName = documentName
                                        };

                                        // GetDocumentFromQueueBlob returns an empty array on any
                                        // error, so such a job is dropped while its message stays
                                        // hidden until the renewed timeout ends.
                                        var documentBytes = GetDocumentFromQueueBlob(job.DocumentName, logger);
                                        if (documentBytes != null && documentBytes.Length > 0)
                                        {
                                            job.Document = documentBytes;
                                            jobs.Add(job);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        if (logger != null)
                                        {
                                            logger.Log(LogLevel.Error, "Unhandled error when trying to parse next job from queue " + storageMessageQueueName + ". " + ex.Message);
                                        }
                                    }

                                }
                            }
                        }
                    }

                    return jobs;
                }
                catch(Exception ex)
                {
                        // Failures outside the inner handlers end here. An authentication failure
                        // starts a sign-in for later calls, and the jobs collected so far are
                        // still returned below.
                        if (ex.Message.Contains("AuthenticationFailed"))
                        {
                            CloudPrintConfigurationService.SignIn(logger);
                        }
                        else
                        {
                            if (logger != null)
                            {
                                logger.Log(LogLevel.Error, "Unhandled error when trying to get next job from queue " + storageMessageQueueName + ". " + ex.Message);
                            }
                        }
                }
            }

            return jobs;
        }

        /// <summary>
        /// The blob URI is the service URI followed by "payload/" and blobName; BlobUriBuilder then
        /// splits it, so "report.pdf" becomes container "payload" and blob "report.pdf". Failures
        /// return an empty array rather than null, and a 403 gets one sign-in and retry.
        /// </summary>
        public static byte[]? GetDocumentFromQueueBlob(string blobName, ILogger? logger = null, bool isRetry = false)
        {
            try
            {
                var serviceClient = GetBlobServiceClient();

                var containerUri = new Uri(serviceClient!.Uri.OriginalString + "payload/" + blobName);
                var uriBuilder = new BlobUriBuilder(containerUri);

                var containerClient = serviceClient.GetBlobContainerClient(uriBuilder.BlobContainerName);
                var blobClient = containerClient.GetBlobClient(uriBuilder.BlobName);

                return blobClient.DownloadContent().Value.Content.ToArray();
            }
            catch (Azure.RequestFailedException ex)
            {
                if (ex.Status == 403 && isRetry == false)
                {
                    // Try sign in and then fetch again
                    var signedIn = CloudPrintConfigurationService.SignIn(logger).Result;
                    if (signedIn)
                    {
                        return GetDocumentFromQueueBlob(blobName, logger, true);
                    }
                }

                if (logger != null)
                {
                    logger.Log(LogLevel.Error, "Failed to download blob. " + ex.Message);
                }
            }
            catch(Exception ex)
            {
                if (logger != null)
                {
                    logger.Log(LogLevel.Error, "Unhandled error when trying to download blob " + blobName + ". " + ex.Message);
                }
            }

            // Reached after any logged failure, including a second 403 or a failed sign-in.
            return Array.Empty<byte>();
        }

        /// <summary>
        /// Deletes the message with the pop receipt stored on the job, so the call works only while
        /// that receipt is still current, before the message is received or updated again. The blob
        /// is deleted afterwards even if the message delete failed.
        /// </summary>
        public static void RemoveJobFromCloudQueue(Job job, ILogger? logger = null)
        {
            var serviceClient = GetQueueServiceClient();

            if (serviceClient == null)
            {
                // Without a connection string, neither the message nor the blob is touched.
                return;
            }

            var queueClient = serviceClient.GetQueueClient(job.MessageQueueName);

            try
            {
                queueClient.DeleteMessage(messageId: job.CloudQueueMessageId, popReceipt: job.CloudQueuePopReceipt);

            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Log(LogLevel.Error, $"Error when trying to delete message {job.CloudQueueMessageId} with Pop-Receipt {job.CloudQueuePopReceipt} from queue {job.MessageQueueName}. {ex.Message}");
                }
            }

            if (job.DocumentName != null)
            {
                try
                {
                    var blobServiceClient = GetBlobServiceClient();

                    // Same payload URI construction as GetDocumentFromQueueBlob, so the blob
                    // removed is the one the job was downloaded from.
                    var containerUri = new Uri(blobServiceClient!.Uri.OriginalString + "payload/" + job.DocumentName);
                    var uriBuilder = new BlobUriBuilder(containerUri);

                    var containerClient = blobServiceClient.GetBlobContainerClient(uriBuilder.BlobContainerName);
                    var blobClient = containerClient.GetBlobClient(uriBuilder.BlobName);

                    // DeleteIfExists does not throw when the blob is already gone, so a repeated
                    // removal only logs other errors.
                    blobClient.DeleteIfExists();
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.Log(LogLevel.Error, "Error when trying to delete blob " + job.DocumentName + ". " + ex.Message);
                    }
                }
            }
        }
    }
}
