using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Names a file the service keeps: its type, the index within the type (a drawer, pocket,
    /// session, employee or object id), the owning device and the file name.
    /// </summary>
    [Serializable]
    [DataContract]
    [KnownType(typeof(WcfAttachmentInfoTransferRequest))]
    [KnownType(typeof(WcfAttachmentPullRequest))]
    [KnownType(typeof(WcfAttachmentPushRequest))]
    public class WcfFileTransferRequest
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public FileTypes Type { get; set; }
        [DataMember] public int TypeIndex { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public long TimeStampTicks { get; set; }
        /// <summary>
        /// The time range of a log request.
        /// </summary>
        [DataMember] public DateTime StartTime { get; set; }
        [DataMember] public DateTime EndTime { get; set; }

        /// <summary>
        /// Throws ArgumentException unless the request names a known file type and its file name
        /// and serial number, which become parts of a path, are plain names.
        /// </summary>
        public void Validate()
        {
            if (!Enum.IsDefined(typeof(FileTypes), Type))
                throw new ArgumentException($"Unknown file type {Type}", nameof(Type));
            ValidatePathPart(FileName, nameof(FileName));
            ValidatePathPart(SerialNumber, nameof(SerialNumber));
            if (StartTime > EndTime)
                throw new ArgumentException($"Start time {StartTime:o} is after end time {EndTime:o}", nameof(StartTime));
        }

        private static void ValidatePathPart(string value, string name)
        {
            if (value == null)
                return;
            if (value.Trim().Length == 0 || value.Trim('.').Length == 0
                || value.IndexOfAny(Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':' }).ToArray()) >= 0)
            {
                throw new ArgumentException($"'{value}' is not a valid file name part", name);
            }
        }

        public virtual string LogInfo() =>
            $"{GetType().Name} Type={Type} TypeIndex={TypeIndex} FileName={FileName} SerialNumber={SerialNumber} ID={ID} TimeStamp={TimeStampTicks}";
    }

    /// <summary>
    /// Locates the attachment index of an object (no file name) or one of its attachment files,
    /// in the store or in its recycle bin. TypeIndex holds the object's id.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfAttachmentInfoTransferRequest : WcfFileTransferRequest
    {
        /// <summary>
        /// The kinds of object attachments are kept for; stored by number in the index files.
        /// </summary>
        public enum ObjectTypes
        {
            LocationObjectType = 0,
            ToolObjectType = 1,
            AssetObjectType = 2,
            EmployeeObjectType = 3,
            TransactionObjectType = 4,
        }

        protected WcfAttachmentInfoTransferRequest(FileTypes type)
        {
            Type = type;
        }

        public WcfAttachmentInfoTransferRequest(ObjectTypes objectType, int attachmentId, string fileName = null, bool recycleBin = false)
            : this(FileTypes.kAttachmentZip)
        {
            ObjectType = objectType;
            TypeIndex = attachmentId;
            FileName = fileName;
            RecycleBin = recycleBin;
        }

        [DataMember] public ObjectTypes ObjectType { get; set; }
        [DataMember] public bool RecycleBin { get; set; }

        public override string LogInfo() => $"{base.LogInfo()} ObjectType={ObjectType} RecycleBin={RecycleBin}";
    }

    /// <summary>
    /// Asks for attachment AttachmentId (stored as FileName) of the object TypeIndex.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfAttachmentPullRequest : WcfAttachmentInfoTransferRequest
    {
        public WcfAttachmentPullRequest() : base(FileTypes.kAttachmentZip)
        {
        }

        [DataMember] public int AttachmentId { get; set; }

        public override string LogInfo() => $"{base.LogInfo()} AttachmentId={AttachmentId}";
    }

    /// <summary>
    /// Uploads FileName as a new attachment of the object TypeIndex.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfAttachmentPushRequest : WcfAttachmentInfoTransferRequest
    {
        public WcfAttachmentPushRequest() : base(FileTypes.AttachmentPush)
        {
        }

        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int UploadedByEmployeeId { get; set; }

        public override string LogInfo() => $"{base.LogInfo()} DisplayName={DisplayName} UploadedBy={UploadedByEmployeeId}";
    }

    /// <summary>
    /// One entry of an object's attachment index: a stored file (FileName) or a link (FileLink).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfAttachmentFileInfo
    {
        public WcfAttachmentFileInfo()
        {
        }

        /// <summary>
        /// An entry for a stored file; dateUploaded defaults to now.
        /// </summary>
        public WcfAttachmentFileInfo(int id, string displayName, string description, int uploadedByEmployeeId, FileInfo fileInfo, DateTime? dateUploaded)
        {
            Id = id;
            DisplayName = displayName;
            Description = description;
            UploadedByEmployeeId = uploadedByEmployeeId;
            FileName = fileInfo.Name;
            DateUploaded = dateUploaded ?? DateTime.UtcNow;
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public string DisplayName { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public int UploadedByEmployeeId { get; set; }
        [DataMember] public string FileName { get; set; }
        [DataMember] public Uri FileLink { get; set; }
        [DataMember] public DateTime DateUploaded { get; set; }
    }
}
