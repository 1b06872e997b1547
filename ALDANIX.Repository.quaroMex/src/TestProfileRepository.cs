/*
 * Stores TestProfileInfo records: after startup it registers indexes on facility key, category,
 * name, indexer and sample type, and it reports a sync priority of 400.
 */
using ALDANIX.Business.Entity;
using System;

namespace ALDANIX.Repository.quaroMex
{
    public class TestProfileRepository : Repository< TestProfileInfo>
    {
        DateTime UpdateStamp = DateTime.MinValue;
        protected override void AfterStartup()
        {
            AddIndex("FacilityKey", false, false);
            AddIndex("Category", false, false);
            AddIndex("Name", false, false);
            AddIndex("Indexer", false, false);
            AddIndex("SampleType", false, false);
        }

        protected override int PriorityOfSync => 400;
    }
}
