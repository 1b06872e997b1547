using System;
using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business
{
    /// <summary>The portal's settings: the login page, who gets which e-mails, and order rules.</summary>
    public class LoginPageInfo
    {
        public string ClientCode { get; set; }
        /// <summary>Where the login page sends the user when single sign-on is on.</summary>
        public string RedirectUrl { get; set; }
        public bool HasPrivacyStatement { get; set; }
        public bool HasTermsConditions { get; set; }
        /// <summary>Whether new records are matched against existing ones on their required fields.</summary>
        public bool ValidateRecordsForDuplication { get; set; }

        public string ClientServiceEmailAddress { get; set; }
        public string UserRequestEmailAddress { get; set; }
        public bool IncludePdfOnRegistration { get; set; }
        public string CommentNotificationEmail { get; set; }
        public string ErroredOrderEmailAddress { get; set; }
        public string CancelOrderEmailAddress { get; set; }
        /// <summary>Form model key to the address told of each new order.</summary>
        public Dictionary<string, string> NewOrderEmails { get; set; }
        /// <summary>Form model key to the address told of each batch submission.</summary>
        public Dictionary<string, string> NewBatchOrderEmails { get; set; }
        public List<NewOrderTestEmail> NewOrderTestsEmails { get; set; }
        public List<OrderNotificationInfo> OrderNotifications { get; set; }
        /// <summary>The recipients users may choose for their notifications, with their labels.</summary>
        public Dictionary<TestOrderRecipient, string> AllowedRecipients { get; set; }
        public bool SendEmailOnEpiApproval { get; set; }
        public bool SendEmailOnEpiApprovalToTheLab { get; set; }

        public bool AutoCancelOrders { get; set; }
        public int AutoCancelOrdersAfterDays { get; set; }
        public string AutoCancelOrdersComment { get; set; }
        /// <summary>Time of day (UTC) of the daily report.</summary>
        public DateTime DailyNotificationPreferredTime { get; set; }
        public DateTime LastDailyNotificationStamp { get; set; }
        public double ShareReportToUserExpireMinutes { get; set; }
    }

    /// <summary>An address told of new orders of a form model that include a test.</summary>
    public class NewOrderTestEmail
    {
        public string ModelKey { get; set; }
        public string Test { get; set; }
        public string Email { get; set; }
    }

    /// <summary>Who is e-mailed when an order of a form model reaches a state.</summary>
    public class OrderNotificationInfo
    {
        public OrderNotification Action { get; set; }
        public string ModelKey { get; set; }
        public OrderNotificationRecepient Recepient { get; set; }
        public string Email { get; set; }
    }
}
