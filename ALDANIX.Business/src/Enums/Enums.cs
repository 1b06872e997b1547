namespace ALDANIX.Business.Enums
{
    /// <summary>
    /// Members are numbered by position from 0, so the default is Draft. Inserting or reordering
    /// members changes the number of every member after it.
    /// </summary>
    public enum TestOrderStatus
    {
        Draft, Pending, InTransit, Received, InProcess, ResultsPending, Reported, Completed, Amended, Corrected,
        Canceled, Rejected, Errored, Incomplete, NeedInfo, NotApproved, OnHold, AwaitingRecollect, ReadyForReview,
        WaitingForProviderReview
    }

    public enum NotificationStatus
    {
        Pending, InProgress, Completed, Failed, Open, Closed, Error, Sent, UnSent, Complete, Deleted,
        /// <summary>
        /// PENDING is a second name for the value of Pending, not a separate status.
        /// </summary>
        PENDING = Pending
    }

    public enum NotificationType { Email, WebHook }

    public enum NotificationEvent
    {
        None, OrderReceived, OrderErrored, OrderReceivedInLab, ReportReceived, NewTestOrderSubmitted,
        SummaryOfSubmittedTestOrders, FINAL_REPORT
    }

    /// <summary>
    /// Names are used as written; renaming one changes its text form wherever it is parsed.
    /// </summary>
    public enum NotificationFrequency { Immediatly, Daily }

    public enum UserStatus { NewUser, Active, Approved, IsLockedOut, Retired }

    public enum UserType { Customer, Staff }

    public enum LoginResult
    {
        Success, BadCredentials, UnknownUser, UserLocked, IsNotActive, Expired, Invalid,
        /// <summary>
        /// Successful and Success are one value, so a comparison with either gives the same result.
        /// </summary>
        Successful = Success
    }

    public enum PortalStatus { Active, Inactive, Retired, SQLOnly, Synced }

    public enum InternalPortalStatus { Active, Inactive }

    public enum EpiReviewStatus { None, Approved, Rejected, NotApproved, OnHold, RejectedRecollect, NeedInfo }

    public enum FlaggedForReview { None, Flagged, Check }

    public enum QuestionType { Text, SelectMany, MultiSelect, DateTime }

    public enum TestOrderRecipient { Facility, CollectionFacility, Contact, OrderContact }

    public enum OrderNotification { Approved }

    public enum OrderNotificationRecepient { Custom }

    public enum ChartType { Sector, Pie }
}

namespace ALDANIX.Business.Entity
{
    public enum InternalStatus { Active, Preview }

    public enum FacilityType { LAB, Epi }

    public enum InternalStatusEnum { Active, Completed }
}
