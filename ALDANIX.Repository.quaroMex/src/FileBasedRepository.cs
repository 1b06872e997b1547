/*
 * Keeps role records in a static, case-insensitive in-memory dictionary backed by a JSON file in
 * the cache location. The settings constructor loads that file and creates an empty one when it is
 * absent. Every Add, Remove and Update rewrites the whole file through Dump. Because the
 * dictionary is static, all instances share the last loaded state, and the parameterless
 * constructor loads nothing.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;
using System;
using ALDANIX.Business;
using ALDANIX.Business.Settings;
using ALDANIX.Business.SupportClasses;
using System.IO;

namespace ALDANIX.Repository.quaroMex
{
	public class FileBasedRepository
	{
		private static ConcurrentDictionary<string, RoleInfo> _records;
		private CoreSettings Settings { get; }
		private string CacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "RolesRepository.json");

		public FileBasedRepository(CoreSettings settings)
		{
			Settings = settings;
			Fetch();
		}

		public FileBasedRepository()
		{
		}

		/// <summary>
		/// TryAdd keeps any existing role with the same key, yet the new item's LastModified is
		/// still set and the file is still rewritten.
		/// </summary>
		public void Add(RoleInfo item)
		{
			item.LastModified = DateTime.Now;
			_records.TryAdd(item.Key, item);
			Dump();
		}

		public RoleInfo Find(string key)
		{
			return _records.Values.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.CurrentCultureIgnoreCase));
		}

		public IEnumerable<RoleInfo> GetAll()
		{
			return _records.Values.ToList();
		}

		public void Remove(string key)
		{
			_records.TryRemove(key.ToUpper(), out _);
			Dump();
		}

		public void Update(RoleInfo item)
		{
			item.LastModified = DateTime.Now;
			// TryUpdate replaces the entry only while it still holds foundItem. An unknown key
			// adds nothing, but the file is still rewritten.
			var foundItem = _records.Values.FirstOrDefault(x => string.Equals(x.Key, item.Key, StringComparison.CurrentCultureIgnoreCase));
			if (foundItem != null)
			{
				_records.TryUpdate(foundItem.Key, item, foundItem);
			}
			Dump();
		}

		public void Dump()
		{
			FileCache.DumpToFile(CacheLocation, _records);
		}

		public List<DashboardItemPermission> GetUserPermissions(UserInfo user)
		{
			var permissions = new List<DashboardItemPermission>();
			// Roles missing from the store are skipped. Each role that is found adds its
			// dashboard, document and FAQ permissions, so duplicates across roles are kept.
			foreach (var role in user.Roles)
			{
				var rec = Find(role);
				if (rec != null)
				{
					permissions.AddRange(rec.DashboardItemPermissions);
					permissions.AddRange(rec.DocumentsPermissions);
					permissions.AddRange(rec.FAQPermissions);
				}
			}
			return permissions;
		}

		private void Fetch()
		{
			_records = new ConcurrentDictionary<string, RoleInfo>(StringComparer.OrdinalIgnoreCase);
			if (!File.Exists(CacheLocation))
			{
				FileCache.DumpToFile(CacheLocation, _records);
				return;
			}
			var recs = FileCache.LoadFromFile<ConcurrentDictionary<string, RoleInfo>>(CacheLocation);
			foreach (var rec in recs)
			{
				_records.TryAdd(rec.Key, rec.Value);
			}
		}
	}
}
