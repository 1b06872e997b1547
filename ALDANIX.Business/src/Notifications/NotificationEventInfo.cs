using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Notifications
{
    /// <summary>An event a repository can notify users of.</summary>
    public class NotificationEventInfo
    {
        public NotificationEvent Event { get; set; }
        public bool AdminOnly { get; set; }
    }
}
