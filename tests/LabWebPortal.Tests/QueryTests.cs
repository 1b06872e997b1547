using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Repository.quaroMex;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>Lookups by filters, whatever form their operators come in (J13).</summary>
    [Collection("Portal")]
    public class QueryTests
    {
        [Fact]
        public void LookupFiltersGivenAsNumbersEnumsOrJsonAgree()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            foreach (var (name, city) in new[] { ("North Lab", "Albany"), ("South Lab", null), ("East Lab", "Troy") })
                entities.AddOrUpdate("Facility", new FacilityInfo { Name = name, City = city });
            string[] Names(FieldFilterInfo filter) =>
                entities.Lookup("Facility", new List<FieldFilterInfo> { filter }).Cast<FacilityInfo>().Select(f => f.Name).OrderBy(n => n).ToArray();

            Assert.Equal(new[] { "North Lab" }, Names(new FieldFilterInfo { FieldName = "name", Operator = 1, Values = { "NORTH" } }));
            Assert.Equal(new[] { "East Lab" }, Names(new FieldFilterInfo { FieldName = "City", Operator = Operator.Eq, Values = { "Troy" } }));
            Assert.Equal(new[] { "South Lab" }, Names(new FieldFilterInfo { FieldName = "City", Operator = 4L }));
            var eitherCity = new FieldFilterInfo { FieldName = "City", Operator = FilterOperator.Equals, Values = { "Albany" },
                OrFilter = new FieldFilterInfo { FieldName = "City", Operator = FilterOperator.BeginsWith, Values = { "tr" } } };
            Assert.Equal(new[] { "East Lab", "North Lab" }, Names(eitherCity));
            Assert.Equal(2, entities.LookupCount("Facility", new List<FieldFilterInfo> { eitherCity }));
        }
    }
}
