/*
 * Stores contacts indexed by facility, contact type and full name. Saves clear earlier validation
 * errors and are never cancelled. On Dump, completed contacts created at least a day ago are
 * removed before the base dump runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class ContactRepository : Repository<ContactInfo>
	{
		private const string DateOnlyFormateString = "MM/dd/yyyy";

		protected override void AfterStartup()
		{
			AddIndex(nameof(ContactInfo.FacilityKey));
			AddIndex(nameof(ContactInfo.ContactType));
			AddIndex(nameof(ContactInfo.FullName));
		}

		private ReportRepository Reports => Services.GetRequiredService<ReportRepository>();
		private IUserRepository Users => Services.GetRequiredService<IUserRepository>();
		private LoginPageRepository LoginPageRepo => Services.GetRequiredService<LoginPageRepository>();

		protected override int PriorityOfSync => 990;
		DateTime UpdateStamp = DateTime.MinValue;

		protected override void BeforeAddOrUpdate(ContactInfo item, UserInfo user, out bool cancel)
			=> Repo_BeforeAddOrUpdate(item, user, out cancel);
		protected override void AfterAddOrUpdate(ContactInfo item, UserInfo user, out bool canJournalize)
		{
			Repo_AfterAddOrUpdate(item, user);
			// The after-save hook does nothing, so every contact save is journalized.
			canJournalize = true;
		}

		public override void Dump()
		{
			// The two filters passed to Lookup are a creation date at or before now minus one day,
			// in local time, and internal status Completed; e.g. at noon today, a completed
			// contact created at or before noon yesterday matches both.
			var records = Lookup(new List<FieldFilterInfo> {
				new FieldFilterInfo()
				{
					FieldName = nameof(ContactInfo.CreationDate),
					Operator = WhereSearchCriteria.LessThenEqual,
					Values = new List<object> { DateTime.Now.AddDays(-1) }
				},
				new FieldFilterInfo()
				{
					FieldName = nameof(ContactInfo.InternalStatus),
					Operator = WhereSearchCriteria.Equals,
					Values = new List<object> {(int)InternalStatusEnum.Completed}
				}
			});

			foreach (var item in records)
			{
				Remove(item.Key);
			}
			base.Dump();
		}

		private void Repo_BeforeAddOrUpdate(ContactInfo item, UserInfo user, out bool cancel)
		{
			// ValidateRecord records no errors (it only takes the key of a matching record), so
			// the reset below clears what an earlier save left.
			ValidateRecord(item);
			cancel = false;
			item.HasErrors = false;
			// Errors is created when null so later code can add to it; HasErrors and the list
			// start empty on every save.
			if (item.Errors == null)
				item.Errors = new List<string>();
			item.Errors.Clear();
		}

		private void Repo_AfterAddOrUpdate(ContactInfo item, UserInfo user)
		{
		}
	}
}
