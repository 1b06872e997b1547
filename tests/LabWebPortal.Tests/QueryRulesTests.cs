using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using ALDANIX.Business.DataRequest;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The where clauses that data request filters turn into (J13).</summary>
    public class QueryRulesTests
    {
        private class Row
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public DateTime Stamp { get; set; }
            public List<string> Tags { get; set; } = new List<string>();
        }

        private static readonly List<Row> Rows = new List<Row>
        {
            new Row { Name = "Alpha", Count = 1, Stamp = new DateTime(2026, 1, 1), Tags = { "a" } },
            new Row { Name = "beta", Count = 5, Stamp = new DateTime(2026, 6, 1), Tags = { "b" } },
            new Row { Name = null, Count = 9, Stamp = new DateTime(2026, 12, 1) },
        };

        private static List<string> Where(FieldFilterInfo filter) =>
            Rows.AsQueryable().Where(filter.ConvertToWhereClause(typeof(Row))).Select(r => r.Name ?? "(null)").ToList();

        [Fact]
        public void OperatorsGivenAsNumbersEnumsOrJsonSelectTheSameRows()
        {
            Assert.Equal(new[] { "Alpha" }, Where(new FieldFilterInfo { FieldName = "name", Operator = 1, Values = { "ALP" } }));
            Assert.Equal(new[] { "beta" }, Where(new FieldFilterInfo { FieldName = "Name", Operator = Operator.Eq, Values = { "beta" } }));
            Assert.Equal(new[] { "beta", "(null)" }, Where(new FieldFilterInfo { FieldName = "Count", Operator = 10L, Values = { 2 } }));
            Assert.Equal(new[] { "(null)" }, Where(new FieldFilterInfo { FieldName = "Name", Operator = FilterOperator.IsNull }));
            Assert.Equal(new[] { "beta" }, Where(new FieldFilterInfo { FieldName = "Stamp", Operator = FilterOperator.Between, Values = { new DateTime(2026, 5, 1), new DateTime(2026, 7, 1) } }));
            Assert.Equal(new[] { "beta" }, Where(new FieldFilterInfo { FieldName = "Tags", Operator = FilterOperator.Equals, Values = { "b" } }));
        }

        [Fact]
        public void UnknownFieldsGiveNoClause()
        {
            Assert.Equal(string.Empty, new FieldFilterInfo { FieldName = "Missing", Operator = 2, Values = { "x" } }.ConvertToWhereClause(typeof(Row)));
        }

        [Fact]
        public void LinqClauseParametersAreNumberedInOrder()
        {
            var corrected = CorrectedDataRequest.Fill(new DataRequest { LinqClause = "FacilityKey == @OrganizationKey || UserKey == @Key" });
            Assert.Equal("FacilityKey == @0 || UserKey == @1", corrected.LinqClause);
        }
    }
}
