using System;
using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business.Encryption;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace ALDANIX.Business.Entity
{
    /// <summary>
    /// Base of every stored entity: its keys, stamps and flags. Serialised in camel case, as the
    /// repositories read "key" back from JObject.FromObject(record).
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EntityRecord
    {
        private string _keyEncoded;
        private string _limsKey = string.Empty;

        public Guid Id { get; set; }
        public string Key { get; set; }
        /// <summary>
        /// Lower-case list of the client keys, each as "&lt;client|key&gt;". Never null, as the repositories
        /// search every record's LimsKey: LiteDB stores an empty string as null.
        /// </summary>
        public string LimsKey { get => _limsKey; set => _limsKey = value ?? string.Empty; }
        public DateTime Stamp { get; set; } = DateTime.UtcNow;
        public DateTime CreationDate { get; set; } = DateTime.UtcNow;
        public DateTime LastModified { get; set; }
        public bool IsDirty { get; set; }
        public bool HasPendingUpdate { get; set; }
        public virtual string Prefix { get; set; }
        public string ModelKey { get; set; }
        public string CoreVersion { get; set; }
        public string ClientKey { get; set; }
        public string CreatedByKey { get; set; }
        public string CreatedByName { get; set; }
        public int CommentsCount { get; set; }
        public bool HasErrors { get; set; }
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>The encoded key; an empty value is rebuilt from Key on the next read.</summary>
        public string KeyEncoded
        {
            get
            {
                if (string.IsNullOrEmpty(_keyEncoded) && !string.IsNullOrEmpty(Key))
                    _keyEncoded = TK5Cryptography.EncodeString(Key);
                return _keyEncoded;
            }
            set { _keyEncoded = value; }
        }

        /// <summary>The client keys held in LimsKey, client name to key.</summary>
        [JsonIgnore]
        public Dictionary<string, string> KeysAsDictionary
        {
            get
            {
                var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var token in (LimsKey ?? "").Split(new[] { '<', '>' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var parts = token.Split('|');
                    if (parts.Length == 2) keys[parts[0]] = parts[1];
                }
                return keys;
            }
        }

        /// <summary>Adds or replaces the key this record has in the named client.</summary>
        public void UpsertKey(string client, string key)
        {
            var keys = KeysAsDictionary;
            keys[client.ToLower()] = key.ToLower();
            LimsKey = string.Concat(keys.Select(k => $"<{k.Key.ToLower()}|{k.Value}>"));
        }
    }

    /// <summary>Marks a property whose change is not journalled.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoJournal : Attribute
    {
    }

    /// <summary>Marks a property whose change is audited, optionally waiting for approval.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class Auditable : Attribute
    {
        public bool RequireApproval { get; set; }
    }
}
