/*
 * Stores result entries for test orders in a LiteDB-backed repository, working against the order
 * repository taken from the service container. CreateResultEntry builds an entry from an order's
 * keys and selected tests. FakeResults fills an existing entry with fixed sample values and marks
 * the order results-pending. SetOrderResults turns stored entries back into flat rows, one per
 * analyte, on incoming request items.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ALDANIX.Business.Entity;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Request;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;


namespace ALDANIX.Repository.quaroMex
{
	public class ResultRepository : LiteDBRepository<ResultInfo>
	{
		TestOrderRepository Accessioning { get { return Services.GetService<TestOrderRepository>(); } }
		DateTime UpdateStamp = DateTime.MinValue;

		protected override int PriorityOfSync => 1000;

		protected override void AfterStartup()
		{
		}

		public ResultInfo CreateResultEntry(string accessioningKey)
		{
			var order = Accessioning.Find(accessioningKey);
			if (order == null)
				return null;
			// Refuses a second entry for the same order; callers get null both for an unknown
			// order and for one that already has an entry, and cannot tell the two apart.
			var existing = FetchFirst(x => x.AccessioningKey == accessioningKey);
			if (existing != null) return null;
			ResultInfo result = new ResultInfo();
			result.AccessioningKey = order.Key;
			result.LabContactKey = order.LabContactKey;
			result.PatientKey = order.PatientKey;
			result.PhysicianKey = order.PhysicianKey;
			result.SubmittingFacilityKey = order.FacilityKey;
			foreach (var item in order.TestsSelected)
			{
				result.Tests.Add(item.Clone());
			}
			// Saved as a JSON object through the generic upsert path with journaling requested;
			// the returned object is the in-memory one, not a reload of the stored record.
			var request = new UpsertRequest() { Item = JObject.FromObject(result), RepositoryName = EntityName, RecordJournal = true };
			Add(request);
			return result;
		}

		/// <summary>
		/// Marks the order as results-pending, then fills known analyte codes with fixed sample
		/// pathology text. Codes not listed keep their current value. Returns null, changing
		/// nothing, when the order or its result entry from CreateResultEntry does not exist.
		/// </summary>
		public ResultInfo FakeResults(string accessioningKey)
		{
			var order = Accessioning.Find(accessioningKey);
			if (order == null)
				return null;
			ResultInfo result = FetchFirst(x => x.AccessioningKey == accessioningKey);
			if (result == null)
				return null;
			// The order is saved before the result values are written, so if the later AddOrUpdate
			// fails the order stays results-pending with the old values.
			order.Status = TestOrderStatus.ResultsPending;
			Accessioning.AddOrUpdate(order);
			foreach (var test in result.Tests)
			{
				foreach (var analyte in test.Analytes)
				{
					// Codes match exactly and case-sensitively, and a listed code is overwritten
					// even when it already holds a value.
					switch (analyte.Code)
					{
						case "22637-3":
							analyte.ResultValue = "Infiltrating duct carcinoma of upper-outer quadrant of right breast, Stage IIA, cells are moderately differentiated";
							break;
						case "22638-1":
							analyte.ResultValue = "Comments - 1. My colleague Dr. J. Marlow has reviewed this case and concurs with the diagnosis. Results were discussed with Dana Whitfield at 1:15 PM on 08/04/2017.";
							break;
						case "22633-2":
							analyte.ResultValue = "Breast, upper-outer quadrant";
							break;
						case "22634-0":
							analyte.ResultValue = "Received in fixative labeled \"Jane Sample\" and \"right breast\" are 4 cores of gray-white to yellow fibrofatty tissue ranging from 0.3 to 2.0 cm in length with an average diameter of 0.2 cm and a detached piece of red-brown blood clot. The specimen is stained with safranin and totally submitted in cassette 1A, 5/1.";
							break;
						case "22635-7":
							analyte.ResultValue = "Microscopic examination is performed.";
							break;
						case "22636-5":
							analyte.ResultValue = "History - Unspecified lump in breast (N63); right breast mass";
							break;
						case "19147-8":
							analyte.ResultValue = "Positive = 3+, Equivocal = 2+, Negative <=1+";
							break;
						case "48676-1":
							analyte.ResultValue = "3+";
							break;
						case "85337-4":
							analyte.ResultValue = "Positive";
							break;
						case "85329-1":
							analyte.ResultValue = "60%";
							break;
						case "85339-0":
							analyte.ResultValue = "Negative";
							break;
					}
				}
			}
			// All edits above were made on the fetched object, so nothing about the result is
			// stored until this call.
			AddOrUpdate(result);
			return result;
		}


		public void SetOrderResults(RepoCommandRequest request)
		{
			var keys = request.Data.Select(x => x.Key).Cast<string>().ToList();
			foreach (var item in request.Data)
			{
				string itemKey = item.Key;
				Type datatype = item.GetType();
				// The item's key is matched against the order key of stored results; items with no
				// stored result are left untouched.
				var result = FetchFirst(x => x.AccessioningKey == itemKey);

				if (result != null)
				{
					// Reflection on the item's runtime type decides: only types with a property
					// named exactly Results are filled, others pass through unchanged.
					if (datatype.GetProperties().Any(p => p.Name.Equals("Results")))
					{
						// The list is built fresh and then assigned, replacing any rows the item
						// held; an entry with null Tests gives an empty list.
						var itemResult = new List<ResultInfo>();
						if (result.Tests != null)
						{
							foreach( var test in result.Tests)
							{
								if(test.Analytes != null)
								{
									foreach(var res in test.Analytes)
									{
										// One row per analyte, so tests holding three and two
										// analytes give five rows, each with the item's key,
										// specimen and external ids plus test and analyte fields.
										itemResult.Add(new ResultInfo()
										{
											AccessioningKey = item.Key,
											SpecimenId = item.SpecimenId,
											TestName = test.Name,
											TestDisplayName = test.DisplayName,
											TestNumber =test.TestNumber,
											AnalyteName = res.Name,
											AnalyteResultValue = res.ResultValue,
											AnalyteResult = res.Result,
											ExternalId = item.ExternalId
										});
										
									}
								}

							}
						}
						item.Results = itemResult;
					}
					
				}

			}

		}
	}
}
