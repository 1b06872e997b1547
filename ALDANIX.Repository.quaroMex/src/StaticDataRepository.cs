/*
 * Keeps static value records as files in a folder named after the entity, under the configured
 * cache location. Startup loads every file matching *.EntityName, plus *.EntityName.ClientCode
 * when a client code is set. Each record is tagged with its file name as ModelKey, and that
 * ModelKey decides which file the record is written back to. StoreData rewrites each file that
 * holds changed records, AfterDelete rewrites or removes the affected file, and journaling is
 * turned off after every add, update and delete.
 */
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class StaticDataRepository : Repository<StaticValueInfo>
    {
        protected override int PriorityOfSync => 200;

        protected override void AfterStartup()
        {
            AddIndex("Category", false, false);
        }

        protected override void InitializeData()
        {
            var staticStorage = StorageLocation;
            var allRecs = new List<StaticValueInfo>();
            if (!Directory.Exists(staticStorage))
            {
                return;
            }

            var altFiles = Directory.GetFiles(staticStorage, "*." + EntityName); //  Ex: statics.entityname
            foreach (var altFile in altFiles)
            {
                var altRecords = FileCache.LoadFromFile<List<StaticValueInfo>>(altFile);
                foreach (var rec in altRecords)
                {
                    // Only the file name is kept, not the full path, so StoreData and AfterDelete
                    // can rebuild the path from StorageLocation.
                    rec.ModelKey = Path.GetFileName(altFile);
                }
                allRecs.AddRange(altRecords);
            }
            if (!string.IsNullOrEmpty(Settings.ClientCode))
            {
                // With a client code X, this also loads files ending in .EntityName.X, after the
                // shared files.
                var models = Directory.GetFiles(staticStorage, "*." + EntityName + "." + Settings.ClientCode);
                foreach (var model in models)
                {
                    var records = FileCache.LoadFromFile<List<StaticValueInfo>>(model);
                    foreach (var rec in records)
                    {
                        rec.ModelKey = Path.GetFileName(model);
                    }
                    allRecs.AddRange(records);
                }
            }

            if (allRecs.Count != 0)
            {
                // A record whose key is already present is not added again, so for a duplicate key
                // the first one loaded is kept.
                allRecs.ForEach((x) => PutInNewRecord(x));
            }
        }

        protected override void StoreData()
        {
            var staticStorage = StorageLocation;
            //  Record 'em in a list...
            var masterList = new List<StaticValueInfo>();
            foreach (var rec in Records.Values)
            {
                masterList.Add(rec);
            }

            // Takes one representative per ModelKey, so each file is handled once.
            var groups = masterList.GroupBy(x => x.ModelKey).Select(g => g.First()).ToList();
            foreach (var group in groups)
            {
                var file = group.ModelKey;
                var list = masterList.Where(x => x.ModelKey == file).ToList();

                //  Cache it all files to the cache location...
                var path = System.IO.Path.Combine(staticStorage, file ?? "");
                // A false IsDirty marks a record changed since its file was last written, because
                // BeforeAddOrUpdate clears it. Writing sets it back to true. If one of five
                // records in a file was edited, all five are written and marked, and the file is
                // skipped on later passes until something changes again.
                if (list.Any(it => !it.IsDirty))
                {
                    //  At least one of the elements is not dirty - dump the file...
                    list.ForEach((item) => item.IsDirty = true);
                    FileCache.DumpToFile(path, list);
                }
            }
        }

        protected override void BeforeAddOrUpdate(StaticValueInfo item, UserInfo user, out bool cancel)
        {
            if (string.IsNullOrEmpty(item.ModelKey))
            {
                // A record without a source file gets one named from its category; category Colors
                // gives Colors.StaticData.
                item.ModelKey = item.Category + ".StaticData";
            }
            item.IsDirty = false;
            cancel = false;
        }

        protected override void AfterAddOrUpdate(StaticValueInfo item, UserInfo user, out bool canJournalize)
        {
            // No journal entry is kept; changes reach disk only through the files written by
            // StoreData and AfterDelete.
            canJournalize = false;
        }

        protected override void AfterDelete(StaticValueInfo item, out bool canJournalize)
        {
            var file = item.ModelKey;
            // This runs after the delete, so the list holds the file's remaining records and is
            // written back over the file.
            var list = Records.Values.Where(x => x.ModelKey == file).ToList();

            //  Cache it all files to the cache location...
            var path = System.IO.Path.Combine(StorageLocation, file ?? "");
            if (list.Any())
            {
                FileCache.DumpToFile(path, list);
            }
            if (!Where(i => i.ModelKey == item.ModelKey).Any())
            {
                //  This is the last cache item for the model - delete the file...
                FileCache.DeleteFile(System.IO.Path.Combine(StorageLocation, item.ModelKey ?? ""));
            }

            canJournalize = false;
        }

        private string StorageLocation
        {
            get
            {
                // The folder is created on first read.
                var path = System.IO.Path.Combine(Settings.CacheLocation, EntityName);
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                return path;
            }
        }

        private bool PutInNewRecord(StaticValueInfo rec)
        {
            if (rec != null)
            {
                if (string.IsNullOrEmpty(rec.Key))
                {
                    // A record loaded without a key gets an uppercase GUID.
                    rec.Key = Guid.NewGuid().ToString().ToUpper();
                }
            }
            // Keys are stored uppercased. TryAdd returns false and keeps the existing record when
            // the key is already present.
            return Records.TryAdd(rec.Key.ToUpper(), rec);
        }
    }
}
