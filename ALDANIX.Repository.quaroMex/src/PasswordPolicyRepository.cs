/*
 * Keeps password recovery records in a static, case-insensitive dictionary and one password
 * policy, both loaded from JSON files in the cache location when the repository is built and
 * rewritten together after every change. Records get an upper-cased GUID key when none is given,
 * and lookups upper-case the key they are passed. ValidatePasswordPolicy checks a new password
 * against the current policy's length, character class, mask and user-name rules and returns one
 * message per broken rule.
 */
using ALDANIX.Business;
using ALDANIX.Business.SupportClasses;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using static ALDANIX.Business.Common;

namespace ALDANIX.Repository.quaroMex
{
    public class PasswordPolicyRepository
    {
        /// <summary>
        /// Static, so every instance shares the records, and each construction reloads them from
        /// disk.
        /// </summary>
        private static ConcurrentDictionary<string, PasswordRecovery> _records;
        private Business.Settings.CoreSettings Settings { get; set; }
        private PasswordPolicy _passwordPolicy { get; set; }
        private string CacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "PasswordRecoveriesRepository.json");
        private string PasswordPolicyCacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "PasswordPolicy.json");

        public PasswordPolicyRepository(Business.Settings.CoreSettings settings)
        {
            Settings = settings;
            Fetch();
        }

        /// <summary>
        /// Add a new entity record.
        /// </summary>
        /// <param name="item"></param>
        public void Add(PasswordRecovery item)
        {
            // A caller-supplied key is kept as given; the case-insensitive comparer still lets
            // Find and Remove locate it.
            if (string.IsNullOrEmpty(item.Key)) item.Key = Guid.NewGuid().ToString().ToUpper();
            // Local time, not UTC.
            item.CreationDate = DateTime.Now;
            // TryAdd ignores an existing key, leaving the old record in place, yet the files are
            // still rewritten.
            _records.TryAdd(item.Key, item);
            Dump();
        }

        public IEnumerable<PasswordRecovery> GetAll()
        {
            return _records.Values;
        }

        public IEnumerable<PasswordRecovery> GetActive(string userKey)
        {
            // Lazily evaluated over the live dictionary, so the result reflects records added or
            // removed later.
            return _records.Values.Where(i => !i.IsExpired && i.UserKey == userKey);
        }

        public PasswordRecovery Find(string key)
        {
            if (_records.ContainsKey(key.ToUpper()))
            {
                return _records[key.ToUpper()];
            }
            return null;
        }

        public void Remove(string key)
        {
            _records.TryRemove(key.ToUpper(), out var removed);
            Dump();
        }

        /// <summary>
        /// Update an entity record.
        /// </summary>
        /// <param name="item"></param>
        public void Update(PasswordRecovery item)
        {
            // TryUpdate replaces the record only when the stored value still equals the one just
            // read; a missing key changes nothing, though both files are rewritten.
            var current = Find(item.Key);
            _records.TryUpdate(item.Key.ToUpper(), item, current);
            Dump();
        }
        public PasswordPolicy GetPasswordPolicy()
        {
            return _passwordPolicy;
        }

        public void SetPasswordPolicy(PasswordPolicy passwordPolicy)
        {
            _passwordPolicy = passwordPolicy;
            Dump();
        }

        /// <summary>
        /// Returns the list of policy violations; empty if the password is valid
        /// </summary>
        public IEnumerable<string> ValidatePasswordPolicy(string newPassword, string userName)
        {
            // Counts every occurrence of each set character, so for input "a!!b" and set "!#" the
            // total is 2; a character listed twice in the set counts twice.
            int matches(string input, string set)
            {
                int total = 0;
                foreach (var c in set)
                {
                    total += input.Count(ss => ss == c);
                }
                return total;
            }

            var p = _passwordPolicy;
            var validationErrorMessages = new List<string>();            
            // When RestrictPassword is off, no rule is checked and the list comes back empty.
            if (p.RestrictPassword)
            {
                if (p.MinPasswordLength.HasValue)
                {
                    if (newPassword.Length < p.MinPasswordLength.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinPasswordLength} characters");
                    }
                }
                if (p.MaxPasswordLength.HasValue)
                {
                    if (newPassword.Length > p.MaxPasswordLength.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at most {p.MaxPasswordLength} characters");
                    }
                }

                // Each regex match is one character, so for "Ab12" the counts are 1 upper case, 1
                // lower case, 2 alpha and 2 numeric; only ASCII letters and digits count.
                string digitCharacters      = "[0-9]";
                string alphaCharacters      = "[a-zA-Z]";
                string alphaNumCharacters   = "[0-9a-zA-Z]";
                string lowerCaseCharacters  = "[a-z]";
                string upperCaseCharacters  = "[A-Z]";
                string specialCharacters = "`~!@#$%^&*()_+-={}|:\";'<>?,./[]";
                // A custom set replaces the default one entirely rather than adding to it.
                if (!string.IsNullOrEmpty(p.SpecialCharactersSet))
                {
                    specialCharacters = p.SpecialCharactersSet;
                }

                if (p.MinNumericCharacters.HasValue)
                {
                    if (Regex.Matches(newPassword, digitCharacters).Count < p.MinNumericCharacters.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinNumericCharacters.Value} numeric characters");
                    }
                }
                if (p.MinAlphaCharacters.HasValue)
                {
                    if (Regex.Matches(newPassword, alphaCharacters).Count < p.MinAlphaCharacters.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinAlphaCharacters.Value} alpha characters");
                    }
                }
                if (p.MinLowerCaseCharacters.HasValue)
                {
                    if (Regex.Matches(newPassword, lowerCaseCharacters).Count < p.MinLowerCaseCharacters.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinLowerCaseCharacters.Value} lower case characters");
                    }
                }
                if (p.MinUpperCaseCharacters.HasValue)
                {
                    if (Regex.Matches(newPassword, upperCaseCharacters).Count < p.MinUpperCaseCharacters.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinUpperCaseCharacters.Value} upper case characters");
                    }
                }

                if (p.MinSpecialCharacters.HasValue)
                {
                    if (matches(newPassword, specialCharacters) < p.MinSpecialCharacters.Value)
                    {
                        validationErrorMessages.Add($"Password must contain at least {p.MinSpecialCharacters.Value} special characters");
                    }
                }

                if (!string.IsNullOrEmpty(p.PasswordMask))
                {
                    // Each mask letter stands for one character of its class, anchored to the
                    // whole password. Example: "AA00" needs two letters followed by two digits.
                    // The special set goes in as a class of its characters, each escaped.
                    var mask = "^" + p.PasswordMask
                                .Replace("A", alphaCharacters)
                                .Replace("0", digitCharacters)
                                .Replace("X", alphaNumCharacters)
                                .Replace("S", "[" + Regex.Escape(specialCharacters).Replace("]", "\\]").Replace("-", "\\-") + "]") + "$";

                    // The replacements run A, 0, X, S in that order, so a class inserted by a
                    // later step only holds characters whose pass is done and is not rewritten;
                    // mask characters other than A, 0, X and S stay in the pattern as regex
                    // syntax.
                    if (!Regex.IsMatch(newPassword, mask))
                    {
                        validationErrorMessages.Add($"Password does not match mask: {p.PasswordMask}! (A = alpha char; 0 = num char; X = alphanum char; S = special char)");
                    }
                }

                if (p.MaxConsecutiveUserNameChars.HasValue)
                {
                    // A value of 0 turns this rule off.
                    if (p.MaxConsecutiveUserNameChars.Value != 0)
                    {
                        //get all substrings of length x from username 
                        //check if password contains any of those substrings (hence j consecutive characters not present in new password)
                       
                        var userNameParts = GetParts(userName.ToLower(), p.MaxConsecutiveUserNameChars.Value);
                        // Checked case-insensitively: for user name "jsmith" and 3, the parts are
                        // jsm, smi, mit and ith, so "Xsmi9" fails; a limit longer than the user
                        // name yields no parts and never fails.
                        if (userNameParts.Any(part => newPassword. ToLower().Contains(part)))
                        {
                            validationErrorMessages.Add($"Password can not have {p.MaxConsecutiveUserNameChars.Value} consecutive characters of username");
                        }
                    }
                }
            }

            return validationErrorMessages;
        }

        #region Private Methods

        private void Fetch()
        {
            _passwordPolicy = FileCache.LoadFromFile<PasswordPolicy>(PasswordPolicyCacheLocation);
            // Without a policy file a new PasswordPolicy is used.
            if (_passwordPolicy == null)
            {
                _passwordPolicy = new PasswordPolicy();
            }
            // A file loaded from disk gives back a dictionary with the default comparer, so its
            // entries are copied into one that ignores case (keys that clash by case keep the first).
            var records = FileCache.LoadFromFile<ConcurrentDictionary<string, PasswordRecovery>>(CacheLocation);
            _records = new ConcurrentDictionary<string, PasswordRecovery>(StringComparer.OrdinalIgnoreCase);
            // With no records file on disk, both files are written at once, including the policy.
            if (records == null)
            {
                Dump();
                return;
            }
            foreach (var item in records) _records.TryAdd(item.Key, item.Value);
        }

        /// <summary>
        /// Both files are rewritten on every call, even when only one of them changed.
        /// </summary>
        private void Dump()
        {
            FileCache.DumpToFile(PasswordPolicyCacheLocation, _passwordPolicy);
            FileCache.DumpToFile(CacheLocation, _records);
        }
        #endregion     

        internal static IEnumerable<string> GetParts(string value, int length)
        {
            // Yields value.Length - length + 1 substrings, one per start position; when length
            // exceeds the value's length nothing is yielded.
            for (int startPos = 0; startPos <= value.Length - length; startPos++)
            {
                yield return value.Substring(startPos, length);
            }
        }
    }
}
