/*
 * Stores PacCodeInfo records through the base Repository, indexed on ProgramArea and Code, with
 * sync priority 100.
 */
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;

namespace ALDANIX.Repository.quaroMex.Environmental
{
	public class PacCodeRepository : Repository<PacCodeInfo>
	{
		protected override void AfterStartup()
		{
			AddIndex("ProgramArea");
			AddIndex("Code");
		}

		protected override int PriorityOfSync => 100;
	}
}
