/*
 * Stores JobInfo records in LiteDB, indexed on Name and FacilityKey, and queues report
 * notifications after saves. BeforeAddOrUpdate gives a private job without a password a generated
 * one. AfterAddOrUpdate then calls SetNotification, which picks one non-old report and notifies
 * every enabled ReportReceived preference, logging any failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Extensions.DependencyInjection;

using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Notifications;

namespace ALDANIX.Repository.quaroMex.Environmental
{
	public class JobRepository : LiteDBRepository<JobInfo>
	{
		protected override void AfterStartup()
		{
			AddIndex("Name", true, false);
			AddIndex("FacilityKey");
		}

		private NotificationsManager Notifications => Services.GetService<NotificationsManager>();
		private ReportRepository ReportsRepo => Services.GetRequiredService<ReportRepository>();

		protected override void BeforeAddOrUpdate(JobInfo item, UserInfo user, out bool cancel)
		{
			cancel = false;

			// Only a private job with a null or empty password gets a random one; an existing
			// password is kept.
			if (item.IsPrivate && string.IsNullOrEmpty(item.Password))
			{
				item.IsPrivate = true;
				item.Password = Business.Common.GenerateRandomPassword();
			}
		}

		protected override void AfterAddOrUpdate(JobInfo item, UserInfo user, out bool canJournalize)
		{
			canJournalize = true;

			try
			{
				// Exceptions are logged and swallowed, so canJournalize stays true and the save is
				// journalized even when notifying fails.
				SetNotification(item);
			}
			catch (Exception ex)
			{
				Logger.LogError(ex.ToString());
			}
		}

		protected override int PriorityOfSync => 300;

		DateTime UpdateStamp = DateTime.MinValue;

		/// <summary>
		/// ReportReceived is the only event yielded, the same event SetNotification filters
		/// preferences on.
		/// </summary>
		public override IEnumerable<NotificationEventInfo> GetEvents()
		{
			yield return new NotificationEventInfo
			{
				Event = NotificationEvent.ReportReceived
			};
		}

		public void SetNotification(JobInfo job)
		{
			if (!job.HasReports)
			{
				return;
			}

			bool hasNonOldReport = false;
			ReportInfo latestNonOldReport = null;
			// The report kept is the last non-old one in job.Reports enumeration order: reports A
			// (new), B (old), C (new) yield C.
			foreach (var kvp in job.Reports)
			{
				var report = ReportsRepo.Find(kvp.Value);
				if (!report.IsOld)
				{
					hasNonOldReport = true;
					latestNonOldReport = report;
				}
			}

			if (!hasNonOldReport)
			{
				return;
			}
			
			var lookupItems = Entities.Lookup("NotificationPreference", filters: new List<FieldFilterInfo> {
																									new FieldFilterInfo
																									{
																										FieldName = "Event",
																										Operator = FilterOperator.Equal,
																										Values = new List<object> { NotificationEvent.ReportReceived }
																									},
																									new FieldFilterInfo
																									{
																										FieldName = "Enabled",
																										Operator = FilterOperator.Equal,
																										Values = new List<object> { true }
																									}
																							  });
			// Sends one notification per matching preference, each carrying the job key and the
			// chosen report key.
			foreach (var pref in lookupItems.Select(t => (NotificationPreferenceInfo)t))
			{
				Notifications.AddNotification(
					new Dictionary<string, string>
					{
						{ "job", job.Key },
						{ "report", latestNonOldReport.Key }
					},
					pref);
			}
		}
	}
}
