using System;

namespace ALDANIX.Business
{
    /// <summary>A resource of the portal (e.g. the privacy statement), by key.</summary>
    public class ResourceInfo
    {
        public string Key { get; set; }
        public DateTime DateStamp { get; set; }
    }
}
