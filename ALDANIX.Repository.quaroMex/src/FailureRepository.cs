/*
 * Stores workflow failure records in LiteDB with a sync priority of 100, indexed by Status and
 * FromSystem. After each add or update it writes the failure to its own log file under the working
 * directory's Logs folder. It also starts an email to the support address through
 * ExtensionService. Neither saves nor deletes are journalized.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Repository.quaroMex.Connectors;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
	public class FailureRepository : LiteDBRepository<FailureInfo>
	{

		protected override int PriorityOfSync
		{
			get
			{
				return 100;
			}
		}

		private ExtensionService Extensions => Services.GetRequiredService<ExtensionService>();

		protected override void AfterStartup()
		{
			AddIndex(nameof(FailureInfo.Status), false, false);
			AddIndex(nameof(FailureInfo.FromSystem), false, false);
		}

		/// <summary>
		/// The empty catch covers the log-file write and the call that starts SendEmail. Errors
		/// inside the async send are held in the unawaited task instead. Either way canJournalize
		/// ends up false.
		/// </summary>
		protected override void AfterAddOrUpdate(FailureInfo item, UserInfo user, out bool canJournalize)
		{
			try
			{
				PutErrorInCoreLogs(item);
				SendEmail(item);
			}
			catch { }
			canJournalize = false;
		}

		protected override void AfterDelete(FailureInfo item, out bool canJournalize)
		{
			canJournalize = false;
		}

		/// <summary>
		/// The caller never awaits the returned task, so a failed send stays in it and never
		/// blocks the save.
		/// </summary>
		private async Task SendEmail(FailureInfo item)
		{
			// Add the SyncKey to the parameters
			var jParameters = JObject.FromObject(item);
			// The template parameters are the failure's own serialized fields plus SyncKey, which
			// holds the record key.
			jParameters.Add("SyncKey", item.Key);

			var email = new EmailSendRequest
			{
				Subject = "Failure in Workflow: " + Settings.ClientCode,
				Template = "SyncErrorEmail.txt",
				ToEmail = Settings.SupportEmailAddress,
				ToFull = "Support Staff",
				Parameters = jParameters.ToObject<Dictionary<string, object>>()
			};
			await Extensions.SendEmail(email).ConfigureAwait(false);
		}

		private bool PutErrorInCoreLogs(FailureInfo item)
		{
			var logPath = Path.Combine(Directory.GetCurrentDirectory(), "Logs");
			// A fresh GUID in each file name keeps every failure in a separate log file.
			var fileName = "ErrorInWorkflow" + Guid.NewGuid().ToString() + ".log";
			var filePath = Path.Combine(logPath, fileName);
			FileCache.DumpToFile(filePath, item);
			return true;
		}
	}
}
