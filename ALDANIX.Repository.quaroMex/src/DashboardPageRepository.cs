/*
 * Keeps one process-wide copy of the dashboard page (tiles, charts, groupings, announcements and
 * menu items), loaded from per-item cache files and held both as an object and as a serialized
 * string. Each read deserializes that string into a fresh copy, so a caller can prune or edit its
 * copy without touching the shared state. The per-user reads drop every item whose Key is not
 * among the user's role permissions. Announcements are also filtered by their date window and have
 * user-property placeholders filled in. Writes go through Update, which rewrites the item files
 * and then reloads the shared state with Fetch.
 */
using ALDANIX.Business;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.Entity;
using ALDANIX.Business.SupportClasses;
using ALDANIX.Repository.quaroMex.Tier0;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using ALDANIX.Business.Settings;
using static ALDANIX.Business.Common;

namespace ALDANIX.Repository.quaroMex
{
    /// <summary>
    /// Storage and JsonPageInfo are static, so every instance shares them, and each new instance
    /// reloads them from disk in its constructor.
    /// </summary>
    public class DashboardPageRepository
    {
        /// <summary>
        /// The page as last loaded by Fetch; readers never use it directly but go through its
        /// serialized form in JsonPageInfo.
        /// </summary>
        static DashboardPageInfo Storage { get; set; }
        /// <summary>
        /// Source of every copy handed out; when empty, readers refill it from Storage before
        /// deserializing.
        /// </summary>
        static string JsonPageInfo { get; set; }
        static readonly object FetchLock = new object();

        /// <summary>
        /// The trailing separator matters: LoadAnnouncements swaps this prefix for
        /// AnnouncementCacheLocation inside full file paths, and both prefixes must end the same
        /// way for the file name to line up.
        /// </summary>
        private string FileCacheLocation { get { return System.IO.Path.Combine(Settings.CacheLocation, "Dashboard") + System.IO.Path.DirectorySeparatorChar; } }
        private string AnnouncementCacheLocation { get { return System.IO.Path.Combine(Settings.CacheLocation, "Announcement") + System.IO.Path.DirectorySeparatorChar; } }
        private IServiceProvider Services { get; }

        /// <summary>
        /// Fetched on every access rather than held, so each use gets whatever
        /// SessionManager.GetManager returns at that moment.
        /// </summary>
        private EntityManager Entities    { get { return SessionManager.GetManager(); } }
        /// <summary>
        /// Resolved from the container on each access rather than once in the constructor.
        /// </summary>
        private RolesRepository Roles { get { return Services.GetRequiredService<RolesRepository>(); } }
        private FacilityRepository Facilities { get { return Services.GetRequiredService<FacilityRepository>(); } }
        private CoreSettings Settings { get; }

        public DashboardPageRepository(CoreSettings settings, IServiceProvider services)
        {
            Settings = settings;
            Services = services;
            // Loading here means the shared page is replaced for every other instance as well.
            Fetch();
        }

        /// <summary>
        /// Returns an unfiltered copy in which every item is kept, including announcements with
        /// their ViewByUsers lists; SetAnnouncementsViewed edits this copy and passes it to Update.
        /// </summary>
        public DashboardPageInfo GetPageInformation()
        {
            if (string.IsNullOrEmpty(JsonPageInfo))
            {
                JsonPageInfo = FileCache.Serialize(Storage);
            }
            return FileCache.Deserialize<DashboardPageInfo>(JsonPageInfo);
        }

