using System.Collections.Generic;
using ALDANIX.Business.Enums;

namespace ALDANIX.Business.Dashboard
{
    /// <summary>A dashboard chart: its kind and the categories of records it counts.</summary>
    public class ChartInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public ChartType ChartType { get; set; }
        /// <summary>Sector series by month over a year; otherwise by day over 30 days.</summary>
        public bool ByMonth { get; set; }
        public List<ChartCategoryInfo> Categories { get; set; } = new List<ChartCategoryInfo>();
    }

    /// <summary>
    /// One category of a chart: the records of a data request, grouped by FilterField and dated by
    /// DateField (sector charts) or counted per slice (pie charts).
    /// </summary>
    public class ChartCategoryInfo
    {
        public string Key { get; set; }
        public string DataRequestKey { get; set; }
        public string FilterField { get; set; }
        public string DateField { get; set; }
        public bool Show { get; set; }
        public List<ChartSliceInfo> Slices { get; set; } = new List<ChartSliceInfo>();
    }

    /// <summary>
    /// One slice of a pie chart: all records of its data request, those matching LinqClause, or
    /// the number of distinct GroupBy values.
    /// </summary>
    public class ChartSliceInfo
    {
        public string DataRequestKey { get; set; }
        public string GroupBy { get; set; }
        /// <summary>A Dynamic LINQ where clause.</summary>
        public string LinqClause { get; set; }
        public string DisplayName { get; set; }
    }
}
