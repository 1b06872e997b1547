/*
 * Keeps batch requests in a shared in-memory dictionary mirrored by one file per request in a
 * BatchRequest folder under the cache location. Constructing the repository reloads every file
 * into a fresh dictionary. Add and Update write the file through each time, and Remove deletes the
 * file only when the key was found in memory.
 */
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Notifications;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using ALDANIX.Business;

namespace ALDANIX.Repository.quaroMex
{
    // List of Batch Request, locally stored
    public class BatchRequestRepository 
    {
        /// <summary>
        /// Static, so every instance reads and writes the same dictionary. Fetch builds it with a
        /// case-insensitive key comparer.
        /// </summary>
        private static ConcurrentDictionary<String, BatchRequestInfo> Records { get; set; }
        private string FileCacheLocation
        {
            // The trailing separator is harmless, because Path.Combine joins the file names onto
            // it.
            get { return System.IO.Path.Combine(Settings.CacheLocation, "BatchRequest") + System.IO.Path.DirectorySeparatorChar; }

        }

        private EntityManager Entities
        {
            get
            { return SessionManager.GetManager(); }
            
        }

        private CoreSettings Settings { get; }
        private IServiceProvider Services { get; }
        public BatchRequestRepository(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
            Fetch();
        }

        public IEnumerable<BatchRequestInfo> GetAll()
        {
            return Records.Values;
        }

        public BatchRequestInfo? Get(string key)
        {
            if (!Records.ContainsKey(key))
            {
                return null;
            }

            return Records[key];
        }

        public void Add(BatchRequestInfo request)
        {
            // If the key already exists, TryAdd keeps the in-memory record, while the file is
            // still rewritten with the new request.
            Records.TryAdd(request.Key, request);
            FileCache.DumpToFile(Path.Combine(FileCacheLocation, request.Key + ".BatchRequest"), request);
        }

        public void Update(BatchRequestInfo request)
        {
            
            // An unknown key is not added to memory, but its file is still written, so it appears
            // after the next reload. TryUpdate also leaves memory unchanged if another thread
            // replaced the entry after it was read.
            if (Records.TryGetValue(request.Key, out BatchRequestInfo old))
            {
                Records.TryUpdate(old.Key, request, old);
            }
            FileCache.DumpToFile(Path.Combine(FileCacheLocation, request.Key + ".BatchRequest"), request);

        }

        public void Remove(string key)
        {
            // The dictionary ignores case, so upper-casing does not change which entry is removed.
            // The file path uses the key as it was passed.
            if (Records.TryRemove(key.ToUpper(), out BatchRequestInfo removed))
            {
                FileCache.DeleteFile(Path.Combine(FileCacheLocation, key + ".BatchRequest"));
            }
        }

        private void Fetch()
        {
            // A new dictionary replaces the old one once it is filled, so readers never see it
            // half loaded; anything held only in memory by earlier instances is lost.
            var records = new ConcurrentDictionary<String, BatchRequestInfo>(StringComparer.OrdinalIgnoreCase);
            if (!Directory.Exists(FileCacheLocation))
            {
                Directory.CreateDirectory(FileCacheLocation);
            }
            string[] files = Directory.GetFiles(FileCacheLocation, "*.BatchRequest");

            foreach (string f in files)
            {
                // Every BatchRequest file is loaded. When two files carry the same key, the first
                // one read wins.
                BatchRequestInfo request = FileCache.LoadFromFile<BatchRequestInfo>(f);
                records.TryAdd(request.Key, request);
            }
            Records = records;
               
        }
    }
}
