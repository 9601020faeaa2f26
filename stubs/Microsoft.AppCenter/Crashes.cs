// Stand-in for Microsoft.AppCenter.Crashes (Crashes, ErrorAttachmentLog, ErrorReport): errors and their attachments are written to the log.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Microsoft.AppCenter.Crashes
{
    public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

    public class ErrorReport
    {
    }

    public class ErrorAttachmentLog
    {
        public byte[] Data { get; private set; }

        public string FileName { get; private set; }

        public string ContentType { get; private set; }

        public static ErrorAttachmentLog AttachmentWithBinary(byte[] data, string fileName, string contentType)
        {
            return new ErrorAttachmentLog { Data = data, FileName = fileName, ContentType = contentType };
        }

        public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
        {
            return AttachmentWithBinary(Encoding.UTF8.GetBytes(text ?? string.Empty), fileName, "text/plain");
        }
    }

    public static class Crashes
    {
        /// <summary>
        /// The callback is only stored, since nothing in this stub calls it, whereas App Center
        /// calls it to attach files to a crash report it sends.
        /// </summary>
        public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null, params ErrorAttachmentLog[] attachments)
        {
            var values = properties == null ? string.Empty : string.Join(", ", properties.Select(p => $"{p.Key}={p.Value}"));
            Trace.WriteLine($"[AppCenter] Error {exception?.GetType().Name}: {exception?.Message} {values}");
            foreach (var attachment in attachments ?? new ErrorAttachmentLog[0])
            {
                Trace.WriteLine($"[AppCenter]   attachment {attachment.FileName} ({attachment.ContentType}, {attachment.Data?.Length ?? 0} bytes)");
            }
        }
    }
}
