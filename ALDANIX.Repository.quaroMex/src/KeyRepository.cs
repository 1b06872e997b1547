using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ALDANIX.Business;
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Manages key records with unique identifiers and handles the generation of sequential keys.
    /// </summary>
    public class KeyRepository : Repository<KeyInfo>
    {
        /// <summary>
        /// A locking mechanism for concurrent key generation. Names ignore case, as the record
        /// lookup does.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> _locks = new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Determines the priority of synchronization for keys.
        /// </summary>
        protected override int PriorityOfSync => 100; //First to sync

        /// <summary>
        /// Retrieves the client code associated with this key repository.
        /// </summary>
        public string ClientCode => Settings.ClientCode;

        /// <summary>
        /// Sets up indices for the Name and Year fields to optimize lookup operations.
        /// </summary>
        protected override void AfterStartup()
        {
            // Lookups match on name, client code and the two-digit year, so each prefix gets its
            // own sequence for each year.
            AddIndex("Name", false, false);

            //Add index for the year field since we only want one identity sequence per year.
            AddIndex("Year", false, false);
        }

        /// Handles operations to execute after a record has been added or updated.
        protected override void AfterAddOrUpdate(KeyInfo item, UserInfo user, out bool canJournalize)
        {
            // Key counters change on every issue, so they are kept out of the change journal.
            canJournalize = false; //We don't want to journal this entity record as a change
        }

        /// <summary>
        /// Prevents the deletion of key records by setting the cancel flag.
        /// </summary>
        protected override void BeforeDelete(KeyInfo item, out bool cancel)
        {
            // Deleting a counter would let its sequence start again at 1 and issue duplicate keys,
            // so deletes are always cancelled.
            cancel = true; //Don't want this to be deleted.
        }

        /// <summary>
        /// Retrieves the next incrementing number for the specified key prefix, optionally incrementing the stored value.
        /// </summary>
        /// <param name="name">The prefix or name of the key.</param>
        /// <param name="addOne">Flag indicating whether to increment the stored sequence number.</param>
        /// <returns>The next sequence number.</returns>
        public long GetNextIncrement(string name, bool addOne = true)
        {
            // Two-digit UTC year, such as "25". A new year finds no record and starts again at
            // zero.
            var year = DateTime.UtcNow.ToString("yy");

            // One lock object per name serialises read, increment and save. Names differing only
            // in case share a lock, as the lookup ignores case.
            lock (_locks.GetOrAdd(name, (_) => new object()))
            {
                var keyInfo = GetRecord(name);
                if ((keyInfo == null))
                {
                    keyInfo = new KeyInfo
                    {
                        Name = name,
                        Identity = 0,
                        ClientCode = ClientCode,
                        Year = year,
                    };
                }
                long newValue = keyInfo.Identity + 1;
                if (addOne)
                {
                    keyInfo.Identity = newValue;
                    keyInfo.LastIssued = keyInfo.Identity.ToString();
                    AddOrUpdate(keyInfo);
                }
                // With addOne false the stored value is returned unchanged, not the incremented
                // one, so this peeks at the last issued number.
                return keyInfo.Identity;
            }
        }

        /// <summary>
        /// Generates the next unique key by incrementing the stored sequence number.
        /// </summary>
        /// <param name="name">The prefix used to construct the key.</param>
        /// <param name="store">Flag indicating whether to store the new key in the database.</param>
        /// <returns>The generated key as a string.</returns>
        public string GetNextKey(string name, bool store = true)
        {
            if (string.IsNullOrEmpty(name))
            {
                // With no prefix there is no sequence to use, so a random GUID is returned
                // instead.
                return System.Guid.NewGuid().ToString();
            }
            var year = DateTime.UtcNow.ToString("yy");
            var nextKey = string.Empty;

            lock (_locks.GetOrAdd(name, (_) => new object()))
            {
                var keyInfo = GetRecord(name);
                if ((keyInfo == null))
                {
                    keyInfo = new KeyInfo
                    {
                        Name = name,
                        Identity = 0,
                        ClientCode = ClientCode,
                        Year = year,
                    };
                }
                long newValue = keyInfo.Identity + 1;
                // The key is built before it is stored, so with store false the caller sees the
                // next key but the counter does not move.
                nextKey = MakeKey(keyInfo, newValue);
                if (store)
                {
                    keyInfo.Identity = newValue;
                    keyInfo.LastIssued = nextKey;
                    AddOrUpdate(keyInfo);
                }
                return nextKey;
            }
        }

        /// <summary>
        /// Constructs a key string from the key information and sequence number.
        /// </summary>
        /// <param name="info">The key information containing the prefix and year.</param>
        /// <param name="seq">Optional sequence number to be appended to the key.</param>
        /// <returns>The constructed key string.</returns>
        public string MakeKey(KeyInfo info, long seq = 0)
        {
            // A sequence of 0 means use the stored identity instead.
            if (seq == 0)
            {
                seq = info.Identity;
            }

            var format = new string('0', 7);

            // The number is padded to seven digits. For example, Name "LAB", client "X1", year
            // "25" and seq 42 give "LABX1250000042". Larger numbers just grow longer.
            return info.Name + info.ClientCode + info.Year + seq.ToString(format);
        }

        /// <summary>
        /// Retrieves the encryption keys from settings.
        /// </summary>
        /// <returns>A dictionary containing the encryption keys.</returns>
        public Dictionary<string, string> GetEncryptionKeys()
        {
            return new Dictionary<string, string> { { "EncKey", Settings.EncKey }, { "IV", Settings.IV } };
        }

        internal KeyInfo GetRecord(string prefix)
        {
            var year = DateTime.UtcNow.ToString("yy");
            // The name match ignores case. The year and client code must match exactly.
            return FetchFirst(x => x.Year == year && x.Name.ToLower() == prefix.ToLower() && x.ClientCode == ClientCode);
        }

        /// <summary>
        /// Sets the last used key number for a given prefix if the provided number is higher than the current stored number.
        /// </summary>
        /// <param name="prefix">The key prefix.</param>
        /// <param name="num">The new last used number.</param>
        internal void SetLastKey(string prefix, long num)
        {
            // The check and the write hold the per-name lock, as the issuing methods do.
            lock (_locks.GetOrAdd(prefix, (_) => new object()))
            {
                //Remember: We can only set the Key number to a higher number, never to a lower number.
                if (this.GetNextIncrement(prefix, false) >= num)
                {
                    // The counter can only move up. A number at or below the current one is ignored.
                    return;
                }
                var keyInfo = GetRecord(prefix);
                if ((keyInfo == null))
                {
                    keyInfo = new KeyInfo
                    {
                        Name = prefix,
                        Identity = num,
                        ClientCode = ClientCode,
                        Year = DateTime.UtcNow.ToString("yy"),
                    };
                }
                else
                {
                    keyInfo.Identity = num;
                }
                AddOrUpdate(keyInfo);
            }
        }

        /// <summary>
        /// Retrieves the last key used for a given prefix or generates a new one if none exists.
        /// </summary>
        /// <param name="name">The prefix of the key.</param>
        /// <returns>The last used key.</returns>
        public string GetLastKey(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return System.Guid.NewGuid().ToString();
            }
            var year = DateTime.UtcNow.ToString("yy");

            lock (_locks.GetOrAdd(name, (_) => new object()))
            {
                var keyInfo = GetRecord(name);
                if ((keyInfo == null))
                {
                    keyInfo = new KeyInfo
                    {
                        Name = name,
                        Identity = 0,
                        ClientCode = ClientCode,
                        Year = year,
                    };
                    // With no record yet this returns the zero key for this year and saves
                    // nothing.
                    return MakeKey(keyInfo);
                }
                return MakeKey(keyInfo, keyInfo.Identity);
            }
        }
    }
}
