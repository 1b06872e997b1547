/*
 * Keeps every data request definition in a static, case-insensitive dictionary loaded from
 * *.DataRequest files. A file whose name ends in the configured client code replaces the base
 * definition with the same Key. Reads hand out clones, and the role- and grid-view-aware overload
 * swaps in overriding filters and orderings. Add, Update and Remove change the dictionary and the
 * matching file together, and Update and Remove prefer the client-specific file when it exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Business.Entity;
using ALDANIX.Business.DataRequest;
using ALDANIX.Repository.quaroMex.Tier0;
using ALDANIX.Business.Settings;
using ALDANIX.Business;
using Microsoft.Extensions.DependencyInjection;

namespace ALDANIX.Repository.quaroMex
{
    public class DataRequestRepository
    {
        /// <summary>
        /// Static, so every instance shares it and each construction reloads it; keys compare with
        /// OrdinalIgnoreCase.
        /// </summary>
        static ConcurrentDictionary<string, DataRequest> Records { get; set; }

        private string FileCacheLocation { get { return System.IO.Path.Combine(Settings.CacheLocation, "DataRequest") + System.IO.Path.DirectorySeparatorChar; } }

        private EntityManager Entities
        {
            get { return SessionManager.GetManager(); }
        }

        private GridViewRepository GridViewRepo {
            get {
                return Services.GetRequiredService<GridViewRepository>();
            }
        }
        private CoreSettings Settings { get; }
        private IServiceProvider Services { get; }

        public DataRequestRepository(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
            Fetch();
        }

        /// <summary>
        /// Hands out the stored objects themselves, not clones as GetRequest does.
        /// </summary>
        public IEnumerable<DataRequest> GetAll()
        {
            return Records.Values;
        }
        /// <summary>
        /// Returns a clone, so callers can change it without touching the cached definition; a null
        /// or unknown key gives null.
        /// </summary>
        public DataRequest GetRequest(string dataRequestKey)
        {
            if (dataRequestKey == null) return null; 
            if (!Records.ContainsKey(dataRequestKey)) return null;

            return Records[dataRequestKey].Clone();
        }
        /// <summary>
        /// Overrides apply in order, role first and then grid view, and each replaces Filters and
        /// Orderings wholesale instead of merging. Example: filters F1 and F2, a role override with
        /// F3, then a grid view override with no filters end as an empty filter list. Other fields
        /// keep their stored values.
        /// </summary>
        public DataRequest GetRequest(string dataRequestKey, RoleInfo role, string gridViewKey = null)
        {
            if (dataRequestKey == null) return null;
            if (!Records.ContainsKey(dataRequestKey)) return null;
            DataRequest request = Records[dataRequestKey].Clone();
            if (role != null && role.OverwrittenDataRequests != null)
            {
                var possible = role.OverwrittenDataRequests.FirstOrDefault(r => r.Key == dataRequestKey)?.Clone();
                if (possible != null)
                {
                    // Reset first, so a null list in the override gives an empty list instead of
                    // keeping the base one.
                    request.Filters = new List<FieldFilterInfo>();
                    request.Orderings = new List<OrderingInfo>();
                    if (possible.Filters != null)
                    {
                        request.Filters = new List<FieldFilterInfo>(possible.Filters);
                    }
                    if (possible.Orderings != null)
                    {
                        request.Orderings = new List<OrderingInfo>(possible.Orderings);
                    }
                }
            }
            if (!string.IsNullOrEmpty(gridViewKey))
            {
                GridViewInfo gridView = GridViewRepo.GetGridView(gridViewKey);
                // The grid view's override is used only when its Overwritten flag is set.
                if(gridView != null && gridView.OverwrittenDataRequest != null && gridView.OverwrittenDataRequest.Overwritten)
                {
                    var possible = gridView.OverwrittenDataRequest.Clone();
                    if (possible != null)
                    {
                        request.Filters = new List<FieldFilterInfo>();
                        request.Orderings = new List<OrderingInfo>();
                        if (possible.Filters != null)
                        {
                            request.Filters = new List<FieldFilterInfo>(possible.Filters);
                        }
                        if (possible.Orderings != null)
                        {
                            request.Orderings = new List<OrderingInfo>(possible.Orderings);
                        }
                    }
                }
            }

            return request;
        }
        /// <summary>
        /// Stamps LastModified in UTC. TryAdd keeps an existing entry with the same Key in memory,
        /// yet the file is written either way, under the base name without the client code.
        /// </summary>
        public void Add(DataRequest dataRequest)
        {
            dataRequest.LastModified = DateTime.UtcNow;
            Records.TryAdd(dataRequest.Key, dataRequest);
            FileCache.DumpToFile(System.IO.Path.Combine(FileCacheLocation, dataRequest.Key + ".DataRequest"), dataRequest);
        }
        public void Update(DataRequest dataRequest)
        {
            dataRequest.LastModified = DateTime.UtcNow;
            // TryUpdate swaps only if the entry is still the one just read; a Key not already
            // present is not added, although its file is still written.
            if (Records.TryGetValue(dataRequest.Key, out DataRequest old))
                Records.TryUpdate(old.Key, dataRequest, old);

            string fileName = System.IO.Path.Combine(FileCacheLocation, dataRequest.Key + ".DataRequest");

            // Writes the client-specific file when it exists, because that is the file Fetch loads
            // last for this Key.
            if (System.IO.File.Exists(fileName + "." + Settings.ClientCode))
            {
                fileName = fileName + "." + Settings.ClientCode;
            }

            FileCache.DumpToFile(fileName, dataRequest);
        }
        public void Remove(string key)
        {
            // The dictionary match ignores case, while the file name is built from key exactly as
            // passed. Files are deleted only when an entry was actually removed.
            if (Records.TryRemove(key.ToUpper(), out DataRequest oldRequest))
            {
                var fileName = System.IO.Path.Combine(FileCacheLocation, key + ".DataRequest");
                if (System.IO.File.Exists(fileName + "." + Settings.ClientCode))
                {
                    FileCache.DeleteFile(fileName + "." + Settings.ClientCode);
                }
                else
                {
                    FileCache.DeleteFile(fileName);
                }
            }
        }

        /// <summary>
        /// Base files load first with TryAdd, then client-code files load with AddOrUpdate so they
        /// replace base entries. Example: with client code X, A.DataRequest.X replaces the entry
        /// loaded from A.DataRequest. Nothing is caught here, so a file that fails to load stops
        /// the load and the exception leaves the constructor.
        /// </summary>
        void Fetch()
        {
            Records = new ConcurrentDictionary<string, DataRequest>(StringComparer.OrdinalIgnoreCase);
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.DataRequest"))
            {
                DataRequest record = FileCache.LoadFromFile<DataRequest>(fileName);
                Records.TryAdd(record.Key, record);
            }
            if (!string.IsNullOrEmpty(Settings.ClientCode))
            {
                foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.DataRequest." + Settings.ClientCode))
                {
                    DataRequest dr = FileCache.LoadFromFile<DataRequest>(fileName);
                    Records.AddOrUpdate(dr.Key, dr, (string key, DataRequest old) =>
                    {
                        return dr;//replace;
                    });
                }
            }
        }
    }
}
