/*
 * Serializable snapshot of one download job: the upgrade and side it belongs to, the remote and
 * local paths, percent done, job state and a message.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [DataContract]
    public class DownloadProgress
    {
        [DataMember]
        public Guid UpgradeId { get; set; }

        [DataMember]
        public ClientServer ClientOrServer { get; set; }

        [DataMember]
        public string RemoteFilePath { get; set; }

        [DataMember]
        public string LocalFilePath { get; set; }

        [DataMember]
        public float PercentComplete { get; set; }

        [DataMember]
        public DownloadJobState State { get; set; }

        [DataMember]
        public string Message { get; set; }
    }
}
