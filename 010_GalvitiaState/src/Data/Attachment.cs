using System;

namespace Galvitia.State.Data
{
    /// <summary>
    /// Attachment metadata. SizeInBytes is an int, so the size is limited to int.MaxValue.
    /// </summary>
    public class Attachment
    {
        public string Id { get; set; }
        public string ContentType { get; set; }
        public string Filename { get; set; }
        public int SizeInBytes { get; set; }
        public DateTimeOffset LastModifiedTime { get; set; }
        /// <summary>
        /// (Optional) Path to save the attachment locally.
        /// </summary>
        public string LocalCachePath { get; set; }
    }
}
