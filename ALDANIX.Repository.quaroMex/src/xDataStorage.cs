/*
 * Keeps each entity type in its own password-protected LiteDB file at
 * CacheLocation\entityName\entityName.Repo3, opened in exclusive mode. Settings must be assigned
 * before any call, because both the storage path and the key loading read it. Each public
 * operation opens a repository through GetRepository, which sets up indexes when the file is new,
 * and disposes it when done. Upsert uses CheckId and Find to carry over the Id of a stored record
 * with the same Key. Keys are decoded from Settings once and then cached.
 */
using LiteDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Linq.Expressions;
using ALDANIX.Business.Settings;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Encryption;

namespace ALDANIX.Repository.quaroMex
{
    public static class xDataStorage
    {
        public static CoreSettings Settings { get; set; }
        public static string StorageLocation
        {
            get
            {
                return Settings.CacheLocation;
            }
        }

        /// <summary>
        /// This nested type is separate from the namespace-level EncKeys class. Inside xDataStorage
        /// the name resolves to it, and it has no CryptKey or AuthKey fallbacks.
        /// </summary>
        private class EncKeys
        {
            public byte[] ByteKey { get; set; }
            public byte[] IV { get; set; }
            public string Lite { get; set; }

        }
        private static EncKeys _KEYS;
        /// <summary>
        /// Keys are decoded on the first read and reused afterwards, so a later change to
        /// Settings.EncKey is not seen.
        /// </summary>
        private static EncKeys KEYS
        {
            get
            {
                if (_KEYS ==null)
                {
                    _KEYS = GetKeys();
                }
                return _KEYS;
            }
        }
        

        public static string GetRepositoryStorageFolder(string entityName)
        {
            return StorageLocation + @"\" + entityName;
        }
        public static string GetRepositoryStorageFilePath(string entityName)
        {
            return GetRepositoryStorageFolder(entityName) + @"\" + entityName + ".Repo3";
        }


        public static IEnumerable<T> GetAll<T>(string entityName)
        {
            try
            {
                using (var repo = GetRepository<T>(entityName))
                {
                    // ToList materialises the results before the using block disposes the
                    // repository, so callers never enumerate a closed database.
                    var res = repo.Query<T>().ToEnumerable().ToList();
                    return res;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public static T Find<T>(string entityName, string key)
        {
            T res;
            using (var repo = GetRepository<T>(entityName))
            {
                // The stored Key is compared with the upper-cased argument, so a record is found
                // only if its Key was saved in upper case. The key must not be null.
                res = repo.FirstOrDefault<T>(x => ((x as EntityRecord).Key == key.ToUpper()), null);
                if (res == null)
                {
                    return default(T);
                }
                return res;
            }
        }


        public static bool Upsert<T>(string entityName, T record)
        {
            // A record that is not an EntityRecord is rejected with false, and nothing is written.
            EntityRecord abstractObject = record as EntityRecord;
            if (abstractObject == null)
            {
                return false;
            }
            using (var repo = GetRepository<T>(entityName))
            {
                abstractObject.IsDirty = false;
                CheckId(entityName, record);
                // LiteDB's Upsert returns true when it inserted a new document and false when it
                // updated an existing one.
                return repo.Upsert<T>(record);
            }
        }


        /// <summary>
        /// The caller owns the returned repository and must dispose it. resetIndexes reruns the
        /// index setup on a file that already exists.
        /// </summary>
        public static LiteDB.LiteRepository GetRepository<T>(string entityName, bool resetIndexes = false)
        {
            ConnectionString connectionString = GetConnectionString(entityName);

            if (!System.IO.File.Exists(connectionString.Filename))
            {
                //entity doesnt exist

                //so we need to lock and create it 
                lock (new object())
                {
                    //t is what determines our collections name
                    //but it doesnt create it if it doesnt exist
                    //only if we try to access it
                    //so first make sure it exists
                    using (var db = new LiteDatabase(connectionString))
                    {
                        //fist lets make some indexes
                        var col = db.GetCollection<T>();
                        // Key is unique, so two records with the same Key cannot be stored. Upsert
                        // depends on CheckId reusing the existing Id.
                        col.EnsureIndex("Key", true);
                        col.EnsureIndex("Stamp", false);
                        col.EnsureIndex("LimsKey", false);
                    }
                }
            }
            else if (resetIndexes)
            {
                lock (new object())
                {
                    using (var db = new LiteDatabase(connectionString))
                    {
                        //fist lets make some indexes
                        var col = db.GetCollection<T>();
                        col.EnsureIndex("Key", true);
                        col.EnsureIndex("Stamp", false);
                        col.EnsureIndex("LimsKey", false);
                    }
                }
            }

            return new LiteDB.LiteRepository(connectionString);
        }

        internal static LiteDB.ConnectionString GetConnectionString(string entityName)
        {
            string folder = StorageLocation + @"\" + entityName;
            string path = folder + @"\" + entityName + ".Repo3";
            GetKeys();


            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // Because GetPW mixes in the entity name, each entity file gets a different password
            // from the same key string.
            var pw = GetPW(KEYS.Lite, entityName);
            LiteDB.ConnectionString connectionString = new LiteDB.ConnectionString("Filename=\"" + path + "\";Password=\"" + pw + "\"")
            {
                Mode = LiteDB.FileMode.Exclusive,
            };
            return connectionString;
        }
        static string GetPW(string lite, string entityName)
        {
            if (string.IsNullOrEmpty(lite))
            {
                return "";
            }
            string res = "";
            string first = lite;
            string second = entityName;
            if (lite.Length < entityName.Length)
            {
                second = lite;
                first = entityName;
            }
            int second_position = 0;
            // Each character of first is followed by the next character of second while
            // second_position is below entityName.Length - 1. For example, lite "abcd" and
            // entityName "XY" give "aXbcd".
            foreach (char item in first)
            {
                res += item.ToString();
                if (second_position < entityName.Length - 1)
                {
                    res += second[second_position].ToString();
                    second_position++;
                }
            }

            return res;
        }

        /// <summary>
        /// Id starts as Guid.Empty. When a stored record has the same Key, its Id is copied so the
        /// upsert targets that document. An empty Key leaves Id as Guid.Empty.
        /// </summary>
        static void CheckId<T>(string entityName, T rec)
        {
            (rec as EntityRecord).Id = Guid.Empty;
            string key = (rec as EntityRecord).Key;
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            T item = Find<T>(entityName, key);
            if (item != null)
            {
                (rec as EntityRecord).Id = (item as EntityRecord).Id;
            }

        }


        private static EncKeys GetKeys()
        {
            if (string.IsNullOrEmpty(Settings.EncKey))
            {
                return new EncKeys();
            }
            else
            {
                // EncKey and IV are decoded by TK5Cryptography and then Base64-decoded into bytes.
                // Lite keeps the intermediate string that GetPW uses. With no EncKey set, all
                // members stay null.
                string encoded_key = TK5Cryptography.DecodeString(Settings.EncKey);
                string encoded_iv = TK5Cryptography.DecodeString(Settings.IV);
                return new EncKeys() { ByteKey = Convert.FromBase64String(encoded_key), IV = Convert.FromBase64String(encoded_iv), Lite = encoded_key };
            }

        }

    }
}
