using System.Collections.Generic;

namespace LabWebPortalCore.Controllers
{
    /// <summary>
    /// The counts of one chart category: sector totals with a time series for each sector, or the
    /// totals of the pie slices by display name.
    /// </summary>
    public class ChartResponse
    {
        public List<object> Sectors { get; set; }
        public Dictionary<string, object> Charts { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, long> PieData { get; set; } = new Dictionary<string, long>();
    }
}
