/*
 * Keeps entity records in one password-protected LiteDB file per entity name, under the folder
 * given by Settings.CacheLocation, and also offers JSON helpers and status-code-to-label
 * conversions. Each read or write builds a connection string through GetConnectionString, which
 * derives the folder, the .Repo3 file path and the password from the entity name and the lazily
 * cached keys. It then opens a short-lived LiteRepository that is disposed before the call
 * returns. A repository file is given its Key, Stamp and LimsKey indexes the first time it is
 * created. Settings must be assigned before any call, because paths and keys are both read from
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using LiteDB;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using ALDANIX.Business.Encryption;

namespace ALDANIX.Repository.quaroMex
{
    public static class DataStorage
    {

        #region Setup

        /// <summary>
        /// Cache for the keys decoded from Settings; stays null until the KEYS getter first runs
        /// GetKeys.
        /// </summary>
        private static EncKeys _KEYS;

        /// <summary>
        /// Must be set before any storage call; StorageLocation and GetKeys dereference it with no
        /// null check.
        /// </summary>
        public static CoreSettings Settings { get; set; }
        /// <summary>
        /// Read fresh on every call, so changing Settings.CacheLocation redirects all later path
        /// building.
        /// </summary>
        public static string StorageLocation { get => Settings.CacheLocation;  }

        /// <summary>
        /// Lazy accessor: decodes the keys on first use and returns the same instance afterwards,
        /// so Settings.EncKey changes made after that first use are not picked up.
        /// </summary>
        private static EncKeys KEYS
        {
            get
            {
                if (_KEYS is null)
                {
                    _KEYS = GetKeys();
                }
                return _KEYS;
            }
        }
        /// <summary>
        /// Builds the same folder layout that GetConnectionString, KillRepository and the
        /// reindex-flag methods build inline, so all of them must change together.
        /// </summary>
        public static string GetRepositoryStorageFolder(string entityName)
        {
            return $"{StorageLocation}\\{entityName}";
        }
        public static string GetRepositoryStorageFilePath(string entityName)
        {
            return $"{GetRepositoryStorageFolder(entityName)}\\{entityName}.Repo3";
        }
        #endregion
        #region Read Methods

        /// <summary>
        /// The results are copied into a list before the using block disposes the repository, so
        /// callers can enumerate them after the file is closed.
        /// </summary>
        public static IEnumerable<T> GetAll<T>(string entityName)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                IEnumerable<T> data = rep.Query<T>().ToList();
                return data;
            }
        }
        public static IEnumerable<T> GetHot<T>(string entityName)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                // Fixed 90-day window compared against UTC now, and strictly greater than; the
                // overload taking a day count uses greater-or-equal.
                var q = LiteDB.Query.GT("Stamp", DateTime.UtcNow.AddDays(-90));
                return rep.Query<T>().Where(q).ToList();
            }
        }
        /// <summary>
        /// Remove the Reindex.now flag file and date/time stamp the file name. 
        /// </summary>
        /// <param name="entityName"></param>
        internal static void RemoveReindex(string entityName)
        {
            // The flag file is looked for in the entity's own storage folder, next to its .Repo3
            // file.
            var folder = $"{StorageLocation}\\{entityName}";
            var file = $"{folder}\\Reindex.Now";
            if (File.Exists(file) == false)
            {
                return;
            }
            // Path.ChangeExtension swaps ".Now" for ".Done" plus the local time in yyyy_MMM_dd
            // HHmm form, so CheckReindexFlag stops finding the flag and the renamed file records
            // when it was handled.
            var extn = $"Done{DateTime.Now:yyyy_MMM_dd HHmm}";
            var fileout = Path.ChangeExtension(file, extn);
            File.Move(file, fileout);
        }
        /// <summary>
        /// True only while a file named Reindex.Now sits in the entity's folder; RemoveReindex
        /// clears it by renaming.
        /// </summary>
        internal static bool CheckReindexFlag(string entityName)
        {
            var folder = $"{ StorageLocation}\\{entityName}";
            var file = $"{folder}\\Reindex.Now";
            if (File.Exists(file))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Both bounds are inclusive, and documents that are not EntityRecord never match.
        /// </summary>
        public static IEnumerable<T> GetCold<T>(string entityName, DateTime startDate, DateTime endDate)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                return rep.Fetch<T>(x => x is EntityRecord record && record.Stamp >= startDate && record.Stamp <= endDate).AsEnumerable<T>();
            }
        }
        public static IEnumerable<T> GetHot<T>(string entityName, int days)
        {
            // A value of zero means no time limit and falls back to GetAll.
            if (days == 0)
            {
                // Return EVERYTHING
                return GetAll<T>(entityName);
            }

            // For example, days = 30 gives ScanDays = -30 and a startDate 30 days before UtcNow;
            // records stamped at or after that moment are returned.
            var ScanDays = days * -1;
            var startDate = DateTime.UtcNow.AddDays(ScanDays);
            using (var rep = GetRepository<T>(entityName))
            {
                // Materialised with ToList before the repository is disposed at the end of the
                // using block.
                var query = rep.Query<T>()
                    .Where(x => x is EntityRecord record && record.Stamp >= startDate);
                rep.Fetch<T>(x => x is EntityRecord record && record.Stamp >= startDate);
                return query.ToList();
            }
        }
        /// <summary>
        /// Returns true only when at least one document was deleted; a missing key gives false.
        /// </summary>
        internal static bool Remove<T>(string entityName, string key)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                // The key is upper-cased before comparing, so only records whose stored Key is
                // upper case can match.
                if (rep.Delete<T>(x => x is EntityRecord record && record.Key == key.ToUpper()) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lookup by the record's Key, upper-cased as in Remove; returns default(T) when nothing
        /// matches.
        /// </summary>
        public static T Find<T>(string entityName, string key)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                var data = rep.FirstOrDefault<T>(x => x is EntityRecord record && record.Key == key.ToUpper());
                if (data is null)
                {
                    return default(T);
                }
                return data;
            }
        }
        /// <summary>
        /// Returns whichever document the collection yields first, or default(T) for an empty
        /// collection; there is no filter or ordering.
        /// </summary>
        public static T First<T>(string entityName)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                var data = rep.FirstOrDefault<T>();
                return data;
            }
        }
        public static T FirstOrDefault<T>(string entityName, Expression<Func<T, bool>> predicate)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                var data = rep.FirstOrDefault<T>(predicate);
                if (data is null)
                {
                    return default(T);
                }
                return data;
            }
        }
        /// <summary>
        /// Matches on the Guid Id rather than the string Key.
        /// </summary>
        private static T FindID<T>(string entityName, Guid id)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                var data = rep.FirstOrDefault<T>(x => x is EntityRecord record && record.Id == id);
                if (data is null)
                {
                    return default(T);
                }
                return data;
            }
        }

        /// <summary>
        /// Passes the caller's expression straight to LiteDB and returns the list it produces.
        /// </summary>
        public static List<T> Fetch<T>(string entityName, Expression<Func<T, bool>> predicate)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                var data = rep.Fetch(predicate);
                if (data is null)
                {
                    return null;
                }
                return data;
            }
        }
        /// <summary>
        /// Runs a prebuilt LiteDB Query object, such as Query.GT, against the entity's collection.
        /// </summary>
        public static IEnumerable<T> Query<T>(string entityName, Query query)
        {
            using (var rep = GetRepository<T>(entityName))
            {
                return rep.Fetch<T>(query);
            }
        }


        /// <summary>
        /// Partial keys are wrapped in angle brackets and lower-cased before the substring search,
        /// so "abc", "ABC" and "&lt;ABC&gt;" all search LimsKey for "&lt;abc&gt;"; the first record
        /// containing it wins.
        /// </summary>
        public static T FindByClientKey<T>(string entityName, string partialkey)
        {

            using (var rep = GetRepository<T>(entityName))
            {
                var lowerKey = partialkey;
                if (!partialkey.StartsWith("<")) { lowerKey = $"<{partialkey}>"; }; // <abc> should be a global key
                lowerKey = lowerKey.ToLower();
                var data = rep.FirstOrDefault<T>(x => x is EntityRecord record && record.LimsKey.Contains(lowerKey));
                if (data is null)
                {
                    return default(T);
                }
                return data; ;
            }
        }

        #endregion


        #region Write Methods

        /// <summary>
        /// Non-EntityRecord values are refused with false and never written.
        /// </summary>
        public static bool Upsert<T>(string entityName, T record)
        {
            if (!(record is EntityRecord CoreRecord))
            {
                return false;
            }

            using (var rep = GetRepository<T>(entityName))
            {
                // Cleared before the write so the stored copy and the caller's object both read as
                // not dirty.
                CoreRecord.IsDirty = false;
                // Resolves the Id from any stored record with the same Key, so a re-sent record
                // updates the existing document rather than adding a second one with that Key.
                CheckId(entityName, record);
                return rep.Upsert(record);
            }
        }

        /// <summary>
        /// Deletes only the .Repo3 file; the entity folder and any flag files stay.
        /// </summary>
        private static void KillRepository(string entityName)
        {
            var folder = $"{StorageLocation}\\{entityName}";
            var file = $"{folder}\\{entityName}.Repo3";
            if (File.Exists(file) == false)
            {
                return;
            }

            File.Delete(file);
        }

        /// <summary>
        /// Opens its own database under Locker rather than a repository; with recreate set, the
        /// existing index is dropped first and EnsureIndex then builds it again.
        /// </summary>
        public static void AddIndex<T>(string entityName, string field, bool isUnique, bool recreate = false)
        {
            var connstr = GetConnectionString(entityName);
            lock (Locker)
            {
                using (var db = new LiteDatabase(connstr))
                {
                    var col = db.GetCollection<T>();
                    if (recreate)
                    {
                        col.DropIndex(field);
                    }
                    col.EnsureIndex(field, isUnique);
                }
            }
        }
        public static void DropIndex<T>(string entityName, string field)
        {
            var connstr = GetConnectionString(entityName);
            lock (Locker)
            {
                using (var db = new LiteDatabase(connstr))
                {
                    var col = db.GetCollection<T>();
                    col.DropIndex(field);
                }
            }
        }
        #endregion

        /// <summary>
        /// Return a Repo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entityName"></param>
        /// <param name="resetIndexes"></param>
        /// <returns></returns>
        public static LiteRepository GetRepository<T>(string entityName, bool resetIndexes = false)
        {
            // Builds the path and password and creates the entity folder when it does not exist.
            var connstr = GetConnectionString(entityName);

            // A missing file means a new database, so the standard indexes are created before any
            // repository opens it; Key is unique, Stamp and LimsKey are not.
            if (File.Exists(connstr.Filename) == false)
            {
                lock (Locker)
                {
                    using (var db = new LiteDatabase(connstr))
                    {
                        var col = db.GetCollection<T>();
                        col.EnsureIndex("Key", true);
                        col.EnsureIndex("Stamp", false);
                        col.EnsureIndex("LimsKey", false);
                    }
                }
            }
            else if (resetIndexes)
            {
                // Runs the same index setup on an existing file when the caller asks for it.
                lock (Locker)
                {
                    using (var db = new LiteDatabase(connstr))
                    {
                        var col = db.GetCollection<T>();
                        col.EnsureIndex("Key", true);
                        col.EnsureIndex("Stamp", false);
                        col.EnsureIndex("LimsKey", false);
                    }
                }
            }

            // The caller owns the returned repository and must dispose it, as every read and write
            // method here does with using.
            var retVal = new LiteRepository(connstr);
            return retVal;
        }

        /// <summary>
        /// Return an Engine, May have to dispose
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entityName"></param>
        /// <returns></returns>
        public static LiteEngine GetEngine<T>(string entityName)
        {
            // The engine belongs to a LiteDatabase created here and left open.
            var connstr = GetConnectionString(entityName);
            var db = new LiteDatabase(connstr);
            return db.Engine;
        }
        public static BsonMapper GetMapper<T>(string entityName)
        {
            var connstr = GetConnectionString(entityName);
            // The mapper is taken from a LiteDatabase created here and left open.
            var mapper = new LiteDatabase(connstr).Mapper;
            return mapper;
        }


        /// <summary>
        /// Return a LiteCollection<typeparamref name="T"/> Used only for copying DBs
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entityName"></param>
        /// <param name="resetIndexes"></param>
        /// <returns></returns>
        public static LiteCollection<T> GetDatabase<T>(string entityName, bool resetIndexes = false)
        {
            var connstr = GetConnectionString(entityName);

            // Combines the two index-setup cases of GetRepository into one test.
            if (File.Exists(connstr.Filename) == false || resetIndexes)
            {
                lock(Locker)
                {
                    using (var db = new LiteDatabase(connstr))
                    {
                        var col = db.GetCollection<T>();
                        col.EnsureIndex("Key", true);
                        col.EnsureIndex("Stamp", false);
                        col.EnsureIndex("LimsKey", false);
                    }
                }
            }

            // The collection stays bound to this database, which is not disposed here.
            var dat = new LiteDatabase(connstr);
            var col2 = dat.GetCollection<T>();
            return col2;
        }
        
        internal static string GetLiteKey()
        {
            return KEYS.Lite;
        }
        /// <summary>
        /// Gives the same per-entity password that GetConnectionString puts into the connection
        /// string.
        /// </summary>
        internal static string GetScambled(string entityName)
        {
            return GetPW(KEYS.Lite, entityName);
        }
        internal static ConnectionString GetConnectionString(string entityName)
        {
            // The file is named after its entity inside a folder of the same name under
            // StorageLocation.
            var folder = $"{StorageLocation}\\{entityName}";
            var file = $"{folder}\\{entityName}.Repo3";
            GetKeys();
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            // Each entity file gets its own password, derived from the decoded key and the entity
            // name by GetPW.
            var pwd = GetPW(KEYS.Lite, entityName);
            var connstr = new ConnectionString($"Filename=\"{file}\";Password=\"{pwd}\"") { };

            return connstr;
        }

        /// <summary>
        /// Interleaves the two strings: it walks the longer one and, after each of its characters,
        /// appends the next character of the shorter one until entityName.Length - 1 of them have
        /// been used. Example with lite "abcd" and entityName "XY": the limit is one, so the result
        /// is "a", "X", "b", "c", "d", giving "aXbcd".
        /// </summary>
        private static string GetPW(string lite, string entityName)
        {
            if (string.IsNullOrEmpty(lite))
            {
                return "";
            }
            string pw = "";
            string longer = lite;
            string shorter = entityName;

            if (lite.Length < entityName.Length)
            {
                shorter = lite;
                longer = entityName;
            }
            int position = 0;
            foreach (char c in longer)
            {
                pw += c;
                if (position < entityName.Length - 1)
                {
                    pw += shorter[position];
                    position++;
                }
            }
            return pw;
        }

        /// <summary>
        /// Starts from Guid.Empty so an Id carried in from elsewhere is never reused; the Id
        /// becomes the stored one only when Find locates a record with the same Key.
        /// </summary>
        private static void CheckId<T>(string entityName, T rec)
        {
            if (rec is EntityRecord self)
            {
                self.Id = Guid.Empty;
                var key = self.Key;
                if (string.IsNullOrEmpty(key))
                {
                    return;
                }

                var data = DataStorage.Find<T>(entityName, key);
                if (!(data is null))
                {
                    self.Id = (data as EntityRecord).Id;
                    return;
                };
            }

        }


        /// <summary>
        /// Legacy Hack Method to convert V5 TK5 repos to V6
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entityName"></param>
        internal static void UpdateRepo2<T>(string entityName)
        {

            // The older .Repo2 file is expected in the same folder that the new .Repo3 file uses.
            var folder = $"{StorageLocation}\\{entityName}";
            var file = $"{folder}\\{entityName}.Repo2";
            if (Directory.Exists(folder) == false)
            {
                Directory.CreateDirectory(folder);
            }

            if (File.Exists(file) == false)
            {
                // NO old file / no action required
                return;
            }

            // Opening the new repository first also creates the .Repo3 file and its indexes when
            // missing.
            using (var newRepo = DataStorage.GetRepository<T>(entityName))
            {
                // The old file is opened with the decoded key itself as its password, not the
                // per-entity value from GetPW.
                using (var oldRepo = new LiteRepository(new ConnectionString($"Filename=\"{file}\";Password=\"{DataStorage.KEYS.Lite}\"") { }))
                {
                    foreach (var item in oldRepo.Query<T>().ToEnumerable())
                    {
                        // Copied with the repository's own Upsert, so CheckId and the IsDirty
                        // reset in DataStorage.Upsert are not applied.
                        newRepo.Upsert<T>(item);
                    }
                }
            }
            try
            {
                // Renaming the .Repo2 file makes the next call return early at the File.Exists
                // check; the catch ignores failures here so a finished copy is not reported as an
                // error.
                var file2 = Path.ChangeExtension(file, ".PreviousRepo2");
                File.Move(file, file2);
                File.Delete(Path.ChangeExtension(file, ".OLDRepo"));
                File.Delete(Path.ChangeExtension(file, ".dat"));
                File.Delete(Path.ChangeExtension(file, ".repo"));
                File.Delete(Path.ChangeExtension(file, ".dat.2"));
            }
            catch 
            {
                // do nothing
            }
        }
        /// <summary>
        /// Counts are kept as records in the shared "UPDATER" repository, one per entity name.
        /// </summary>
        private static void SaveUpdateCount(string entityName, int number)
        {
            using (var rep = DataStorage.GetRepository<EntityUpdateCountInfo>("UPDATER"))
            {
                // Looked up by the upper-cased entity name, the same form GetUpdateCount uses.
                var target = rep.Query<EntityUpdateCountInfo>().Where(x => x.Key == entityName.ToUpper()).FirstOrDefault();
                if (target is null)
                {
                    target = new EntityUpdateCountInfo { EntityName = entityName, Key = entityName };
                }
                target.RecordNumber = number;
                rep.Upsert(target);
            }
        }

        /// <summary>
        /// Returns 0 when no count has been stored for the entity.
        /// </summary>
        private static int GetUpdateCount(string entityName)
        {
            using (var rep = DataStorage.GetRepository<EntityUpdateCountInfo>("UPDATER"))
            {
                var target = rep.Query<EntityUpdateCountInfo>().Where(x => x.Key == entityName.ToUpper()).FirstOrDefault();
                if (target is null)
                {
                    return 0;
                }
                return target.RecordNumber;
            }
        }

        /// <summary>
        /// Indented output with ISO dates; RoundtripKind keeps each DateTime's Kind, so UTC stamps
        /// stay marked as UTC.
        /// </summary>
        public static string SerializeJson(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented,
                                                               new Newtonsoft.Json.JsonSerializerSettings
                                                               {
                                                                   DateFormatHandling = Newtonsoft.Json.DateFormatHandling.IsoDateFormat,
                                                                   DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.RoundtripKind
                                                               });
        }
        /// <summary>
        /// Without a target type, Newtonsoft returns its own JToken-based objects, used here
        /// through dynamic.
        /// </summary>
        public static dynamic DeserializeJson(string jsonText)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject(jsonText);
        }
        public static T DeserializeJson<T>(string jsonText)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(jsonText);
        }


        /// <summary>
        /// When no key is configured the result has null ByteKey, IV and Lite. Otherwise EncKey and
        /// IV are each decoded by TK5Cryptography and then base64-decoded into bytes, and the
        /// decoded key text is kept as Lite for building LiteDB passwords.
        /// </summary>
        private static EncKeys GetKeys()
        {
            if (string.IsNullOrEmpty(Settings.EncKey))
                return new EncKeys();

            var plain = TK5Cryptography.DecodeString(Settings.EncKey);
            var iv = TK5Cryptography.DecodeString(Settings.IV);

            var retVal = new EncKeys
            {
                ByteKey = Convert.FromBase64String(plain),
                IV = Convert.FromBase64String(iv),
                Lite = plain

            };
            return retVal;
        }

        /// <summary>
        /// Holds the decoded key material; only Lite is read in this class.
        /// </summary>
        private class EncKeys
        {
            public byte[] ByteKey { get; set; }
            public byte[] IV { get; set; }
            public string Lite { get; set; }
        }

        /// <summary>
        /// Record type stored in the "UPDATER" repository by SaveUpdateCount and read back by
        /// GetUpdateCount.
        /// </summary>
        public class EntityUpdateCountInfo : EntityRecord
        {
            public string EntityName { get; set; }
            public int RecordNumber { get; set; }
        }

        /// <summary>
        /// Matching ignores case because the value is upper-cased first; null or empty input and
        /// unknown codes come back unchanged, in their original casing. The same letter can mean
        /// different things across these converters: "U" is "Unentered" here, "Unreceived" for
        /// samples and "Unavailable" for tests.
        /// </summary>
        public static string ConvertResultStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var x = value.ToUpper();
            switch (x)
            {
                case "U":
                    return "Unentered";
                case "E":
                    return "Entered";
                case "M":
                    return "Modified";
                case "A":
                    return "Authorised";
                case "R":
                    return "Rejected";
                case "X":
                    return "Canceled";
                case "UNRECEIVED":
                    return "Unentered";
                case "CANCELLED":
                    return "Canceled";
                case "H":
                    return "On Hold";
                case "W":
                    return "Waiting for Prep";
                case "V":
                    return "Available";
                case "S":
                    return "Suspended";
                case "C":
                    return "Complete";
                case "I":
                    return "Inspection";
                default:
                    return value;
            }
        }
        /// <summary>
        /// Covers fewer codes than the other converters; for example "H" is not mapped here and is
        /// returned as given.
        /// </summary>
        public static string ConvertJobStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var x = value.ToUpper();
            switch (x)
            {
                case "V":
                    return "Available";
                case "C":
                    return "Complete";
                case "X":
                    return "Canceled";
                case "S":
                    return "Suspended";
                case "R":
                    return "Rejected";
                case "A":
                    return "Authorised";
                case "CANCELLED":
                    return "Canceled";
                default:
                    return value;
            }
        }
        /// <summary>
        /// Unlike ConvertResultStatus, the long form "UNRECEIVED" is not mapped here and is
        /// returned as given.
        /// </summary>
        public static string ConvertSampleStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var x = value.ToUpper();
            switch (x)
            {
                case "H":
                    return "On Hold";
                case "U":
                    return "Unreceived";
                case "W":
                    return "Waiting for Prep";
                case "V":
                    return "Available";
                case "S":
                    return "Suspended";
                case "C":
                    return "Complete";
                case "I":
                    return "Inspection";
                case "R":
                    return "Rejected";
                case "X":
                    return "Canceled";
                case "A":
                    return "Authorised";
                case "E":
                    return "Entered";
                case "M":
                    return "Modified";
                case "CANCELLED":
                    return "Canceled";
                default:
                    return value;
            }
        }
        /// <summary>
        /// "P" is mapped only by this converter, and "UNRECEIVED" maps to the same label as "U".
        /// </summary>
        public static string ConvertTestStatus(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            var x = value.ToUpper();
            switch (x)
            {
                case "U":
                    return "Unavailable";
                case "W":
                    return "Waiting for Prep";
                case "V":
                    return "Available";
                case "P":
                    return "In Progress";
                case "C":
                    return "Complete";
                case "I":
                    return "Inspection";
                case "A":
                    return "Authorised";
                case "R":
                    return "Rejected";
                case "S":
                    return "Suspended";
                case "X":
                    return "Canceled";
                case "E":
                    return "Entered";
                case "M":
                    return "Modified";
                case "UNRECEIVED":
                    return "Unavailable";
                case "CANCELLED":
                    return "Canceled";
                case "H":
                    return "On Hold";
                default:
                    return value;
            }
        }
        private static ConcurrentDictionary<string, object> WriteLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Serialises index creation and index changes across threads, so two callers cannot build
        /// the same indexes at once; ordinary reads and writes do not take it.
        /// </summary>
        private static readonly object Locker = new Object();
    }
}
