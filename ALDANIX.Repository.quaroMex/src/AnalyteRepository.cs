/*
 * Holds AnalyteInfo records, reports a sync priority of 200, and adds indexes on Name and Result
 * once startup finishes.
 */
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;

namespace ALDANIX.Repository.quaroMex
{
    public class AnalyteRepository : Repository<AnalyteInfo>
    {
        protected override int PriorityOfSync { get { return 200; } }
        protected override void AfterStartup()
        {
            AddIndex("Name", false, false);
            AddIndex("Result", false, false);
        }
    }
}
