/*
 * Keeps grid views in a static case-insensitive dictionary, loaded at construction from the
 * .GridView files directly in the cache's GridView folder, and writes or deletes one file per grid
 * view on each add, update and remove. Each file path is checked to stay inside that folder before
 * anything changes. FormRepository reads grid views through GetGridView.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace ALDANIX.Repository.quaroMex
{
    public class GridViewRepository
    {
        /// <summary>
        /// Shared by all instances and replaced by Fetch on every construction.
        /// </summary>
        private static ConcurrentDictionary<string, GridViewInfo> Records { get; set; }
        private string FileCacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "GridView") + System.IO.Path.DirectorySeparatorChar;

        private EntityManager Entities => SessionManager.GetManager();

        private CoreSettings Settings { get; }
        private IServiceProvider Services { get; }

        public GridViewRepository(CoreSettings settings, IServiceProvider services)
        {
            this.Settings = settings;
            this.Services = services;

            Fetch();
        }

        public IEnumerable<GridViewInfo> GetAll()
        {
            return Records.Values;
        }
        /// <summary>
        /// Returns null for an unknown key; the lookup ignores case.
        /// </summary>
        public GridViewInfo GetGridView(string key)
        {
            if (!Records.ContainsKey(key)) return null;
            return Records[key];
        }
        public void Add(GridViewInfo gridView)
        {
            gridView.DateStamp = DateTime.UtcNow;
            // The path is checked before the dictionary changes, so a key leading outside the
            // folder throws with nothing stored; an existing key keeps its old entry in memory
            // while its file is overwritten.
            string fileName = EnsureInCacheFolder(Path.Combine(FileCacheLocation, $"{gridView.Key}.GridView"));
            Records.TryAdd(gridView.Key, gridView);
            FileCache.DumpToFile(fileName, gridView);
        }
        public void Update(GridViewInfo gridView)
        {
            gridView.DateStamp = DateTime.UtcNow;
            string fileName = EnsureInCacheFolder(Path.Combine(FileCacheLocation, $"{gridView.Key}.GridView"));

            GridViewInfo existing;
            // An unknown key is only written to file and appears in memory after the next load;
            // TryUpdate succeeds only if the entry wasn't replaced in between.
            if (Records.TryGetValue(gridView.Key, out existing))
            {
                Records.TryUpdate(existing.Key, gridView, existing);
            }

            FileCache.DumpToFile(fileName, gridView);
        }
        public void Remove(string key)
        {
            // The path comes from the key as passed and is checked before removal; the file is
            // deleted only when the key was found in memory, and upper-casing doesn't change the
            // match because the dictionary ignores case.
            string fileName = EnsureInCacheFolder(Path.Combine(FileCacheLocation, $"{key}.GridView"));
            GridViewInfo removedInfo;
            if (Records.TryRemove(key.ToUpper(), out removedInfo))
            {
                FileCache.DeleteFile(fileName);
            }
        }

        /// <summary>
        /// Full paths resolve ".." segments, the added trailing separator stops a sibling folder
        /// name from passing the prefix test, and the comparison is case-sensitive.
        /// </summary>
        private string EnsureInCacheFolder(string path)
        {
            string basePath = Path.GetFullPath(FileCacheLocation);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(path).StartsWith(basePath, StringComparison.Ordinal))
                throw new ArgumentException("File name is outside the cache folder.");

            return path;
        }

        private void Fetch()
        {
            Records = new ConcurrentDictionary<string, GridViewInfo>(StringComparer.OrdinalIgnoreCase);

            if (!Directory.Exists(FileCacheLocation))
            {
                Directory.CreateDirectory(FileCacheLocation);
            }

            // Searches the top folder only, so grid view files in subfolders are never loaded.
            foreach (string file in Directory.GetFiles(FileCacheLocation, "*.GridView"))
            {
                var r = FileCache.LoadFromFile<GridViewInfo>(file);

                Records.TryAdd(r.Key, r);
            }

        }
    }
}
