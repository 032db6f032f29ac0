/*
 * Holds the single stored configuration record with sign-in state, identifiers and storage
 * credentials. Secrets are stored only as DPAPI ciphertext in the *Encrypted properties, which
 * Serialize writes. The plaintext properties are [Ignore] views that encrypt on set and decrypt on
 * get. ApiUrl and ConnectionString are computed and also not stored.
 */
using CloudPrint.Library.Database;
using CloudPrint.Library.Helpers;

namespace CloudPrint.Library.Models
{
    public class CloudPrintConfiguration : IData
    {
        /// <summary>
        /// The getter always returns the fixed Id and the setter discards values, so every save and
        /// load targets the same file and there is only ever one record.
        /// </summary>
        public Guid Id { get => GetCloudPrintConfigurationId(); set { } }

        [Ignore]
        public static Guid GetCloudPrintConfigurationId()
        {
            return new Guid("00000000-0000-0000-0000-000000000001");
        }

        [Ignore]
        public string ConnectionToken 
        {
            get
            {
                // Never yields null: an unset value reads as empty, and empty ciphertext decrypts
                // to empty because Decrypt passes empty strings through.
                if (_connectionTokenEncrypted == null) return "";
                return _connectionTokenEncrypted.Decrypt();
            }
            set
            {
                // Assigning an empty string stores it as is, because Encrypt returns it unchanged.
                ConnectionTokenEncrypted = value.Encrypt();
            }
        }

        [Ignore]
        private string? _connectionTokenEncrypted { get; set; }
        public string ConnectionTokenEncrypted
        {
            get
            {
                // Null is reported as an empty string, so the saved JSON holds "" rather than null
                // for an unset secret.
                if (_connectionTokenEncrypted == null) return "";
                return _connectionTokenEncrypted;
            }
            set
            {
                _connectionTokenEncrypted = value;
            }
        }
        public bool ConnectionTokenIsValid { get; set; }
        public string? CustomerId { get; set; }
        public string? EnvironmentId { get; set; }
        public string? ClientId { get; set; }
        public string? ClientVersion { get; set; }

        [Ignore]
        public string? CustomerAccessToken
        {
            get
            {
                if (_customerAccessTokenEncrypted == null) return "";
                return _customerAccessTokenEncrypted.Decrypt();
            }
            set
            {
                CustomerAccessTokenEncrypted = value.Encrypt();
            }
        }

        [Ignore]
        private string? _customerAccessTokenEncrypted { get; set; }
        public string? CustomerAccessTokenEncrypted
        {
            get
            {
                if (_customerAccessTokenEncrypted == null) return "";
                return _customerAccessTokenEncrypted;
            }
            set
            {
                _customerAccessTokenEncrypted = value;
            }
        }

        [Ignore]
        public string? StorageAccountName
        {
            get
            {
                if (_storageAccountNameEncrypted == null) return "";
                return _storageAccountNameEncrypted.Decrypt();
            }
            set
            {
                StorageAccountNameEncrypted = value.Encrypt();
            }
        }

        [Ignore]
        private string? _storageAccountNameEncrypted { get; set; }
        public string? StorageAccountNameEncrypted
        {
            get
            {
                if (_storageAccountNameEncrypted == null) return "";
                return _storageAccountNameEncrypted;
            }
            set
            {
                _storageAccountNameEncrypted = value;
            }
        }

        [Ignore]
        public string? StorageAccountKey
        {
            get
            {
                if (_storageAccountKeyEncrypted == null) return "";
                return _storageAccountKeyEncrypted.Decrypt();
            }
            set
            {

                StorageAccountKeyEncrypted = value.Encrypt();
            }
        }

        [Ignore]
        private string? _storageAccountKeyEncrypted { get; set; }
        public string? StorageAccountKeyEncrypted
        {
            get
            {
                if (_storageAccountKeyEncrypted == null) return "";
                return _storageAccountKeyEncrypted;
            }
            set
            {
                _storageAccountKeyEncrypted = value;
            }
        }
        public DateTime LastSuccessFullSignIn { get; set; }
        public bool IsSignedIn { get; set; }

        [Ignore]
        public string ApiUrl { get { return Environment.GetEnvironmentVariable("CLOUDPRINT_API_URL") ?? "https://api.printqueue.example/v1"; } }

        [Ignore]
        public string? ConnectionString
        {
            get
            {
                // Each check calls the decrypting getters again, so one read of this property runs
                // up to six DPAPI decryptions, three for the name and three for the key.
                if (StorageAccountName != null && StorageAccountName != "" && StorageAccountKey != null && StorageAccountKey != "")
                {
                    // Azure Storage connection-string form with the decrypted key in plain text;
                    // the property is [Ignore], so it never reaches the file.
                    return $"DefaultEndpointsProtocol=https;AccountName={StorageAccountName};AccountKey={StorageAccountKey}";
                }
                return "";
            }
        }

        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }

    }
}
