/*
 * Keeps patient insurance records in memory, loading every stored row into Records at
 * initialization and writing rows back through DataStorage: Upsert for dirty ones, Delete for a
 * DELETE action. After startup it adds a PatientKey index and runs a one-time pass that re-saves
 * every record, guarded by marker files beside the assembly. Before each add or update, the record
 * is stamped, retirement details are filled in, and a new record retires older active ones of the
 * same patient.
 */
using System.Collections.Generic;
using System.IO;

using System.Linq;
using System.Net.Http;
using System.Reflection;

using ALDANIX.Business.Entity;

using ALDANIX.Business.Enums;
namespace ALDANIX.Repository.quaroMex
{
	public class VTPatientInsuranceRepository : Repository<VTPatientInsuranceInfo>
	{
		#region Access methods
		protected override void InitializeData()
		{
			var dataset = DataStorage.GetAll();
			foreach (var item in dataset)
			{
				PutInNewRecord(item);
			}
		}

		protected override void AfterStartup()
		{
			AddIndex("PatientKey", false, false);

			RunCommands();
		}


		protected override void StoreData()
		{
			var dirty = from x in Records.Values where x.IsDirty select x;
			foreach (var item in dirty)
			{
				DataStorage.Upsert(item);
			}
		}


		protected override int PriorityOfSync
		{
			get
			{
				return 800; //inserted after the patients
			}
		}

		protected override VTPatientInsuranceInfo CanYouFindRecord(string aldanixKey, string partialLimsKey)
		{
			return null;
		}

		/// <summary>
		/// Runs before each add or update, never cancels it, and stamps the record with the current
		/// UTC time.
		/// </summary>
		protected override void BeforeAddOrUpdate(VTPatientInsuranceInfo item, out bool cancel)
		{
			item.Stamp = System.DateTime.UtcNow;

			if (item.InternalStatus == PortalStatus.Retired)
			{
				// The retirement date and user are filled in only the first time, so a later save
				// keeps the original values.
				if (!item.DateRetired.HasValue)
				{
					item.DateRetired = System.DateTime.UtcNow;
					item.RetiredBy = CurrentUser?.AddressingName;
				}
			}

			//any other VT is now set to Retired
			var current = Find(item.Key);
			// Only a key not yet present counts as new. In that case every active record of the
			// same patient with the same IsPrimary value is retired, so a new primary policy
			// retires the old primary but leaves an active secondary alone.
			if (current == null)
			{
				//new item so loop through the other records and retire the others. 
				foreach (var otherItem in (from x in Records.Values where x.PatientKey == item.PatientKey && x.InternalStatus == PortalStatus.Active && x.IsPrimary == item.IsPrimary select x))
				{
					otherItem.InternalStatus = PortalStatus.Retired;
					Update(otherItem, false);
				}
			}

			cancel = false;
		}

		protected override bool SaveDirtyRecord(string action, VTPatientInsuranceInfo item)
		{
			if (action.ToUpper() == "DELETE")
			{
				DataStorage.Delete(item.Key);
			}
			else
			{
				DataStorage.Upsert(item);
			}

			return true;
		}


		private bool PutInNewRecord(VTPatientInsuranceInfo rec)
		{
			if ((rec != null) && (string.IsNullOrEmpty(rec.Key)))
			{
				rec.Key = System.Guid.NewGuid().ToString().ToUpper();
			}
			// Keys are uppercased for the dictionary; on a duplicate key TryAdd returns false and
			// the later record is dropped.
			return Records.TryAdd(rec.Key.ToUpper(), rec);
		}
		#endregion

		#region Custom Updates previously done as ALTER TABLE/ UPDATE TABLE commands
		private void RunCommands()
		{
			UpdateData();
		}

		string LogFileForUpdates { get; set; }

		public static string AppPath
		{
			get
			{
				string path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
				// GetDirectoryName on a file URI leaves a file:\ prefix, so file:\C:\app becomes
				// C:\app after the six-character cut.
				if (path.StartsWith(@"file:\"))
				{
					path = path.Substring(6);
				}
				return path;
			}
		}

		private void UpdateData()
		{
			var LogFileComplete = System.IO.Path.Combine(AppPath, $"{(this.EntityName)}UpdateData.Completed");
			if (System.IO.File.Exists(LogFileComplete))
			{
				return;
			}
			// The first log write creates this pending file, so a run that stops midway leaves it
			// behind and later startups skip the update. A finished run renames it to the
			// completed marker.
			LogFileForUpdates = System.IO.Path.Combine(AppPath, $"_{(this.EntityName)}UpdateData.Pending");
			if (System.IO.File.Exists(LogFileForUpdates))
			{
				return;
			}

			this.WriteToLog($"Started Update:::::: {System.DateTime.Now.ToString()}");
			var dataset = GetAll();
			foreach (var item in dataset)
			{
				var key = item.Key; //the internal ALDANIX Key
				var mKey = item.ModelKey; //the model key from the child LIMS
				// Each record is cleared of its dirty flag, then re-saved once.
				item.IsDirty = false;
				this.Update(item, false);

			}
			this.WriteToLog($"Completed: {System.DateTime.Now.ToString()}");
			//remane the file for future use. 
			if (System.IO.File.Exists(LogFileComplete)) System.IO.File.Delete(LogFileComplete);
			System.IO.File.Move(LogFileForUpdates, LogFileComplete);
		}

		private void WriteToLog(string message)
		{
			var now = System.DateTime.Now;
			//write the log line
			var line = $"{now} - {message}";
			var lines = new List<string>() { line };
			System.IO.File.AppendAllLines(LogFileForUpdates, lines);
		}


		private System.DateTime UpdateStamp = System.DateTime.MinValue;
		#endregion
	}
}
