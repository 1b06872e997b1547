namespace ALDANIX.Business.Entity
{
    /// <summary>A comment on a record.</summary>
    public class CommentInfo : EntityRecord
    {
        public string AttachedToEntity { get; set; }
        public string AttachedToKey { get; set; }
        public string Comment { get; set; }
    }
}
