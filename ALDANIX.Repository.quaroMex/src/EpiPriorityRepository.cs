/*
 * Holds EpiPriorityInfo records in the generic repository, reports a sync priority of 200, and
 * indexes StateCode and Name in AfterStartup.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class EpiPriorityRepository : Repository<EpiPriorityInfo>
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
            AddIndex(nameof(EpiPriorityInfo.StateCode), false, false);
            AddIndex(nameof(EpiPriorityInfo.Name), false, false);
		}
	}
}
