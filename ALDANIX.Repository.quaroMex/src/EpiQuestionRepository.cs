/*
 * Holds EpiQuestionInfo records, reports a sync priority of 300, and indexes StateCode.
 */
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
	public class EpiQuestionRepository : Repository<EpiQuestionInfo>
	{
		protected override void AfterStartup()
		{
			AddIndex(nameof(EpiQuestionInfo.StateCode), false, false);
		}

		protected override int PriorityOfSync
		{
			get
			{
				return 300;
			}
		}
	}
}
