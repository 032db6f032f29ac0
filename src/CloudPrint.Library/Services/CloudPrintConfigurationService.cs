/*
 * Keeps one client configuration record in the local database and handles sign-in to the cloud
 * service. GetCloudPrintConfiguration reads the record by a fixed id. On first use it creates the
 * record with a fresh client id, and it can also stamp the entry assembly version on it.
 * SaveConnectionToken decodes a base64 token into customer, environment and access-token fields,
 * clears earlier storage keys, and calls SignIn if the token parses. SignIn sends those fields
 * over HTTP to get storage account credentials and stores them, so a valid token must be saved
 * before sign-in can succeed.
 */
using CloudPrint.Library.Database;
using CloudPrint.Library.Models;
using CloudPrint.Library.ResponseModels;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Reflection;
using System.Text;

namespace CloudPrint.Library.Services
{
    /// <summary>
    /// All members are static and each one opens its own DatabaseService, so calls share state only
    /// through the stored configuration record.
    /// </summary>
    public class CloudPrintConfigurationService
    {
        public static CloudPrintConfiguration GetCloudPrintConfiguration(bool updateSchema = false)
        {
            using (var database = new DatabaseService())
            {
                // The id comes from CloudPrintConfiguration itself, so every caller reads and
                // writes the same single record.
                var configurationId = CloudPrintConfiguration.GetCloudPrintConfigurationId();
                var conf = database.Get<CloudPrintConfiguration>(configurationId);

                if (conf == null)
                {
                    // Create and insert
                    InitializeConfiguration();
                    // InitializeConfiguration inserts through its own DatabaseService instance, so
                    // the record is read again here to get the inserted row.
                    conf = database.Get<CloudPrintConfiguration>(configurationId);
                }

                if(updateSchema)
                {
                    // Update client version to be consistent with dlls
                    var clientVersion = "CloudPrint.WindowsClient-" + Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
                    conf.ClientVersion = clientVersion;
                    database.Update(conf);
                }

                return conf;
            }
        }

        /// <summary>
        /// Init database to contain our CloudPrintConfiguration with default values
        /// </summary>
        private static void InitializeConfiguration()
        {
            using (var database = new DatabaseService())
            {
                var clientVersion = "CloudPrint.WindowsClient-" + Assembly.GetEntryAssembly()!.GetName().Version!.ToString();
                // A random client id is made only when the record is first created; later reads
                // keep it, and SignIn sends it as the last segment of the account URL.
                var clientId = Guid.NewGuid().ToString();

                var newConfig = new CloudPrintConfiguration()
                {
                    ClientVersion = clientVersion,
                    ClientId = clientId,
                    IsSignedIn = false
                };

                database.Insert(newConfig);
            }
        }

        /// <summary>
        /// Writes the caller's object back with Upsert in one call; unlike the other methods here,
        /// it does not read the stored record first.
        /// </summary>
        public static void SaveCloudPrintConfiguration(CloudPrintConfiguration configuration)
        {
            using (var database = new DatabaseService())
            {
                database.Upsert(configuration);
            }
        }

        /// <summary>
        /// Save connection token from web/sys tray. If valid, sign in to service.
        /// </summary>
        /// <param name="token"></param>
        /// <returns></returns>
        public static async Task<bool> SaveConnectionToken(string token)
        {
            using (var database = new DatabaseService())
            {
                // Reading through GetCloudPrintConfiguration means a missing record is created
                // before the token is applied.
                var configuration = GetCloudPrintConfiguration();
                configuration.ConnectionToken = token;
                // Validity, sign-in state and storage credentials are reset before parsing, so a
                // token that fails leaves the client signed out with no keys from an earlier
                // account.
                configuration.ConnectionTokenIsValid = false;
                configuration.IsSignedIn = false;
                configuration.StorageAccountKey = "";
                configuration.StorageAccountName = "";

                try
                {
                    // The decoded text holds semicolon-separated parts: version tag, customer
                    // access token, customer id and environment id. For example, "v1;abc;Cust;Env"
                    // gives CustomerId "cust" and EnvironmentId "env".
                    byte[] data = Convert.FromBase64String(token);
                    string decodedToken = Encoding.UTF8.GetString(data);


                    var split = decodedToken.Split(';');
                    // Only the "v1" layout is accepted; any other first part leaves
                    // ConnectionTokenIsValid false without throwing.
                    if(split[0] == "v1")
                    {
                        configuration.CustomerAccessToken = split[1];
                        configuration.CustomerId = split[2].ToLower();
                        configuration.EnvironmentId = split[3].ToLower();
                        configuration.ConnectionTokenIsValid = true;
                    }
                }
                catch (Exception)
                {
                    // Invalid base64 throws a FormatException, and a v1 token with fewer than four
                    // parts throws an IndexOutOfRangeException; both end here as an invalid token.
                    configuration.ConnectionTokenIsValid = false;
                }

                // The reset fields are saved even for an invalid token, so a bad token replaces
                // the earlier one.
                database.Update(configuration);

                if(configuration.ConnectionTokenIsValid)
                {
                    // SignIn reads the configuration back from the database, which is why the
                    // update above has to come first.
                    SignIn();
                }

                // The result tells only whether the token parsed, not whether sign-in succeeded.
                return configuration.ConnectionTokenIsValid;
            }
        }

        /// <summary>
        /// Sign in to cloudservice and save access keys to database
        /// </summary>
        /// <returns></returns>
        public static async Task<bool> SignIn(ILogger? logger = null)
        {
            using (var _database = new DatabaseService())
            {
                // Without a parsed token, no request is sent: the client is marked signed out and
                // false is returned.
                var configuration = GetCloudPrintConfiguration();
                if (configuration.ConnectionTokenIsValid)
                {
                    try
                    {
                        using HttpClient httpClient = new HttpClient();
                        // The access token goes in a Customer-Token header, and the URL is
                        // ApiUrl/accounts/customerId/environmentId/clientId.
                        httpClient.DefaultRequestHeaders.Add("Customer-Token", configuration.CustomerAccessToken);

                        // GetFromJsonAsync throws on a non-success status or unreadable JSON;
                        // those cases reach the catch below, which returns false without changing
                        // the stored record.
                        var accountsResult = await httpClient.GetFromJsonAsync<GetAccount>(configuration.ApiUrl + "/accounts/" + configuration.CustomerId + "/" + configuration.EnvironmentId + "/" + configuration.ClientId);

                        // A null body, such as a JSON null, marks the client signed out and is
                        // saved.
                        if (accountsResult == null)
                        {
                            configuration.IsSignedIn = false;
                            _database.Update(configuration);
                            if (logger != null)
                            {
                                logger.LogWarning("Unable to singin.");
                            }

                            return false;
                        }

                        // The storage credentials, a UTC sign-in time and IsSignedIn are all
                        // written in the one update below.
                        configuration.StorageAccountName = accountsResult.StorageAccountName;
                        configuration.StorageAccountKey = accountsResult.StorageAccountKey;
                        configuration.LastSuccessFullSignIn = DateTime.UtcNow;
                        configuration.IsSignedIn = true;
                        _database.Update(configuration);
                        if (logger != null)
                        {
                            logger.LogInformation("Signed in successfully.");
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        // On any error the stored record is left as it was, so IsSignedIn keeps
                        // its previous value.
                        if (logger != null)
                        {
                            logger.LogError("Error signing in. " + ex.Message);
                        }
                        return false;
                    }
                }
                else
                {
                    configuration.IsSignedIn = false;
                    _database.Update(configuration);
                    return false;
                }
            }
        }
    }
}
