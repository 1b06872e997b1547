/*
 * Holds facility records indexed by name, category, status, sync flag and LimsId, with a sync
 * priority of 300. Before each dump it deletes Epi facilities still in Preview status whose
 * CreationDate is more than a day old, then persists through the base Dump.
 */
using System;
using System.Collections.Generic;
using ALDANIX.Business;
using static ALDANIX.Business.Common;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.Connectors;
using Microsoft.Extensions.DependencyInjection;

namespace ALDANIX.Repository.quaroMex
{
	public class FacilityRepository : Repository<FacilityInfo>
	{
		protected override int PriorityOfSync
		{
			get
			{
				return 300;
			}
		}

		protected override void AfterStartup()
		{
			AddIndex("Name", false, false);
			AddIndex("Category", false, false);
			AddIndex("InternalStatus", false, false);
			AddIndex("DataSynchronized", false, false);
            AddIndex("LimsId", false, false);
        }

		/// <summary>
		/// The cutoff is local time minus 24 hours, so a dump at 10:00 removes previews created
		/// before 10:00 on the previous day. The deletions run before base.Dump is called.
		/// </summary>
		public override void Dump()
		{
			// Remove stale epi previews
			var filters = new List<FieldFilterInfo> {
				new FieldFilterInfo {FieldName = "CreationDate", Operator = FieldFilterOperator.LessThan, Values = new List<object>{DateTime.Now.AddDays(-1)}},
				new FieldFilterInfo {FieldName = "InternalStatus", Operator = FieldFilterOperator.Equals, Values = new List<object> { (int)InternalStatus.Preview }},
				new FieldFilterInfo {FieldName = "InternalType", Operator = FieldFilterOperator.Equals, Values = new List<object> { (int)FacilityType.Epi }}
			};
			// Every filter must match for a record to be removed.
			var records = Lookup(filters);
			foreach (var record in records)
			{
				base.Remove(record.Key);
			}

			base.Dump();
		}
	}
}
