/*
 * Data contract for an account response holding a storage account name and key; members still at
 * their default value are left out when serialized.
 */
using System.Runtime.Serialization;

namespace CloudPrint.Library.ResponseModels;

[DataContract(Name = "Account")]
internal class GetAccount
{
    [DataMember(Name = "storageAccountName", EmitDefaultValue = false)]
    public string StorageAccountName { get; set; }

    [DataMember(Name = "storageAccountKey", EmitDefaultValue = false)]
    public string StorageAccountKey { get; set; }
}
