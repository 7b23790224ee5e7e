using System.Collections.Generic;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.Attachments
{
    /// <summary>
    /// The attachment index of one object: its stored files and links. Kept as JSON beside the
    /// object's attachment files.
    /// </summary>
    public class ObjectAttachmentInfo
    {
        public ObjectAttachmentInfo(int id, WcfAttachmentInfoTransferRequest.ObjectTypes objectType)
        {
            Id = id;
            ObjectType = objectType;
        }

        public int Id { get; set; }

        public WcfAttachmentInfoTransferRequest.ObjectTypes ObjectType { get; set; }

        public List<WcfAttachmentFileInfo> Attachments { get; set; } = new List<WcfAttachmentFileInfo>();
    }
}
