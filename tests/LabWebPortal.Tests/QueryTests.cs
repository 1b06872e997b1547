using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Environmental;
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

            // Operator given as the number 1 with a lower-case field name still matches "North
            // Lab" by "NORTH", case-insensitively.
            Assert.Equal(new[] { "North Lab" }, Names(new FieldFilterInfo { FieldName = "name", Operator = 1, Values = { "NORTH" } }));
            Assert.Equal(new[] { "East Lab" }, Names(new FieldFilterInfo { FieldName = "City", Operator = Operator.Eq, Values = { "Troy" } }));
            // Operator 4 as a long with no values picks the facility whose City is null.
            Assert.Equal(new[] { "South Lab" }, Names(new FieldFilterInfo { FieldName = "City", Operator = 4L }));
            // OrFilter chains a second condition: Albany, or a city starting with "tr" in any
            // case, which matches Troy.
            var eitherCity = new FieldFilterInfo { FieldName = "City", Operator = FilterOperator.Equals, Values = { "Albany" },
                OrFilter = new FieldFilterInfo { FieldName = "City", Operator = FilterOperator.BeginsWith, Values = { "tr" } } };
            Assert.Equal(new[] { "East Lab", "North Lab" }, Names(eitherCity));
            // The count must agree with the lookup for an OR chain too.
            Assert.Equal(2, entities.LookupCount("Facility", new List<FieldFilterInfo> { eitherCity }));
        }

        [Fact]
        public async Task GlobalSearchWithoutAGridSearchesTheRequestColumns()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            foreach (var (name, city) in new[] { ("North Lab", "Albany"), ("East Lab", "Troy") })
                entities.AddOrUpdate("Facility", new FacilityInfo { Name = name, City = city });
            portal.Get<DataRequestRepository>().Add(new DataRequest { Key = "Labs", RepoName = "Facility", Columns = { "Name", "City" } });

            // A null grid and an unknown grid both fall back to the request's own columns.
            foreach (var grid in new[] { null, "NoSuchGrid" })
            {
                var found = await entities.GetData(new DataRequestFilter { DataRequestKey = "Labs", GridViewKey = grid, GlobalSearchValue = "troy" });
                // "troy" matches only East Lab's city, case-insensitively.
                Assert.Equal(new[] { "East Lab" }, found.Data.Select(r => (string)((dynamic)r).Name));
            }
        }

        [Fact]
        public async Task LiteDbEntityTakesOrChainsGlobalSearchAndEndsWithAmongOtherFilters()
        {
            using var portal = new Portal();
            var entities = portal.Scoped<EntityManager>();
            foreach (var (name, description) in new[] { ("Office", "front desk"), ("Freezer", "minus eighty"), ("Bench", "by the door") })
                entities.AddOrUpdate("Location", new LocationInfo { Name = name, Description = description });
            string[] Names(IEnumerable<object> records) => records.Select(r => (string)((dynamic)r).Name).OrderBy(n => n).ToArray();
            FieldFilterInfo OfficeOrFreezer() => new FieldFilterInfo { FieldName = "Name", Operator = FilterOperator.Equals, Values = { "Office" },
                OrFilter = FieldFilterInfo.EqualsValue("Name", "Freezer") };

            var either = new List<FieldFilterInfo> { OfficeOrFreezer() };
            // The two OR branches together match both names.
            Assert.Equal(new[] { "Freezer", "Office" }, Names(entities.Lookup("Location", either)));
            Assert.Equal(2, entities.LookupCount("Location", either));

            // EndsWith first, the OR chain as a further filter.
            var endsWithEr = new List<FieldFilterInfo> { new FieldFilterInfo { FieldName = "Name", Operator = FilterOperator.EndsWith, Values = { "er" } }, OfficeOrFreezer() };
            // Of Office and Freezer, only Freezer ends with "er", so the OR chain does not widen
            // the EndsWith filter.
            Assert.Equal(new[] { "Freezer" }, Names(entities.Lookup("Location", endsWithEr)));
            Assert.Equal(1, entities.LookupCount("Location", endsWithEr));

            portal.Get<DataRequestRepository>().Add(new DataRequest { Key = "Places", RepoName = "Location", Columns = { "Name", "Description" } });
            // "eighty" appears only in Freezer's description, so the global search covers the
            // Description column too.
            var found = await entities.GetData(new DataRequestFilter { DataRequestKey = "Places", GlobalSearchValue = "eighty" });
            Assert.Equal(new[] { "Freezer" }, Names(found.Data));
        }
    }
}
