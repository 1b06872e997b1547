/*
 * Keeps batch upload records in a process-wide dictionary and mirrors each one to its own file
 * under the cache location. Construction reloads every record from those files and reads the
 * client code from each file's parent folder name. Add, Update and Remove change the dictionary
 * first and then write or delete the matching file. That file's path depends on the batch's client
 * code, so the code keeps that value stable across updates. Submission emails are looked up per
 * model key in the login page settings and sent in the background.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.Extension;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class BatchUploadRepository
	{
		private IServiceProvider Services { get; }
		private CoreSettings Settings { get; }

		/// <summary>
		/// Static, so all instances share it; each constructor call replaces it through Fetch with
		/// a fresh copy read from disk.
		/// </summary>
		static ConcurrentDictionary<string, BatchUploadInfo> Records { get; set; }

		private LoginPageRepository LoginPage => Services.GetRequiredService<LoginPageRepository>();
		private FormRepository FormRepo => Services.GetRequiredService<FormRepository>();
		private ExtensionService Extensions => Services.GetService<ExtensionService>();

		/// <summary>
		/// Cache files live under CacheLocation/BatchUpload/, with an optional subfolder per client
		/// code.
		/// </summary>
		private string FileCacheLocation => Path.Combine(Settings.CacheLocation, RootFolder) + Path.DirectorySeparatorChar;

		private string RootFolder => "BatchUpload";

		public BatchUploadRepository(CoreSettings settings, IServiceProvider services)
		{
			Settings = settings;
			Services = services;
			// Fetch must run before any other member is used, since they all read Records, which
			// is null until the first construction.
			Fetch();
		}

		public IEnumerable<BatchUploadInfo> GetAll() => Records.Values;

		public Task<BatchUploadInfo> GetBatch(string key)
		{
			// A missing key gives a Task holding null, so callers can report it.
			if (!Records.ContainsKey(key))
				return Task.FromResult<BatchUploadInfo>(null);
			return Task.FromResult<BatchUploadInfo>(Records[key]);
		}

		public void Add(BatchUploadInfo batch)
		{
			if (string.IsNullOrEmpty(batch.Key))
				batch.Key = Guid.NewGuid().ToString().ToUpper();

			batch.LastModified = DateTime.UtcNow;

			batch.CreatedByKey = SessionManager.CurrentUser.Key;
			batch.CreatedByName = SessionManager.CurrentUser.AddressingName;
			if (!string.IsNullOrEmpty(batch.ModelKey))
			{
				var model = FormRepo.GetModel(batch.ModelKey);
				if (model != null)
					batch.ModelName = model.Name;
			}
			// If the key is already present, the existing entry stays in memory, yet the file
			// below is still rewritten with this batch.
			Records.TryAdd(batch.Key, batch);
			FileCache.DumpToFile(GetFullPathFileName(batch), batch);
		}

		public void Update(BatchUploadInfo batch)
		{
			if (!string.IsNullOrEmpty(batch.ModelKey))
			{
				var model = FormRepo.GetModel(batch.ModelKey);
				if (model != null)
					batch.ModelName = model.Name;
			}

			if (Records.TryGetValue(batch.Key, out var oldItem))
			{
				batch.LastModified = DateTime.UtcNow;
				// Carrying the stored client code over keeps the file path below in the subfolder
				// the record was loaded from; a key not in Records is still written to disk but
				// not added to memory.
				batch.ClientCode = oldItem.ClientCode;
				Records.TryUpdate(oldItem.Key, batch, oldItem);
			}
			FileCache.DumpToFile(GetFullPathFileName(batch), batch);
		}

		public void Remove(string key)
		{
			// Upper-casing does not change the lookup, as the comparer ignores case; the file path
			// comes from the removed record, so its client subfolder is used.
			if (Records.TryRemove(key.ToUpper(), out var oldValue))
			{
				FileCache.DeleteFile(GetFullPathFileName(oldValue));
			}
		}

		public void SendBatchSubmissionEmail(UserInfo user, string modelKey)
		{
			var login = LoginPage.Get();
			var emails = login.NewBatchOrderEmails;
			if (emails != null && emails.ContainsKey(modelKey))
			{
				var email = emails[modelKey];
				var model = FormRepo.GetModel(modelKey);
				// Runs in the background, so this method returns before the email is sent and the
				// caller never sees a send error.
				Task.Run(() => SendBatchSubmissionEmail(user, model, email));
			}
		}

		public async Task SendBatchSubmissionEmail(UserInfo user, FormModelInfo model, string email)
		{
			if (user == null) return;

			var jo = new JObject();
			if (user != null) jo = JObject.FromObject(user);

			jo["ModelName"] = model.Name;

			// Subject and template embed the client code, e.g. client code AB gives template
			// BatchOrderSubmissionEmail.AB.txt; the user's serialized properties plus ModelName
			// become the template parameters.
			var request = new EmailSendRequest()
			{
				Subject = Settings.ClientCode + ": Batch Submission",
				Template = "BatchOrderSubmissionEmail." + Settings.ClientCode + ".txt",
				ToEmail = email,
				ToFull = email,
				Parameters = jo.ToObject<Dictionary<string, object>>()
			};

			await Extensions.SendEmail(request, default).ConfigureAwait(false);
		}

		private void Fetch()
		{
			Records = new ConcurrentDictionary<string, BatchUploadInfo>(StringComparer.OrdinalIgnoreCase);
			if (!Directory.Exists(FileCacheLocation))
				Directory.CreateDirectory(FileCacheLocation);

			var files = Directory.GetFiles(FileCacheLocation, "*.BatchUpload", SearchOption.AllDirectories);
			foreach (var file in files)
			{
				var item = FileCache.LoadFromFile<BatchUploadInfo>(file);
				// The parent folder name becomes the client code unless it is the root folder
				// itself, e.g. BatchUpload/AB/K.BatchUpload gives client code AB, while
				// BatchUpload/K.BatchUpload keeps the value stored in the file.
				var clientCode = new DirectoryInfo(Path.GetDirectoryName(file)).Name;
				if (clientCode.ToLower() != RootFolder.ToLower())
					item.ClientCode = clientCode;

				Records.TryAdd(item.Key, item);
			}
		}

		private string GetFullPathFileName(BatchUploadInfo batch)
		{
			if (string.IsNullOrEmpty(batch.ClientCode))
				return Path.Combine(FileCacheLocation, batch.Key + ".BatchUpload");
			return Path.Combine(FileCacheLocation, batch.ClientCode, batch.Key + ".BatchUpload");
		}
	}
}
