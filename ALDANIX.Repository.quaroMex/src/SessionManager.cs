/*
 * Keeps an in-memory, process-wide table of logged-in sessions keyed by session id, and resolves
 * the caller's user from the current HTTP request. Configure must run before any other member,
 * because it creates the table and stores the context accessor and settings that the rest read.
 * The request-bound getters take the ASP.NET Core session id and look it up in the table. User
 * lookups also stamp the entry's LastActionStamp, which drives the five-minute active-session
 * window. Under maintenance mode, non-admin users are evicted and rejected.
 */
using ALDANIX.Business;
using ALDANIX.Business.EventArgs;
using ALDANIX.Business.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public static class SessionManager
    {
        /// <summary>
        /// Keys compare ignoring case, so an id stored by Add in any case is still found by the
        /// uppercased lookups in Find, Remove, Update and the user getters.
        /// </summary>
        private static ConcurrentDictionary<string, SessionInfo> _records;

        public static IHttpContextAccessor Context;

        private static CoreSettings Settings { get; set; }

        public static void Configure(IHttpContextAccessor context,
                                     CoreSettings settings)
        {
            _records = new ConcurrentDictionary<string, SessionInfo>(StringComparer.OrdinalIgnoreCase);
            Context = context;
            Settings = settings;
        }

        public static EntityManager GetManager()
        {
            var svcs = Context?.HttpContext?.RequestServices;
            // Resolves EntityManager from the current request's service provider, so outside a
            // request, where there is no HttpContext, this returns null rather than throwing.
            return svcs?.GetService<EntityManager>();
        }

        public static string GetBaseUrl()
        {
            return Context?.HttpContext.Request.Scheme + "://" +
                    Context?.HttpContext.Request.Host.Value.ToString() +
                    Context?.HttpContext.Request.PathBase.Value.ToString();
        }

        public static List<SessionInfo> GetActiveSessions()
        {
            // A session counts as active if it was touched within the last five minutes. A
            // LastActionStamp of 10:00 is active when checked at 10:04 and dropped at 10:06. Local
            // time is used on both sides, matching the stamps set in GetSessionUser and
            // GetSessionAdminUser.
            var check = DateTime.Now.AddMinutes(-5);
            return _records.Values.Where(x => x.LastActionStamp > check).ToList();
        }

        public static void LogoutUsers()
        {
            // Loops over a snapshot so entries can be removed during the loop; sessions whose user
            // is an admin are kept.
            foreach (var entry in _records.ToList())
            {
                if (!entry.Value.User.IsAdmin)
                {
                    Remove(entry.Key);
                }
            }
        }

        public static void Add(SessionInfo item)
        {
            if (string.IsNullOrEmpty(item.SessionId))
            {
                // A session without an id gets an uppercase GUID, so the key is never empty.
                item.SessionId = Guid.NewGuid().ToString().ToUpper();
            }
            // An existing entry with the same id, ignoring case, is replaced by the new item.
            _records.AddOrUpdate(item.SessionId, item, (key, oldUser) => oldUser = item);
        }

        /// <summary>
        ///  Gets all.
        /// </summary>
        /// <returns>An enumerator that allows foreach to be used to
        /// process all in this collection.</returns>
        public static IEnumerable<SessionInfo> GetAll()
        {
            return _records.Values;
        }

        public static SessionInfo Find(string sessionId)
        {
            var key = sessionId.ToUpper();
            if (_records.ContainsKey(key))
            {
                return _records[key];
            }
            return null;
        }

        public static void Remove(string sessionId)
        {
            var key = sessionId.ToUpper();
            _records.TryRemove(key, out var outItem);
        }

        public static void Update(SessionInfo item)
        {
            var key = item.SessionId.ToUpper();
            var oldItem = Find(key);
            // Replaces the entry only if it still holds the value just read by Find. If the id is
            // missing or the entry changed in between, nothing is written.
            _records.TryUpdate(key, item, oldItem);
        }

        public static UserInfo CurrentUser
        {
            get
            {
                try
                {
                    //  Get just the sessionid...
                    var sessionId = Context?.HttpContext?.Session?.Id;
                    if (sessionId == null)
                    {
                        return null;
                    }
                    //  Now, build out whole session info based on that...
                    var user = GetSessionUser(sessionId);
                    if (user == null)
                    {
                        return null;
                    }
                    //  Check for maintenance mode for users that are not admins...
                    if (ALDANIX.Business.Common.MaintenanceMode && !user.IsAdmin)
                    {
                        if (Context == null)
                        {
                            //  We should never get here, but rare situations may happen. Dont boot the person out...
                            return null;
                        }
                        else if (Context.HttpContext == null)
                        {
                            //  We should never get here, but rare situations may happen. Dont boot the person out...
                            return null;
                        }
                        else
                        {
                            //  Boot the user out of the system now...
                            Remove(sessionId);
                            throw new MaintenanceModeException();
                        }
                    }
                    //  All is well...
                    return user;
                }
                catch (Exception e)
                {
                    // The catch turns every other failure into a null user, but a maintenance-mode
                    // rejection must reach the caller, so it is thrown again as a new exception.
                    if (e is MaintenanceModeException)
                    {
                        throw new MaintenanceModeException();
                    }
                    return null;
                }
            }
        }

        public static UserInfo AdminUser
        {
            get
            {
                //  Get just the sessionid...
                var sessionId = Context.HttpContext?.Session?.Id;
                if (sessionId == null)
                {
                    return null;
                }
                //  Now, build out whole session info based on that...
                var user = GetSessionAdminUser(sessionId);
                if (user == null)
                {
                    return null;
                }
                return user;
            }
        }

        public static SessionInfo CurrentSession
        {
            get
            {
                //  Get just the sessionid...
                var sessionId = Context?.HttpContext?.Session?.Id;
                if (sessionId == null)
                {
                    return null;
                }
                //  Now, build out whole session info based on that...
                var session = Find(sessionId);
                if (session == null)
                {
                    return null;
                }
                return session;
            }
        }

        public static string GetThisSessionId()
        {
            var session = Context.HttpContext?.Session;
            if (session == null)
            {
                //  Rare case, but let it go for now...
                return "";
            }
            return session.Id;
        }

        public static UserInfo GetSessionUser(string sessionId)
        {
            var key = sessionId.ToUpper();
            if (!_records.ContainsKey(key))
            {
                return null;
            }
            // Each user lookup refreshes the stamp that GetActiveSessions uses to judge activity.
            _records[key].LastActionStamp = DateTime.Now;
            return _records[key].User;
        }

        public static UserInfo GetSessionAdminUser(string sessionId)
        {
            var key = sessionId.ToUpper();
            if (!_records.ContainsKey(key))
            {
                return null;
            }
            _records[key].LastActionStamp = DateTime.Now;
            // Returns the entry's AdminUser rather than User, after refreshing the stamp the same
            // way.
            return _records[key].AdminUser;
        }
    }
}
