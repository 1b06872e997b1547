/*
 * Keeps resource records in one process-wide, case-insensitive dictionary and mirrors it to a JSON
 * file under the configured cache location. Constructing a repository reloads the dictionary from
 * that file, or writes an empty file when none exists. Add, Remove and Update each rewrite the
 * whole file afterwards.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;

namespace ALDANIX.Repository.quaroMex
{
	public class ResourcesRepository
	{
		/// <summary>
		/// Static, so all instances share it; Fetch replaces it every time an instance is
		/// constructed.
		/// </summary>
		static ConcurrentDictionary<string, ResourceInfo>? _records;

		private CoreSettings Settings { get; set; }

		private string CacheLocation { get { return System.IO.Path.Combine(Settings.CacheLocation, "ResourcesRepository.json"); } }

		public ResourcesRepository(CoreSettings settings)
		{
			Settings = settings;
			Fetch();
		}

		public Task Add(ResourceInfo item)
		{
			// An empty key becomes an upper-case GUID; if the key is already stored, TryAdd
			// ignores the item without error.
			if (string.IsNullOrEmpty(item.Key)) item.Key = System.Guid.NewGuid().ToString().ToUpper();
			item.DateStamp = System.DateTime.UtcNow;
			_records.TryAdd(item.Key, item);
			Dump();
			return Task.CompletedTask;
		}

		public Task<IEnumerable<ResourceInfo>> GetAll()
		{
			IEnumerable<ResourceInfo> result= _records.Values.AsEnumerable();
			return Task.FromResult(result);
		}

		public Task<ResourceInfo?> Find(string key)
		{
			var result = _records.ContainsKey(key.ToUpper()) ? _records[key.ToUpper()] : null;
			return Task.FromResult(result);
		}

		public Task Remove(string key)
		{
			ResourceInfo originalValue;
			_records.TryRemove(key.ToUpper(), out originalValue);
			Dump();
			Dump();
			return Task.CompletedTask;
		}

		public Task Update(ResourceInfo item)
		{
			ResourceInfo originalValue = Find(item.Key).GetAwaiter().GetResult();
			
				item.DateStamp = System.DateTime.UtcNow;
			
			// Replaces only when the key exists and still holds the value read above; otherwise
			// nothing changes, though the file is still rewritten.
			_records.TryUpdate(item.Key.ToUpper(), item, originalValue);
			Dump();
			return Task.CompletedTask;
		}

		public Task Dump()
		{
			FileCache.DumpToFile(CacheLocation, _records);
			return Task.CompletedTask;
		}

		private void Fetch()
		{
			_records = new ConcurrentDictionary<string, ResourceInfo>(System.StringComparer.OrdinalIgnoreCase);
			if (!System.IO.File.Exists(CacheLocation))
			{
				_records = new ConcurrentDictionary<string, ResourceInfo>(System.StringComparer.OrdinalIgnoreCase);
				FileCache.DumpToFile(CacheLocation, _records);
				return;
			}

				var loadedObjects = FileCache.LoadFromFile<ConcurrentDictionary<string, ResourceInfo>>(CacheLocation);
		
				// Copying into the dictionary created above gives the loaded keys its
				// OrdinalIgnoreCase comparer, which makes lookups in Find and Remove match in any
				// case.
				foreach (var item in loadedObjects)
				{
					_records.TryAdd(item.Key, item.Value);
				}
					
		}
	}
}
