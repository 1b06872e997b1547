/*
 * Holds EpiStateInfo records, reports a sync priority of 200, and adds indexes on Code and Name in
 * AfterStartup.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
	public class EpiStateRepository : Repository<EpiStateInfo>
	{

		protected override int PriorityOfSync
		{
			get
			{
				return 200;
			}
		}

		protected override void AfterStartup()
		{
            AddIndex(nameof(EpiStateInfo.Code), false, false);
            AddIndex(nameof(EpiStateInfo.Name), false, false);
		}
	}
}
