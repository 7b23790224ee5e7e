using System.Collections.Generic;
using System.Runtime.Serialization;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.Attachments
{
    /// <summary>
    /// The attachment index of one object, kept as a JSON file beside its attachments.
    /// </summary>
    [DataContract]
    public class ObjectAttachmentInfo
    {
        public ObjectAttachmentInfo(int id, WcfAttachmentInfoTransferRequest.ObjectTypes objectType)
        {
            Id = id;
            ObjectType = objectType;
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public WcfAttachmentInfoTransferRequest.ObjectTypes ObjectType { get; set; }
        [DataMember] public List<WcfAttachmentFileInfo> Attachments { get; set; } = new List<WcfAttachmentFileInfo>();
    }
}
