/*
 * Serves dashboard chart data over HTTP GET, reading chart and category definitions from the
 * dashboard page configuration and counting records fetched through the entity manager. Each
 * action first returns 401 when there is no current user. It then finds the chart, and for two
 * actions the category, by key regardless of case, returning 404 when it is missing. GetData
 * builds one response per shown category. Sector charts get counts per upper-cased filter value
 * plus a zero-padded monthly or daily series for each value, and pie charts get one count per
 * slice. GetStatesInfo and GetChartData return flat counts for one category, by filter value or by
 * month.
 */
using ALDANIX.Business;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;

namespace LabWebPortalCore.Controllers
{
  [Route("[controller]")]
  public partial class ChartsController : Controller
  {
    #region Properties

    /// <summary>
    /// Taken from the session's entity manager; every action treats null as not signed in.
    /// </summary>
    private UserInfo CurrentUser { get { return Entities.CurrentUser; } }
    private CoreSettings Settings
    {
      // Resolved from the service provider on each access; GetRequiredService throws when the type
      // is not registered.
      get { return Services.GetRequiredService<CoreSettings>(); }
    }
    private EntityManager Entities { get { return SessionManager.GetManager(); } }

    /// <summary>
    /// GetService returns null when the repository is not registered, unlike the GetRequiredService
    /// lookups here.
    /// </summary>
    private DataRequestRepository DataRequestRepo { get { return Services.GetService<DataRequestRepository>(); } }

    private DashboardPageRepository Repo
    {
      get { return Services.GetRequiredService<DashboardPageRepository>(); }
    }

    #endregion Properties

    #region Constructors

    /// <summary>
    /// Only the provider and mediator are stored; the other properties resolve from them lazily.
    /// </summary>
    public ChartsController(IServiceProvider services, IMediator mediator)
    {
      Services = services;
      Mediator = mediator;
    }

    #endregion Constructors

    #region Instance Methods

