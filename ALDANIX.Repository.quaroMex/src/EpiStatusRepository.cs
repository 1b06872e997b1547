/*
 * Holds EpiStatusInfo records, reports a sync priority of 300, and adds indexes on StateCode and
 * Name in AfterStartup.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.DataRequest;

namespace ALDANIX.Repository.quaroMex
{
	public class EpiStatusRepository : Repository<EpiStatusInfo>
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
			AddIndex(nameof(EpiStatusInfo.StateCode), false, false);
			AddIndex(nameof(EpiStatusInfo.Name), false, false);
		}
	}
}
