using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ALDANIX.Business.Request;
using Newtonsoft.Json;

namespace ALDANIX.Business.DataRequest
{
    /// <summary>
    /// A stored query over one repository: filters, orderings, columns, a Dynamic LINQ clause and
    /// the commands run after the lookup.
    /// </summary>
    public class DataRequest
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string RepoName { get; set; }
        public DateTime LastModified { get; set; }
        public bool Overwritten { get; set; }
        public List<FieldFilterInfo> Filters { get; set; } = new List<FieldFilterInfo>();
        public List<OrderingInfo> Orderings { get; set; } = new List<OrderingInfo>();
        public List<string> Columns { get; set; } = new List<string>();
        public string LinqClause { get; set; }
        public string MapToProp { get; set; }
        public IEnumerable<string> MapToPropFields { get; set; } = new List<string>();
        public List<RepoCommandRequest> AfterLookup { get; set; } = new List<RepoCommandRequest>();
        public List<RepoCommandRequest> FinalCommands { get; set; } = new List<RepoCommandRequest>();

        public DataRequest Clone()
        {
            return JsonConvert.DeserializeObject<DataRequest>(JsonConvert.SerializeObject(this));
        }
    }

    /// <summary>
    /// What a caller asks of a data request: extra filters, paging, ordering and global search.
    /// </summary>
    public class DataRequestFilter
    {
        public string DataRequestKey { get; set; }
        public string GridViewKey { get; set; }
        public string GlobalSearchValue { get; set; }
        public bool IsOnExport { get; set; }
        /// <summary>1-based page; 0 returns every record.</summary>
        public int PageNumber { get; set; }
        public int NumberPerPage { get; set; }
        public List<FieldFilterInfo> Filters { get; set; } = new List<FieldFilterInfo>();
        public List<OrderingInfo> Ordering { get; set; } = new List<OrderingInfo>();
        public DataRequestFilter DetailsFilter { get; set; }

        /// <summary>Gives each filter the display type of its column in the grid view.</summary>
        public void FillGridColumnsType(GridViewInfo grid)
        {
            if (grid?.Columns == null || Filters == null) return;
            foreach (var filter in Filters)
            {
                var column = grid.Columns.FirstOrDefault(c => string.Equals(c.FieldName, filter.FieldName, StringComparison.OrdinalIgnoreCase));
                if (column != null)
                    filter.ColumnDisplayType = column.DataType;
            }
        }
    }

    /// <summary>
    /// Turns a data request's columns and LINQ clause into the forms Dynamic LINQ takes.
    /// </summary>
    public class CorrectedDataRequest
    {
        public string LinqClause { get; set; }

        /// <summary>The columns as the member list of a Dynamic LINQ "New(...)"; nested ones get a flat name.</summary>
        public static string RefactorList(List<string> columns)
        {
            if (columns == null) return string.Empty;
            var fields = columns.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c =>
            {
                var name = string.Join(".", c.Trim().Split('.').Select(p => char.ToUpper(p[0]) + p.Substring(1)));
                return name.Contains('.') ? $"{name} as {name.Replace(".", "")}" : name;
            }).Distinct();
            return string.Join(",", fields);
        }

        /// <summary>The request's LINQ clause with each @Name parameter numbered in order (@0, @1, ...).</summary>
        public static CorrectedDataRequest Fill(DataRequest request)
        {
            int index = 0;
            var clause = Regex.Replace(request.LinqClause ?? string.Empty, @"@[^,)\n |]+", m => "@" + (index++).ToString());
            return new CorrectedDataRequest { LinqClause = clause };
        }
    }

    public class GridViewInfo
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string DataRequestKey { get; set; }
        public DateTime DateStamp { get; set; }
        public List<GridColumnInfo> Columns { get; set; } = new List<GridColumnInfo>();
        public List<string> GlobalSearchRankSort { get; set; } = new List<string>();
        public bool DetailsGlobalSearchEnabled { get; set; }
        public string MasterDetailsKey { get; set; }
        public GridViewInfo MasterDetails { get; set; }
        public FieldFilterInfo MasterDetailsFilter { get; set; }
        public DataRequest OverwrittenDataRequest { get; set; }
    }

    public class GridColumnInfo
    {
        public string Key { get; set; }
        public string ColumnName { get; set; }
        public string FieldName { get; set; }
        public string SearchColumnName { get; set; }
        public string DataType { get; set; }
        public bool IsExportable { get; set; } = true;
    }

    public class EntityInfo
    {
        public string Name { get; set; }
        public IEnumerable<GridColumnInfo> Fields { get; set; }
    }
}
