namespace ALDANIX.Business.Entity
{
    /// <summary>A file attached to a record; its bytes are stored apart at StorageLocation.</summary>
    public class AttachmentInfo : EntityRecord
    {
        public string AttachedToEntity { get; set; }
        public string AttachedToKey { get; set; }
        public string FileName { get; set; }
        /// <summary>The file's bytes while it is being stored; not kept in the record.</summary>
        public byte[] AttachmentFileBytes { get; set; }
        /// <summary>Where the stored file is, relative to the cache folder.</summary>
        public string StorageLocation { get; set; }
    }
}
