/*
 * Keeps dashboard tiles in memory under case-insensitive keys and rewrites the whole set to a JSON
 * file in the configured cache folder after every add, update or remove. The constructor loads
 * that file through Fetch, so the store is filled on construction. The dictionary is static: every
 * new instance reloads it from the file and replaces the set that all instances share.
 */
using ALDANIX.Business;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace ALDANIX.Repository.quaroMex
{
    public class TilesRepository
    {
        private static ConcurrentDictionary<string, TileInfo> _records;
        CoreSettings Settings { get; set; }

        string CacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "TilesRepository.json");

        public TilesRepository(CoreSettings settings)
        {
            Settings = settings;
            Fetch();
        }

        public void Add(TileInfo item)
        {
            if(String.IsNullOrEmpty(item.Key))
            {
                // Missing keys get an upper-case GUID, which matches the upper-casing applied by
                // Find, Remove and Update.
                item.Key = Guid.NewGuid().ToString().ToUpper();
            }
            // TryAdd keeps a tile that already has this key, and the file is rewritten either way.
            _records.TryAdd(item.Key, item);
            FileCache.DumpToFile(CacheLocation, _records);
        }

        public IEnumerable<TileInfo> GetAll()
        {
            return _records.Values;
        }

        public TileInfo Find(string key)
        {
            if (_records.ContainsKey(key.ToUpper()))
            {
                return _records[key.ToUpper()];
            }

            return null;
        }

        public void Remove(string key)
        {
            TileInfo item;
            _records.TryRemove(key.ToUpper(), out item);
            FileCache.DumpToFile(CacheLocation, _records);
        }

        public void Update(TileInfo item)
        {
            var current = Find(item.Key);
            // TryUpdate replaces the tile only if the stored value is still the instance Find
            // returned. For an absent key, Find gives null, TryUpdate returns false, and nothing
            // is added.
            _records.TryUpdate(item.Key.ToUpper(), item, current);
            FileCache.DumpToFile(CacheLocation, _records);
        }



        /// <summary>
        /// A loaded cache is copied into a case-insensitive dictionary (keys that clash by case keep
        /// the first); only when loading returns null is the empty one written back to the file.
        /// </summary>
        void Fetch()
        {
            var records = FileCache.LoadFromFile<ConcurrentDictionary<string, TileInfo>>(CacheLocation);
            _records = new ConcurrentDictionary<string, TileInfo>(StringComparer.OrdinalIgnoreCase);
            if (records != null)
            {
                foreach (var item in records)
                {
                    _records.TryAdd(item.Key, item.Value);
                }
                return;
            }

            FileCache.DumpToFile(CacheLocation, _records);
        }
    }
}
