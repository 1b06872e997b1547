/*
 * Creates notification records from a user's preference and later delivers the ones that are due.
 * AddNotification copies type, event, frequency and a computed send time from the preference,
 * drops the request for unknown or inactive users, stores the record through the entity manager
 * and writes an audit trail entry; any error is logged rather than thrown. SendNotifications
 * selects pending records whose send time has passed, marks the whole batch InProgress first, then
 * delivers each through a named repository method or by e-mail and saves its final status with
 * another audit entry. FillNotificationsSettings fills the choice lists of a user profile
 * response.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static ALDANIX.Business.Common;
using ALDANIX.Business.DataRequest;

namespace ALDANIX.Repository.quaroMex
{
    public class NotificationsManager
    {
        private Business.Settings.CoreSettings AldanixSettings { get; }
        private IServiceProvider Services { get; }
        private EntityManager Manager { get; }
        private Business.Interfaces.IUserRepository UsersRepo { get; }
        private LoginPageRepository LoginPageRepo { get; }
        private ReportRepository ReportsRepo { get; }
        private ExtensionService Extensions { get; }

        public NotificationsManager(Business.Settings.CoreSettings settings,  IServiceProvider services)
        {
            Services = services;
            // GetService returns null when EntityManager is not registered, whereas the
            // GetRequiredService calls below throw.
            Manager = services.GetService<EntityManager>();
            AldanixSettings = settings;
            UsersRepo = Services.GetRequiredService<Business.Interfaces.IUserRepository>();
            LoginPageRepo = Services.GetRequiredService<LoginPageRepository>();
            ReportsRepo = Services.GetRequiredService<ReportRepository>();
            Extensions = Services.GetRequiredService<ExtensionService>();
        }

        public void AddNotification(Dictionary<string, string> attachedToEntities, NotificationPreferenceInfo setting, string template = null, string repo = null, string method = null, string subjectKey = null, string facilityName = null)
        {
            try
            {
                var notification = new NotificationInfo
                {
                    AttachedToEntities = attachedToEntities,
                    Template = template,
                    NotificationPreferenceKey = setting?.Key,
                    SendRepo = repo,
                    SendMethod = method,
                    FacilityName = facilityName,
                    SubjectKey = subjectKey
                };
                // With no preference, the record keeps whatever a new NotificationInfo holds for
                // type, event, frequency, send time and recipient.
                if (setting != null)
                {
                    notification.Type = setting.Type;
                    notification.Event = setting.Event;
                    notification.Frequency = setting.Frequency;
                    notification.TimeToSend = WhenToSend(setting);

                    // A preferred time is only kept for non-immediate frequencies.
                    if (notification.Frequency != NotificationFrequency.Immediatly)
                    {
                        notification.PreferedTime = setting.PreferedTime;
                    }
                    var user = UsersRepo.Find(setting.UserKey);
                    // Returning here stores nothing and writes no audit entry, so the request is
                    // silently dropped.
                    if (user == null) return;
                    if (user.Status != UserStatus.Active) return;
                    notification.UserName = user.UserName;
                    notification.SendTo = user.EmailAddress;
                }
                // The audit entry serializes the object returned by AddOrUpdate, not the one built
                // above.
                var added = Manager.AddOrUpdate("Notification", notification);
                //JOURNALIZE
                Manager.AddOrUpdate("AuditTrail", new AuditTrailInfo
                {
                    Action = "Notification Added",
                    Data = FileCache.Serialize(added),
                });
            }
            catch (Exception ex)
            {
                // The exception is not rethrown; callers only see a log entry carrying every
                // argument.
                var message = $"An error occured trying to add a notification.\nStack: NotificationManager.AddNotification \nError: {ex.ToString()}";
                var request = new Dictionary<string, object>();
                request.Add("attachedToEntities", attachedToEntities);
                request.Add("setting", setting);
                request.Add("template", template);
                request.Add("repo", repo);
                request.Add("method", method);
                request.Add("subjectKey", subjectKey);
                request.Add("facilityName", facilityName);

                Logger.LogError(message, request);
            }
        }

        public void SendNotifications(int limit = 0)
        {
            // Both filters apply: Status must equal Pending and TimeToSend must be at or before
            // the current UTC time.
            var lookup = Manager.Lookup("Notification", new List<FieldFilterInfo>
                {
                   new FieldFilterInfo { FieldName = "Status", Operator = FieldFilterOperator.Equals, Values = new List<object> { NotificationStatus.Pending } },
                   new FieldFilterInfo { FieldName = "TimeToSend", Operator = FieldFilterOperator.LessThanEqual, Values = new List<object> { DateTime.UtcNow } }
                });
            var toSend = lookup.Select(t => (NotificationInfo)t).ToList();
            // A limit of 0 means no cap; with 10 due records and limit 3, only the first 3 in
            // lookup order are processed.
            if (limit != 0)
            {
                toSend = new List<NotificationInfo>(toSend.Take(Math.Min(toSend.Count(), limit)));
            }

            // Every record in the batch is saved as InProgress before any is sent, so a later
            // lookup for Pending no longer returns them while this loop runs.
            foreach(var notification in toSend)
            {
                notification.Status = NotificationStatus.InProgress;
                Manager.AddOrUpdate("Notification", notification);
            }

            foreach (var notification in toSend)
            {
                // A notification that throws, such as on a refused e-mail, is marked Failed and the
                // rest of the batch is still sent.
                try
                {
                    if (!string.IsNullOrEmpty(notification.SendMethod))
                    {
                        // A named send method takes over completely: Type is ignored and the
                        // notification is passed as the only argument.
                        Manager.RunMethod(notification.SendRepo, notification.SendMethod, new List<object> { notification });
                    }
                    else
                    {
                        switch (notification.Type)
                        {
                            case NotificationType.Email:
                                var parameters = new JObject();
                                // The preference is read again at send time; if it has been
                                // deleted the record is marked Failed and nothing is sent.
                                var setting = (NotificationPreferenceInfo)Manager.Get("NotificationPreference", notification.NotificationPreferenceKey);
                                if (setting == null)
                                {
                                    notification.Status = NotificationStatus.Failed;
                                    break;
                                }
                                // With no user key, parameters start empty and SendTo keeps the
                                // address set when the record was created.
                                if (!string.IsNullOrEmpty(setting.UserKey))
                                {
                                    var user = UsersRepo.Find(setting.UserKey);
                                    if (user == null)
                                    {
                                        notification.Status = NotificationStatus.Failed;
                                        break;
                                    }
                                    // User properties become template parameters; an attached
                                    // entity key that equals a user property name makes
                                    // JObject.Add throw, which the catch turns into Failed.
                                    parameters = JObject.FromObject(user);
                                    notification.SendTo = user.EmailAddress;
                                }

                                foreach (var entityKey in notification.AttachedToEntities)
                                {
                                    var entity = Manager.Get(entityKey.Key, entityKey.Value);
                                    if (entity == null)
                                    {
                                        notification.Status = NotificationStatus.Failed;
                                        // This break only leaves the entity loop; the check below
                                        // then leaves the switch, so nothing is sent.
                                        break;
                                    }
                                    parameters.Add(entityKey.Key, JObject.FromObject(entity));
                                }
                                if (notification.Status == NotificationStatus.Failed)
                                    break;

                                // Without a template, the name comes from the client code, for
                                // example "NotificationEmail.ABC.txt" for client code ABC.
                                var request = new ALDANIX.Business.Request.EmailSendRequest
                                {
                                    Template = notification.Template ?? $"NotificationEmail.{AldanixSettings.ClientCode}.txt",
                                    ToEmail = notification.SendTo,
                                    ToFull = notification.SendTo,
                                    Parameters = parameters.ToObject<Dictionary<string, object>>()
                                };
                                // Sent synchronously with a token that is never cancelled; a send
                                // error reaches the catch and marks the record Failed.
                                Extensions.SendEmail(request, new CancellationToken()).GetAwaiter().GetResult();

                                break;
                            // Nothing is sent for WebHook, yet the status stays InProgress and so
                            // is saved as Completed below.
                            case NotificationType.WebHook:
                                break;
                        }

                    }
                }
                catch (Exception)
                {
                    notification.Status = NotificationStatus.Failed;
                }
                // Only records still InProgress become Completed; Failed stays Failed, as does any
                // other status a send method set.
                if (notification.Status == NotificationStatus.InProgress)
                    notification.Status = NotificationStatus.Completed;
                Manager.AddOrUpdate("Notification", notification);

                //JOURNALIZE
                Manager.AddOrUpdate("AuditTrail", new AuditTrailInfo
                {
                    Action = "Notification Processed",
                    Data = FileCache.Serialize(notification),
                });
            }

        }
        
        public void FillNotificationsSettings(UserInfo user, UserProfileResponse request)
        {
            if (request.NotificationSettings == null)
            {
                // The default holds one preference with Event None.
                request.NotificationSettings = DefaultNotificationSettings();
            }

            // Only the first two frequency values and the first type value returned by EnumHelper
            // are offered.
            request.NotificationFrequencies = EnumHelper<NotificationFrequency>.GetSourceValues(NotificationFrequency.Immediatly).Take(2).ToList();
            request.NotificationTypes = EnumHelper<NotificationType>.GetSourceValues(NotificationType.Email).Take(1).ToList();
            request.NotificationEvents = new List<KeyValuePair<string, object>>();
            // Admin-only events are listed only for admin users, and each event appears once even
            // if several repositories report it.
            foreach (var item in Manager.GetRepoEvents())
            {

                if (item.AdminOnly)
                {
                    if (user.IsAdmin)
                    {
                        if (!request.NotificationEvents.Any(e => (NotificationEvent)e.Value == item.Event))
                        {
                            request.NotificationEvents.Add(new KeyValuePair<string, object>(EnumHelper<NotificationEvent>.GetDisplayValue(item.Event), item.Event));
                        }
                    }
                }
                else
                {
                    if (!request.NotificationEvents.Any(e => (NotificationEvent)e.Value == item.Event))
                    {
                        request.NotificationEvents.Add(new KeyValuePair<string, object>(EnumHelper<NotificationEvent>.GetDisplayValue(item.Event), item.Event));
                    }
                }
            }
            var lp = LoginPageRepo.Get();
            if (lp != null)
            {
                // Each pair is flipped: the dictionary value becomes Key and the recipient enum
                // becomes Text; a null dictionary gives an empty list.
                request.Recipients = (lp.AllowedRecipients ?? new Dictionary<TestOrderRecipient, string>()).Select(k => new { Key = k.Value, Text = k.Key }).ToList<object>();
            }
        }

        private NotificationSettings DefaultNotificationSettings()
        {
            return new NotificationSettings
            {
                Notifications = new List<NotificationPreferenceInfo> {
                     new NotificationPreferenceInfo { Event = NotificationEvent.None }
                }
            };
        }

        /// <summary>
        /// Daily sends at the next PreferedTime, as a UTC time of day: today if that time has not
        /// passed yet, otherwise tomorrow. Other frequencies send now.
        /// </summary>
        private DateTime WhenToSend(NotificationPreferenceInfo setting)
        {
            DateTime timeToSend = DateTime.UtcNow;
            switch (setting.Frequency)
            {
                case NotificationFrequency.Immediatly:
                    break;
                case NotificationFrequency.Daily:
                    // With a preferred time of 09:00, a call at 08:00 gives today 09:00, a call at
                    // 14:30 gives tomorrow 09:00, and a call at exactly 09:00 gives today, meaning
                    // now; the date part of PreferedTime is ignored.
                    if (DateTime.UtcNow.TimeOfDay <= setting.PreferedTime.TimeOfDay)
                    {
                        timeToSend = DateTime.UtcNow.Date.Add(setting.PreferedTime.TimeOfDay);
                    }
                    else
                    {
                        timeToSend = DateTime.UtcNow.Date.AddDays(1).Add(setting.PreferedTime.TimeOfDay);
                    }
                    break;
            }
            return timeToSend;
        }
    }
}
