/*
 * Data contracts for a queue list response: a wrapper whose "value" member holds queue entries,
 * each with a queue id and a display name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace CloudPrint.Library.ResponseModels;

[DataContract(Name = "Queues")]
internal class GetQueues
{
    /// <summary>
    /// JsonPropertyName sets the same "value" name for System.Text.Json, which reads its own
    /// attributes and not DataMember.
    /// </summary>
    [DataMember(Name = "value", EmitDefaultValue = false)]
    [JsonPropertyName("value")]
    public List<GetQueue> Queues { get; set; }
}

[DataContract(Name = "Queue")]
internal class GetQueue
{
    [DataMember(Name = "queueId", EmitDefaultValue = false)]
    public Guid QueueId { get; set; }

    [DataMember(Name = "displayName", EmitDefaultValue = false)]
    public string DisplayName { get; set; }
}
