using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Repository.quaroMex;
using Newtonsoft.Json.Linq;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The dashboard chart routes over stored test orders (issue 5, J5).</summary>
    [Collection("Portal")]
    public class ChartsTests
    {
        private static DateTime Today => DateTime.Today;

        /// <summary>
        /// Orders "vt" and "VT" today, "NY" 60 days ago and one without a state; a monthly and a daily
        /// sector chart by state and a pie chart. The client is signed in only when asked.
        /// </summary>
        private static async Task<(Portal, HttpClient)> Start(bool signIn = true)
        {
            var portal = new Portal();
            // Only these columns are read from the orders.
            portal.Get<DataRequestRepository>().Add(new DataRequest { Key = "Orders", RepoName = "TestOrder", Columns = { "FacilityState", "DateCollected" } });
            var states = new ChartCategoryInfo { Key = "States", DataRequestKey = "Orders", FilterField = "FacilityState", DateField = "DateCollected", Show = true };
            var pie = new ChartCategoryInfo { Key = "Totals", Show = true, Slices =
            {
                new ChartSliceInfo { DataRequestKey = "Orders", DisplayName = "All" },
                new ChartSliceInfo { DataRequestKey = "Orders", DisplayName = "VT", LinqClause = "FacilityState == \"VT\"" },
                new ChartSliceInfo { DataRequestKey = "Orders", DisplayName = "States", GroupBy = "FacilityState" },
            } };
            portal.Get<DashboardPageRepository>().Update(new DashboardPageInfo { Charts =
            {
                new ChartInfo { Key = "Monthly", ChartType = ChartType.Sector, ByMonth = true, Categories = { states } },
                new ChartInfo { Key = "Daily", ChartType = ChartType.Sector, Categories = { states } },
                new ChartInfo { Key = "Pie", ChartType = ChartType.Pie, Categories = { pie } },
            } });

            var entities = portal.Scoped<EntityManager>();
            // "vt" and "VT" merge into one VT sector, while StatesInfo counts them apart; the
            // order with no state gives no sector but counts in the pie totals.
            foreach (var (state, date) in new[] { ("vt", Today), ("VT", Today), ("NY", Today.AddDays(-60)), (null, Today) })
                entities.AddOrUpdate("TestOrder", new TestOrderInfo { FacilityState = state, DateCollected = date });

            var client = portal.CreateClient();
            if (signIn)
            {
                // The "#" in the password is sent as %23 in the query string.
                portal.Get<UsersRepository>().Add(new ALDANIX.Business.UserInfo { UserName = "jdoe", EmailAddress = "jdoe@lab.test", Status = UserStatus.Active }, "Secret#123");
                (await client.GetAsync("/Login/Login?UserName=jdoe&Password=Secret%23123")).EnsureSuccessStatusCode();
            }
            return (portal, client);
        }

        private static async Task<JToken> Json(HttpClient client, string url)
        {
            var answer = await client.GetAsync(url);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            return JToken.Parse(await answer.Content.ReadAsStringAsync());
        }

        /// <summary>The name and count of each item, in ordinal order (the records come in key order).</summary>
        private static string Counts(JToken items) => string.Join(" ", items.Select(s => $"{s["name"]}:{s["count"]}").OrderBy(s => s, StringComparer.Ordinal));

        [Fact]
        public async Task DataGivesSectorSeriesAndPieTotals()
        {
            var (portal, client) = await Start();
            using var _ = portal;

            var monthly = (await Json(client, "/Charts/Data/monthly"))["States"];
            Assert.Equal("NY:1 VT:2", Counts(monthly["sectors"]));
            var months = monthly["charts"]["VT"];
            // Twelve monthly periods, the last being the current month.
            Assert.Equal(12, months.Count());
            Assert.Equal($"{Today:MMM} {Today.Year}:2", $"{months.Last()["period"]}:{months.Last()["count"]}");

            // The day series keeps the latest 30 days, though NY's only order is older.
            var days = (await Json(client, "/Charts/Data/Daily"))["States"]["charts"];
            // NY still gets all 30 days, each empty, ending today.
            Assert.Equal(30, days["NY"].Count());
            Assert.Equal($"{Today:dd MMM} {Today.Year}", (string)days["NY"].Last()["period"]);
            Assert.Equal(2, (int)days["VT"].Last()["count"]);

            var pie = (await Json(client, "/Charts/Data/Pie"))["Totals"]["pieData"];
            // 4 in all; the clause matches "VT" only, not "vt", giving 1; the grouped slice totals
            // all 4.
            Assert.Equal("4 1 4", $"{pie["All"]} {pie["VT"]} {pie["States"]}");
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Charts/Data/Nope")).StatusCode);
        }

        [Fact]
        public async Task StatesInfoCountsRawValues()
        {
            var (portal, client) = await Start();
            using var _ = portal;

            var states = await Json(client, "/Charts/StatesInfo/Daily/states");
            // Raw values are counted case-sensitively: VT and vt apart.
            Assert.Equal("NY:1 VT:1 vt:1", Counts(states));
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Charts/StatesInfo/Daily/Nope")).StatusCode);
        }

        /// <summary>On a server east of UTC too: the first of a month is no day of the month before, nor midnight an hour of the day before.</summary>
        [Fact]
        public async Task ChartDataCountsMonthsOfTheFilteredRecords()
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            // On Linux, .NET reads TZ for the local zone; clearing the cache makes the change take
            // effect, and the finally block restores both.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var (portal, client) = await Start();
                using var _ = portal;

                // The filter "v" matches both VT spellings; only the month with records is listed.
                var months = await Json(client, "/Charts/Data/Monthly/States/v");
                Assert.Equal($"{Today:MMM} {Today.Year}:2", string.Join(" ", months.Select(m => $"{m["period"]}:{m["count"]}")));
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/Charts/Data/Nope/States/v")).StatusCode);
                var month = (await Json(client, "/Charts/Data/Monthly"))["States"]["charts"]["VT"].Last();
                Assert.Equal($"{Today:MMM} {Today.Year}:2", $"{month["period"]}:{month["count"]}");
                Assert.Equal(2, (int)(await Json(client, "/Charts/Data/Daily"))["States"]["charts"]["VT"].Last()["count"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        [Fact]
        public async Task RoutesAnswer401WithoutASessionUser()
        {
            var (portal, client) = await Start(signIn: false);
            using var _ = portal;

            foreach (var url in new[] { "/Charts/Data/Pie", "/Charts/StatesInfo/Daily/States", "/Charts/Data/Monthly/States" })
                Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(url)).StatusCode);
        }
    }
}
