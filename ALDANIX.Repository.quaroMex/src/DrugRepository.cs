/*
 * Repository of DrugInfo records that reports a sync priority of 200 and adds Name and Category
 * indexes in its AfterStartup hook.
 */
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    public class DrugRepository : Repository<DrugInfo>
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
            AddIndex("Name");
            AddIndex("Category");
        }
    }
}