        /// <summary>
        /// Builds the dashboard for one user: in each of the five lists an item stays only if some
        /// permission has a UniqueId equal to the item's Key. Example: with permissions A and B,
        /// tile A and chart B stay while tile C is dropped.
        /// </summary>
        public DashboardPageInfo GetPageInformation(UserInfo user)
        {
            if (string.IsNullOrEmpty(JsonPageInfo))
            {
                JsonPageInfo = FileCache.Serialize(Storage);
            }
            var info = FileCache.Deserialize<DashboardPageInfo>(JsonPageInfo);

            var permissions = Roles.GetUserPermissions(user);

            // ToArray takes a snapshot, so items can be removed from the list while the loop runs.
            foreach (var item in info.Tiles.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Tiles.Remove(item);
                }
                TileInfo tile = ((JObject)item.Item).ToObject<TileInfo>();
            }
            foreach (var item in info.Charts.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Charts.Remove(item);
                }
            }
            foreach (var item in info.Groupings.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Groupings.Remove(item);
                }
            }
            foreach (var item in info.Announcements.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Announcements.Remove(item);
                }
                else if (item.StartDate > DateTime.UtcNow || item.ExpirationDate < DateTime.UtcNow)
                {
                    // Reached when the announcement is permitted but the current UTC time is
                    // before its StartDate or after its ExpirationDate; an announcement starting
                    // or expiring exactly now is kept.
                    info.Announcements.Remove(item);
                } else
                {
                    // Fills placeholders of the form <#PropertyName> from each public property of
                    // the user's runtime type, formatted by string interpolation, so a null value
                    // becomes an empty string. Example: if Key is 42, <#Key> becomes 42.
                    var props = user.GetType().GetProperties();
                    foreach(var prop in props)
                    {
                        item.HtmlText = item.HtmlText.Replace("<#" + prop.Name + ">"    , $"{prop.GetValue(user)}");
                    }
                }
            }

            foreach (var item in info.Menu.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Menu.Remove(item);
                }
            }

            return info;
        }

        /// <summary>
        /// Grants access when a permitted tile's GridViewKey equals key, or when a permitted menu
        /// item has key among its Params values. Both lists come from the per-user filters, so role
        /// permissions and the facility rule for menu items both apply.
        /// </summary>
        public bool UserHasAccess(UserInfo userInfo, string key)
        {
            var userInformation = GetPageInformation(userInfo); 
            var userNavigation = GetUserNavigation(userInfo);

            bool hasAccess = false;
            // Tile payloads are untyped objects, so each one is converted through JObject to read
            // its GridViewKey.
            if(userInformation.Tiles.Any(t => JObject.FromObject(t.Item).ToObject<Business.Dashboard.TileInfo>().GridViewKey == key))
            {
                hasAccess = true;
            }
            // A menu item without Params counts as no match.
            if(userNavigation.Any(t => t.Params?.ContainsValue(key) ?? false))
            {
                hasAccess = true;
            }

            return hasAccess;
        }

        /// <summary>
        /// Returns the user's permitted menu entries as MenuItem objects sorted by DisplayOrder.
        /// The result is lazy: Select and OrderBy run only when the caller enumerates it.
        /// </summary>
        public IEnumerable<MenuItem> GetUserNavigation(UserInfo user)
        {
            if (string.IsNullOrEmpty(JsonPageInfo))
            {
                JsonPageInfo = FileCache.Serialize(Storage);
            }
            var info = JSON.Deserialize<DashboardPageInfo>(JsonPageInfo);
            var permissions = Roles.GetUserPermissions(user);

            foreach (var item in info.Menu.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Menu.Remove(item);
                }
                else if (item.Key == "771cdae3-8644-49bb-89ee-2b15592e2096") //Business Documents
                {
                    // This entry stays only if at least one associated facility is found and has
                    // HasCNPJ set; with no associated facilities, or none found, it is removed.
                    bool remove = true;
                    foreach(string facKey in user.AssociatedFacilities)
                    {
                        FacilityInfo fac = Facilities.Find(facKey);
                        if (fac != null && fac.HasCNPJ)
                        {
                            remove = false; break;
                        }
                    }
                    if (remove)
                    {
                        info.Menu.Remove(item);
                    }
                }
            }
            // Each payload is turned back into JSON text with ToString and parsed as a MenuItem.
            return info.Menu.Select(item => FileCache.Deserialize<MenuItem>(item.Item.ToString())).OrderBy(i => i.DisplayOrder);
        }

        /// <summary>
        /// Returns permitted announcements whose window contains the current time, earliest
        /// StartDate first. With notViewedOnly set, announcements whose ViewByUsers list holds the
        /// user's Key are dropped too. ViewByUsers is cleared on each returned copy, so callers
        /// never see who else has viewed it.
        /// </summary>
        public IEnumerable<AnnouncementInfo> GetUserAnnouncements(UserInfo user, bool notViewedOnly = false)
        {
            if (string.IsNullOrEmpty(JsonPageInfo))
            {
                JsonPageInfo = FileCache.Serialize(Storage);
            }
            var info = JSON.Deserialize<DashboardPageInfo>(JsonPageInfo);
            var permissions = Roles.GetUserPermissions(user);

            foreach (var item in info.Announcements.ToArray())
            {
                if (!permissions.Any(p => p.UniqueId == item.Key))
                {
                    info.Announcements.Remove(item);
                }
                else if (item.StartDate > DateTime.UtcNow || item.ExpirationDate < DateTime.UtcNow)
                {
                    info.Announcements.Remove(item);
                }
                else
                {
                    // A null ViewByUsers means nobody has viewed it yet, so it is kept.
                    if(notViewedOnly && item.ViewByUsers != null && item.ViewByUsers.Contains(user.Key))
                    {
                        info.Announcements.Remove(item);
                    }
                    var props = user.GetType().GetProperties();
                    foreach (var prop in props)
                    {
                        item.HtmlText = item.HtmlText.Replace("<#" + prop.Name + ">", $"{prop.GetValue(user)}");
                    }
                    // Clears only the deserialized copy; Storage and the files keep the list.
                    item.ViewByUsers = null;
                }
            }
            return info.Announcements.ToList().OrderBy(i => i.StartDate);
        }

        /// <summary>
        /// Adds the user's Key to the ViewByUsers list of each announcement whose Key is in keys,
        /// skipping unknown keys and never adding the same Key twice. Because it starts from the
        /// full unfiltered page, Update then rewrites every item file, not only the announcements.
        /// </summary>
        public void SetAnnouncementsViewed(UserInfo user, IEnumerable<string> keys)
        {
            var info = GetPageInformation();
            foreach(var key in keys)
            {
                var item = info.Announcements.FirstOrDefault(a => a.Key == key);
                if(item != null)
                {
                    if(item.ViewByUsers == null)
                    {
                        item.ViewByUsers = new List<string>();
                    }
                    if (!item.ViewByUsers.Contains(user.Key))
                    {
                        item.ViewByUsers.Add(user.Key);
                    }
                }
            }

            Update(info);
        }

        /// <summary>
        /// Makes disk match the given page: for each kind it deletes all files with that extension,
        /// then writes one file per item named Key plus extension. Announcements go to their own
        /// folder and everything else goes to the dashboard folder.
        /// </summary>
        public void Update(DashboardPageInfo item)
        {
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            if (!System.IO.Directory.Exists(AnnouncementCacheLocation)) System.IO.Directory.CreateDirectory(AnnouncementCacheLocation);
            // Deleting first means an item that is missing from the given page has no file left
            // for the next load.
            foreach (string file in System.IO.Directory.GetFiles(FileCacheLocation, "*.Tile"))
            {
                System.IO.File.Delete(file);
            }
            foreach (var display in item.Tiles)
            {
                FileCache.DumpToFile(System.IO.Path.Combine(FileCacheLocation, display.Key + ".Tile"), display);
            }
            foreach (string file in System.IO.Directory.GetFiles(FileCacheLocation, "*.Chart"))
            {
                System.IO.File.Delete(file);
            }
            foreach (var display in item.Charts)
            {
                FileCache.DumpToFile(System.IO.Path.Combine(FileCacheLocation, display.Key + ".Chart"), display);
            }
            foreach (string file in System.IO.Directory.GetFiles(AnnouncementCacheLocation, "*.Announcement"))
            {
               System.IO.File.Delete(file);
            }
            foreach (var display in item.Announcements)
            {
                FileCache.DumpToFile(System.IO.Path.Combine(AnnouncementCacheLocation, display.Key + ".Announcement"), display);
            }
            foreach (string file in System.IO.Directory.GetFiles(FileCacheLocation, "*.GroupTile"))
            {
                System.IO.File.Delete(file);
            }
            foreach (var display in item.Groupings)
            {
                FileCache.DumpToFile(System.IO.Path.Combine(FileCacheLocation, display.Key + ".GroupTile"), display);
            }
            foreach (string file in System.IO.Directory.GetFiles(FileCacheLocation, "*.MenuItem"))
            {
                System.IO.File.Delete(file);
            }
            foreach (var display in item.Menu)
            {
                FileCache.DumpToFile(System.IO.Path.Combine(FileCacheLocation, display.Key + ".MenuItem"), display);
            }

            // Without this reload, reads would keep serving the page that was loaded before the
            // update.
            Fetch();
        }

        /// <summary>
        /// A null query yields 0 without touching the entity manager.
        /// </summary>
        public int GetRecordCount(Business.DataRequest.DataRequest query, UserInfo user)
        {
            if (query == null) return 0;

            // Blocks the calling thread until the asynchronous count completes.
            return Entities.LookupCount(query, null).GetAwaiter().GetResult();
        }

        public IEnumerable<object> GetData(Business.DataRequest.DataRequest query, UserInfo user)
        {
            // Same blocking wait as GetRecordCount, but query is passed on without a null check.
            return Entities.Lookup(query, null).GetAwaiter().GetResult();
        }

        void Fetch()
        {
            // One lock for every reload, and the page read before stays served until the new one
            // is complete.
            lock (FetchLock)
            {
                // Storage is replaced before the loaders run because each loader assigns its list
                // on it. JsonPageInfo is overwritten only after all five have finished.
                Storage = new DashboardPageInfo();
                LoadAnnouncements();
                LoadTiles();
                LoadCharts();
                LoadGroupTiles();
                LoadMenuItems();

                JsonPageInfo = JSON.Serialize(Storage);
            }
        }

        /// <summary>
        /// Announcement files may also sit in the dashboard folder. Each one found there is moved
        /// into the announcement folder, or deleted if that folder already has a file of the same
        /// name, so the copy already in the announcement folder wins. Only then is the announcement
        /// folder read.
        /// </summary>
        void LoadAnnouncements()
        {
            Storage.Announcements = new List<AnnouncementInfo>();
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            if (!System.IO.Directory.Exists(AnnouncementCacheLocation)) System.IO.Directory.CreateDirectory(AnnouncementCacheLocation);
            var dashFiles = System.IO.Directory.GetFiles(FileCacheLocation, "*.Announcement");
            var annFiles = System.IO.Directory.GetFiles(AnnouncementCacheLocation, "*.Announcement");
            foreach (var file in dashFiles)
            {
                // Both locations end in a separator and share the file name, so swapping the
                // prefix gives the target path.
                var newFile = file.Replace(FileCacheLocation, AnnouncementCacheLocation);
                if (!annFiles.Contains(newFile))
                {
                    System.IO.File.Move(file, newFile);
                }
                else
                {
                    System.IO.File.Delete(file);
                }
            }

            // Listed again because the moves above added files.
            annFiles = System.IO.Directory.GetFiles(AnnouncementCacheLocation, "*.Announcement");
            foreach (string fileName in annFiles)
            {
                // A file that fails to load is logged and skipped, so one bad file leaves the
                // other announcements loaded.
                try
                {
                    AnnouncementInfo item = FileCache.LoadFromFile<AnnouncementInfo>(fileName);
                    Storage.Announcements.Add(item);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error loading file " + fileName + " for Dashboard Announcements!" + "\nError: " + ex.Message + "\nStack: DashboardPageRepository.LoadAnnouncements\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Like every loader: reset the list, ensure the folder exists, load each matching file,
        /// and log and skip failures.
        /// </summary>
        void LoadTiles()
        {
            Storage.Tiles = new List<DashboardDisplayItem>();
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.Tile"))
            {
                try
                {
                    DashboardDisplayItem item = FileCache.LoadFromFile<DashboardDisplayItem>(fileName);
                    Storage.Tiles.Add(item);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error loading file " + fileName + " for Dashboard Tiles!" + "\nError: " + ex.Message + "\nStack: DashboardPageRepository.LoadTiles\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Loads *.Chart files from the dashboard folder into Storage.Charts.
        /// </summary>
        void LoadCharts()
        {
            Storage.Charts = new List<ChartInfo>();
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.Chart"))
            {
                try
                {
                    ChartInfo item = FileCache.LoadFromFile<ChartInfo>(fileName);
                    Storage.Charts.Add(item);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error loading file " + fileName + " for Dashboard Charts!" + "\nError: " + ex.Message + "\nStack: DashboardPageRepository.LoadCharts\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Loads *.MenuItem files from the dashboard folder into Storage.Menu.
        /// </summary>
        void LoadMenuItems()
        {
            Storage.Menu = new List<DashboardDisplayItem>();
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.MenuItem"))
            {
                try
                {
                    DashboardDisplayItem item = FileCache.LoadFromFile<DashboardDisplayItem>(fileName);
                    Storage.Menu.Add(item);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error loading file " + fileName + " for Dashboard Menu Items!" + "\nError: " + ex.Message + "\nStack: DashboardPageRepository.LoadMenuItems\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Loads *.GroupTile files from the dashboard folder into Storage.Groupings.
        /// </summary>
        void LoadGroupTiles()
        {
            Storage.Groupings = new List<DashboardGroupingInfo>();
            if (!System.IO.Directory.Exists(FileCacheLocation)) System.IO.Directory.CreateDirectory(FileCacheLocation);
            foreach (string fileName in System.IO.Directory.GetFiles(FileCacheLocation, "*.GroupTile"))
            {
                try
                {
                    DashboardGroupingInfo item = FileCache.LoadFromFile<DashboardGroupingInfo>(fileName);
                    Storage.Groupings.Add(item);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error loading file " + fileName + " for Dashboard Group Tiles!" + "\nError: " + ex.Message + "\nStack: DashboardPageRepository.LoadGroupTiles\n" + ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same lazy fill and fresh copy as the parameterless GetPageInformation.
        /// </summary>
        DashboardPageInfo CreatePageInfo()
        {
            if (string.IsNullOrEmpty(JsonPageInfo))
            {
                JsonPageInfo = FileCache.Serialize(Storage);
            }
            return FileCache.Deserialize<DashboardPageInfo>(JsonPageInfo);
        }
    }
}