    [HttpGet("Data/{chartKey}")]
    public IActionResult GetData(string chartKey)
    {
      if (CurrentUser == null)
        return new UnauthorizedResult();

      DashboardPageInfo page = Repo.GetPageInformation();

      // Both sides are lower-cased, so "Sales" matches "sales".
      var chart = page.Charts.FirstOrDefault(c => c.Key.ToLower() == chartKey.ToLower());

      if (chart == null)
        return NotFound();

      // Keyed by category key; a later category with the same key replaces an earlier entry.
      Dictionary<string, ChartResponse> results = new Dictionary<string, ChartResponse>();

      // Hidden categories are skipped, and chart types other than Sector and Pie add no entry.
      foreach (var category in chart.Categories.Where(c => c.Show))
      {
        switch (chart.ChartType)
        {
          case ChartType.Sector:
            // Only records whose filter field is not null are requested.
            DataRequestFilter filters = new DataRequestFilter
            {
              DataRequestKey = category.DataRequestKey,
              Filters = new List<FieldFilterInfo>
              {
                new FieldFilterInfo
                {
                  FieldName = category.FilterField,
                  Operator = SearchOperator.IsNotNull
                }
              }
            };

            var dataController = new DataController(Services, Entities, Mediator);

            var recordsResult = Entities.GetData(filters).GetAwaiter().GetResult();

            // Values are upper-cased so that "open" and "Open" share one group; records whose
            // value is null fall under a null key.
            var groups =
              recordsResult.Data.GroupBy(x => ((DynamicClass)x).GetDynamicPropertyValue(category.FilterField)?.ToString().ToUpper()).ToList();

            // The null-keyed group is dropped, e.g. values Open, open, Closed give {OPEN: 2,
            // CLOSED: 1}.
            Dictionary<string, int> clauses =
              groups.Where(k => k.Key != null).ToDictionary(g => g.Key, g => g.Count());

            var data = clauses.Select(v => new { Name = v.Key, Count = v.Value });

            results[category.Key] = new ChartResponse { Sectors = new List<object>(data) };

            // Each non-null value also gets its own time series, stored in Charts under that
            // value.
            foreach (var g in groups)
            {
              if (g.Key == null)
                continue;

              if (chart.ByMonth)
              {
                // Records are bucketed by the first day of their DateField month; the cast throws
                // if that field does not hold a DateTime.
                var monthGroups =
                  g.GroupBy(x => new DateTime(((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Year, ((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Month, 1));

                Dictionary<DateTime, int> monthClauses =
                  monthGroups.ToDictionary(gd => gd.Key, gd => gd.Count());

                // Pads the current month and the 11 before it with zero counts when no bucket has
                // the same "MMM yyyy" label. E.g. on 15 Mar 2024 with data only in Jan 2024, Mar
                // 2024 back to Apr 2023 are added, except Jan.
                for (int months = 0; months < 12; months++)
                {
                  var newDate = DateTime.Today.AddMonths(-months);
                  string dateString = $"{newDate:MMM} {newDate.Year}";

                  if (monthClauses.Any(c => $"{c.Key:MMM} {c.Key.Year}" == dateString))
                    continue;

                  monthClauses.Add(newDate, 0);
                }

                // Sorting before labelling keeps the series oldest to newest; buckets older than
                // twelve months stay in the output.
                var monthData = monthClauses
                  .OrderBy(v => v.Key)
                  .Select(v => new { Period = $"{v.Key:MMM} {v.Key.Year}", Count = v.Value }).ToList();

                results[category.Key].Charts[g.Key] = monthData;
              }
              else
              {
                // Records are bucketed by the midnight of their DateField day.
                var dayGroups =
                  g.GroupBy(x => new DateTime(((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Year, ((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Month, ((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Day));

                Dictionary<DateTime, int> dayClauses =
                  dayGroups.ToDictionary(gd => gd.Key, gd => gd.Count());

                // Pads today and the 29 days before it with zero counts when that day has no
                // bucket.
                for (int days = 0; days < 30; days++)
                {
                  var newDate = DateTime.Today.AddDays(-days);
                  string dateString = $"{newDate:dd MMM} {newDate.Year}";

                  if (dayClauses.Any(c => $"{c.Key:dd MMM} {c.Key.Year}" == dateString))
                    continue;

                  dayClauses.Add(newDate, 0);
                }

                // After sorting, TakeLast(30) keeps only the 30 latest days, so older data days
                // are dropped.
                var dayData = dayClauses
                  .OrderBy(v => v.Key)
                  .Select(v => new { Period = $"{v.Key:dd MMM} {v.Key.Year}", Count = v.Value })
                  .TakeLast(30)
                  .ToList();

                results[category.Key].Charts[g.Key] = dayData;
              }
            }

            break;

          case ChartType.Pie:

            // Pie categories map each slice's display name to a count in PieData.
            results[category.Key] = new ChartResponse();

            foreach (var slice in category.Slices)
            {
              var request = DataRequestRepo.GetRequest(slice.DataRequestKey);

              DataRequestFilter pieFilter = new DataRequestFilter
              {
                DataRequestKey = slice.DataRequestKey
              };

              long total = 0;

              // With no GroupBy, the count is the request's TotalItems. A LinqClause narrows it
              // with System.Linq.Dynamic.Core over the returned rows, and it is skipped when there
              // are no items.
              if (string.IsNullOrEmpty(slice.GroupBy))
              {
                var totalResponse = Entities.GetData(pieFilter).GetAwaiter().GetResult();

                total = totalResponse.TotalItems;

                if (!string.IsNullOrEmpty(slice.LinqClause) && totalResponse.TotalItems > 0)
                {
                  total = totalResponse.Data.ToAnonymousList().AsQueryable()
                    .Where(slice.LinqClause)
                    .Count();
                }
              }
              else
              {
                var sliceResponse = Entities.GetData(pieFilter).GetAwaiter().GetResult();

                // With GroupBy, the count is the number of distinct values, not of records, e.g.
                // rows A, A, B give 2.
                var sliceGroups = sliceResponse.Data.GroupBy(x => ((dynamic)x).GetDynamicPropertyValue(slice.GroupBy));
                total = sliceGroups.Count();
              }

              // Slices sharing a DisplayName overwrite each other.
              results[category.Key].PieData[slice.DisplayName] = total;
            }
            break;
        }
      }

      // Returns 200 with the dictionary keyed by category key.
      return new OkObjectResult(results);
    }

    [HttpGet("StatesInfo/{chartKey}/{categoryKey}")]
    public IActionResult GetStatesInfo(string chartKey, string categoryKey)
    {
      if (CurrentUser == null)
        return new UnauthorizedResult();

      DashboardPageInfo page = Repo.GetPageInformation();

      var chart = page.Charts.FirstOrDefault(c => c.Key.ToLower() == chartKey.ToLower());

      if (chart == null)
        return NotFound();

      // Searches all categories, whether shown or not.
      var category = chart.Categories.FirstOrDefault(c => c.Key.ToLower() == categoryKey.ToLower());

      if (category == null)
        return NotFound();

      DataRequestFilter filters = new DataRequestFilter
      {
        DataRequestKey = category.DataRequestKey
      };

      var dataController = new DataController(Services, Entities, Mediator);

      var recordsResult = Entities.GetData(filters).GetAwaiter().GetResult();

      // Unlike GetData, values are neither upper-cased nor filtered for null in the request, so
      // differently cased values count separately; the null group is removed below.
      var groups = recordsResult.Data.GroupBy(x => ((DynamicClass)x).GetDynamicPropertyValue(category.FilterField));

      Dictionary<object, int> clauses =
        groups.Where(k => k.Key != null).ToDictionary(g => g.Key, g => g.Count());

      var data = clauses.Select(v => new { Name = v.Key, Count = v.Value });

      return new OkObjectResult(data);
    }

    [HttpGet("Data/{chartKey}/{categoryKey}/{filter?}")]
    public IActionResult GetChartData(string chartKey, string categoryKey, string filter = "")
    {
      if (CurrentUser == null)
        return new UnauthorizedResult();

      DashboardPageInfo page = Repo.GetPageInformation();

      var chart = page.Charts.FirstOrDefault(c => c.Key.ToLower() == chartKey.ToLower());

      if (chart == null)
        return NotFound();

      var category = chart.Categories.FirstOrDefault(c => c.Key.ToLower() == categoryKey.ToLower());

      if (category == null)
        return NotFound();

      DataRequestFilter filters = new DataRequestFilter
      {
        DataRequestKey = category.DataRequestKey
      };

      // A non-empty filter limits records to those whose filter field contains the text.
      if (!string.IsNullOrEmpty(filter))
      {
        filters.Filters = new List<FieldFilterInfo>
        {
          new FieldFilterInfo
          {
            FieldName = category.FilterField,
            Operator = SearchOperator.Contains,
            Values = new List<object>
            {
              filter
            }
          }
        };
      }

      var dataController = new DataController(Services, Entities, Mediator);

      var recordsResult = Entities.GetData(filters).GetAwaiter().GetResult();

      // Monthly counts here are not padded with empty months and are not explicitly sorted.
      var monthGroups =
        recordsResult.Data.GroupBy(x => new DateTime(((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Year, ((DateTime)((DynamicClass)x).GetDynamicPropertyValue(category.DateField)).Month, 1));

      Dictionary<DateTime, int> monthClauses =
        monthGroups.ToDictionary(gd => gd.Key, gd => gd.Count());

      var monthData = monthClauses.Select(v => new { Period = $"{v.Key:MMM} {v.Key.Year}", Count = v.Value });

      return new OkObjectResult(monthData);
    }

    #endregion Instance Methods
  }
}
