using System.Runtime.Serialization;

namespace CacheServerShared
{
    /// <summary>
    /// Only the two DataMember arrays are serialized, and either may arrive null when omitted.
    /// </summary>
    [DataContract]
    public class BulkRequest
    {
        [DataMember]
        public string[] Requests { get; set; }
        [DataMember]
        public string[] Submissions { get; set; }
    }
}
