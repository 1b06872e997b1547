using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.Journals
{
    /// <summary>A change to sync with a client: which entity, which keys, what was done.</summary>
    public class SyncIndex
    {
        public string ALDANIXEntityName { get; set; }
        public DateTime Stamp { get; set; }
        public string CrudAction { get; set; }
        public int Priority { get; set; }
        public string SyncFrom { get; set; }
        public Dictionary<string, string> Keys { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The journal file name: entity and portal key.</summary>
        public string Title => $"{ALDANIXEntityName}.{GetKey("ALDANIX")}";

        public void SetKey(string client, string key)
        {
            Keys ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Keys[client] = key;
        }

        public string GetKey(string client)
        {
            if (Keys == null || client == null) return null;
            foreach (var pair in Keys)
                if (string.Equals(pair.Key, client, StringComparison.OrdinalIgnoreCase)) return pair.Value;
            return null;
        }
    }

    /// <summary>A change to sync with the whole record.</summary>
    public class SyncRecord : SyncIndex
    {
        public JObject EntityObject { get; set; }
    }
}
