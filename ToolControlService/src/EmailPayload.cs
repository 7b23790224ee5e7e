using System.Net.Mail;

namespace ToolControlService
{
    /// <summary>
    /// Queued email data. EmailAddresses entries may each contain several addresses separated by
    /// ';'.
    /// </summary>
    public class EmailPayload
    {
        public string     Subject;
        public string     Body;
        public string[]   EmailAddresses;
        public Attachment Attachment;

        public string AttachmentPath;       // File path used for attached file
        public bool   DeleteAttachment;     // Avoid deleting attached files that aren't generated for email support
        public bool   AttachmentIsInline;   // Files are prepackaged to be attached within the BODY of the email
    }
}
