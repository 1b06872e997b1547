/*
 * Supplies a generic entity repository with a DynamoDB client and decoded encryption keys. The
 * constructor stores the repository name and settings, then opens a client at once. OpenDatabase
 * builds that client from the DatabaseSetup dictionary and publishes it in Common.GlobalVaribles
 * under "DynamoConnection". The DB property prefers this driver's own client, then the shared one,
 * and reconnects only when neither exists. EncKEYS builds its keys from settings on first use, and
 * KEYS exposes them as a string dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Business.Encryption;
using ALDANIX.Business.DataRequest;
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;
using Amazon.DynamoDBv2;
using Amazon.DynamoDBv2.Model;
using Amazon.DynamoDBv2.DocumentModel;

namespace ALDANIX.Repository.quaroMex.DatabaseDrivers
{
    /// <summary>
    /// Represents a data driver backed by AWS DynamoDB.
    /// </summary>
    public partial class DynamoDriver<T> : IDataDriver<T>, IUpdate where T : EntityRecord
    {
        #region Fields
        private EncKeys _KEYS;
        private Dictionary<string, string> _keys;
        private AmazonDynamoDBClient _db;
        #endregion


        #region Properties
        /// <summary>
        /// Getter returns the local entry assemblys version number
        /// </summary>

        public string CoreVersion => Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        public string RepositoryName { get; }

        private CoreSettings Settings { get; }

        internal EncKeys EncKEYS
        {
            get
            {
                // Keys are derived once per driver and cached in _KEYS for later calls.
                if (_KEYS == null) { _KEYS = GetKeys(); }
                return _KEYS;
            }
        }
        public Dictionary<string, string> KEYS
        {
            get
            {
                if (_keys == null)
                {
                    // The case-insensitive comparer means two entries that differ only in case
                    // make Add throw on the first access.
                    _keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var keys = EncKEYS.CloneAs<Dictionary<string, string>>();
                    foreach (var item in keys)
                    {
                        _keys.Add(item.Key, item.Value);
                    }
                }
                // Each call returns a new dictionary cloned from EncKEYS, so changes to it do not
                // reach the cached keys.
                return EncKEYS.CloneAs<Dictionary<string, string>>();
            }
        }

        private AmazonDynamoDBClient DB
        {
            get
            {
                // A client this instance already holds wins over the shared one.
                if (_db != null) { return _db; }

                //  global connection stack
                if (Common.GlobalVaribles.ContainsKey("DynamoConnection"))
                {
                    Common.GlobalVaribles.TryGetValue("DynamoConnection", out object dbObj);
                    // If the stored object is not an AmazonDynamoDBClient, the cast gives null and
                    // the getter returns null.
                    _db = dbObj as AmazonDynamoDBClient;
                }
                else
                {
                    OpenDatabase();
                }

                return _db;
            }
        }
        #endregion

        #region Constructors
        public DynamoDriver(string repoName,CoreSettings settings)
        {
            this.RepositoryName = repoName;
            this.Settings = settings;

            // A failed connection is only logged; construction still succeeds and _db stays null.
            OpenDatabase();
        }

        #endregion

        #region Methods


        private bool OpenDatabase()
        {
            try
            {
                Dictionary<string, string> setup = Settings.RepositorySettings.DatabaseSetup;
                Amazon.RegionEndpoint region = Amazon.RegionEndpoint.USEast1;
                // A missing "RegionEndpoint" entry throws KeyNotFoundException, which the catch
                // below logs before returning false. Lowercasing lets "USWest2" match "uswest2",
                // and unknown names fall back to USEast1.
                switch (setup["RegionEndpoint"].ToLower())
                {
                    case "useast1":
                        region = Amazon.RegionEndpoint.USEast1;
                        break;
                    case "useast2":
                        region = Amazon.RegionEndpoint.USEast2;
                        break;
                    case "uswest1":
                        region = Amazon.RegionEndpoint.USWest1;
                        break;
                    case "uswest2":
                        region = Amazon.RegionEndpoint.USWest2;
                        break;
                    case "usgovcloudeast1":
                        region = Amazon.RegionEndpoint.USGovCloudEast1;
                        break;
                    case "usgovcloudwest1":
                        region = Amazon.RegionEndpoint.USGovCloudWest1;
                        break;
                    default:
                        region = Amazon.RegionEndpoint.USEast1;
                        break;
                }

                var _Secret = setup["Secret"];
                // A value with more than three '!' characters is treated as encoded and decoded.
                // For example, four '!' trigger decoding, while three leave the value as is.
                if (_Secret.Count(c => c == '!') > 3) { _Secret = _Secret.DecodeString(); }
                var _KeyId = setup["KeyId"];
                if (_KeyId.Count(c => c == '!') > 3) { _KeyId = _KeyId.DecodeString(); }

                _db = new AmazonDynamoDBClient(_KeyId, _Secret, region);
                // The update delegate runs only when the key already exists.
                Common.GlobalVaribles.AddOrUpdate("DynamoConnection", _db, (o, n) => { return ""; });
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing "Secret" or "KeyId" entry, ends here and yields
                // false.
                Common.Logger.LogError($"Error while trying to connect with AWS DynamoDB:\nError: {ex.Message}\nStack: DynamoDriver.CreateAWSConnection\nException: {ex.ToString()}");
            }
            return false;
        }

        private EncKeys GetKeys()
        {
            // Without an EncKey the driver works with an empty EncKeys rather than failing.
            if (string.IsNullOrEmpty(Settings.EncKey)) { return new EncKeys(); }

            string key = Settings.EncKey.DecodeString();
            string iv = Settings.IV.DecodeString();
            // EncKey and IV are decoded first and then read as base64. Text that is not valid
            // base64 throws FormatException, which is not caught here.
            byte[] keyBytes = Convert.FromBase64String(key);
            byte[] ivBytes = Convert.FromBase64String(iv);
            return new EncKeys
            {
                ByteKey = keyBytes,
                IV = ivBytes,
                Lite = key
            };
        }
        #endregion
    }
}
