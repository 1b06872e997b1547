/*
 * Holds EpiProgramInfo records. When data is initialized, each stored record is loaded into
 * Records through PutInNewRecord, which gives keyless records an uppercase GUID key and builds
 * EpiQuestions from the Questions pairs.
 */
using System;
using System.Collections.Generic;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class EpiProgramRepository : Repository<EpiProgramInfo>
	{

		protected override int PriorityOfSync
		{
			get
			{
				return 400;
			}
		}

		protected override void AfterStartup()
		{
            AddIndex(nameof(EpiProgramInfo.EpiStateCode), false, false);
            AddIndex(nameof(EpiProgramInfo.Statuses), false, false);
		}

		protected override void InitializeData()
		{
			foreach (var info in DataStorage.GetAll())
			{
				PutInNewRecord(info);
			}
		}

		private bool PutInNewRecord(EpiProgramInfo rec)
		{
			if (rec != null)
			{
				if (string.IsNullOrEmpty(rec.Key))
				{
					rec.Key = Guid.NewGuid().ToString().ToUpper();
				}

				// Runs only when EpiQuestions is empty and Questions exists. For example, pairs
				// {A: true, B: false} make A required at Index 1 and B optional at Index 2, and
				// the record is then upserted back to storage.
				if ((rec.EpiQuestions == null || rec.EpiQuestions.Count == 0) && rec.Questions != null)
				{
					rec.EpiQuestions = new List<ProgramQuestionInfo>();
					var i = 1;
					foreach (var question in rec.Questions)
					{
						rec.EpiQuestions.Add(new ProgramQuestionInfo
						{
							QuestionKey = question.Key,
							IsRequired = question.Value,
							IsDisabled = false,
							Index = i++
						});
					}

					DataStorage.Upsert(rec);
				}
			}

			// TryAdd refuses a key already present, so when two stored records share a key the
			// first one loaded stays in Records.
			return Records.TryAdd(rec.Key, rec);
		}

		public EpiProgramRepository()
		{
		}
	}
}
