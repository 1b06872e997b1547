/*
 * Stores LocationInfo records in LiteDB, indexed on Name and Description at startup, with sync
 * priority 300.
 */
using System;

using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;

namespace ALDANIX.Repository.quaroMex.Environmental
{
	public class LocationRepository : LiteDBRepository<LocationInfo>
	{
		protected override void AfterStartup()
		{
			AddIndex("Name", true, false);
			AddIndex("Description");
		}

		protected override int PriorityOfSync => 300;

		readonly DateTime UpdateStamp = DateTime.MinValue;
	}
}
