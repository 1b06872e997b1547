/*
 * Keeps role records in one process-wide concurrent dictionary that is mirrored to a JSON file in
 * the configured cache folder. The constructor loads that file, or creates it empty, and swaps the
 * loaded set into the shared dictionary. Add, Remove and Update stamp or change records and then
 * rewrite the whole file through Dump. Lookups match role keys without regard to case.
 * GetUserPermissions merges permissions across a user's roles, and GetRoleDetails renders one role
 * as a Markdown report of its settings and the items it is allowed to see.
 */
using ALDANIX.Business;
using ALDANIX.Business.Dashboard;
using ALDANIX.Business.DataRequest;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Settings;
using ALDANIX.Business.SupportClasses;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ALDANIX.Repository.quaroMex
{
    public class RolesRepository
    {
        private CoreSettings Settings { get; }

        /// <summary>
        /// Static, so every instance reads and writes the same set, and each new instance replaces
        /// it with a fresh load from disk. Fetch gives it a case-insensitive comparer.
        /// </summary>
        private static ConcurrentDictionary<string, RoleInfo> _records;
        private string CacheLocation
        {
            // The file sits directly inside Settings.CacheLocation as RolesRepository.json.
            get { return System.IO.Path.Combine(Settings.CacheLocation, "RolesRepository.json"); }
        }

        public RolesRepository(CoreSettings settings)
        {
            Settings = settings;
            // Fetch must run here because every other member reads _records.
            Fetch();
        }

        public void Add(RoleInfo item)
        {
            // The stamp is applied to the caller's object even when TryAdd rejects it.
            item.LastModified = DateTime.Now;
            // If a record with the same key already exists (ignoring case), TryAdd returns false
            // and the stored record stays as it was. Dump still rewrites the file.
            _records.TryAdd(item.Key, item);
            Dump();
        }

        public RoleInfo Find(string key)
        {
            // Scans the values and compares each record's own Key with a culture-aware,
            // case-insensitive match. It does not use the dictionary's hash lookup, and it returns
            // null when nothing matches.
            return _records.Values.FirstOrDefault(x => String.Equals(x.Key, key, StringComparison.CurrentCultureIgnoreCase));
        }

        public IEnumerable<RoleInfo> GetAll()
        {
            // Returns a copied list, so later adds and removes do not change what the caller
            // enumerates.
            return _records.Values.ToList();
        }

        public void Remove(string key)
        {
            RoleInfo removed;
            // The comparer already ignores case, so upper-casing only normalizes the key. A null
            // key throws here, and an unknown key removes nothing. The file is rewritten either
            // way.
            _records.TryRemove(key.ToUpper(), out removed);
            Dump();
        }

        public void Update(RoleInfo item)
        {
            item.LastModified = DateTime.Now;
            // The existing record is found by its Key value, in the same way as Find.
            var old = _records.Values.FirstOrDefault(x => String.Equals(x.Key, item.Key, StringComparison.CurrentCultureIgnoreCase));

            if (old != null)
            {
                // TryUpdate replaces the entry only if it still holds a value equal to old. A
                // concurrent change between the lookup and this call makes it do nothing. When no
                // record matches, Update does not insert the item.
                _records.TryUpdate(old.Key, item, old);
            }
            Dump();
        }

        public void Dump()
        {
            // Serializes the entire dictionary each time, so every mutation costs a full file
            // write.
            ALDANIX.Business.FileCache.DumpToFile(CacheLocation, _records);
        }

        public List<DashboardItemPermission> GetUserPermissions(UserInfo user)
        {
            var permissions = new List<DashboardItemPermission>();
            // user.Roles holds role keys. A key with no stored role is skipped. If two roles grant
            // the same item, its permission appears twice in the result.
            foreach (var role in user.Roles)
            {
                var record = Find(role);
                if (record != null)
                {
                    // Only dashboard, document and FAQ permissions are gathered. The grid, page,
                    // form and batch-upload lists are not included.
                    permissions.AddRange(record.DashboardItemPermissions);
                    permissions.AddRange(record.DocumentsPermissions);
                    permissions.AddRange(record.FAQPermissions);
                }
            }
            return permissions;
        }

        public string GetRoleDetails(RoleInfo role, DashboardPageInfo dashboard, HelpPageInfo help, IEnumerable<StaticValueInfo> pages, IEnumerable<FormInfo> forms, IEnumerable<BatchUploadInfo> batchUpload, IEnumerable<GridViewInfo> grids)
        {
            // The output is Markdown, and the first line asks the renderer for a table of
            // contents. Each section shows only items whose key equals a permission's UniqueId,
            // using an exact, case-sensitive match. For example, a tile with Key "T1" is listed
            // only if the role's DashboardItemPermissions contains UniqueId "T1".
            var output = new StringBuilder();

            output.AppendLine("[[_TOC_]]" );
            output.AppendLine( "");
            output.AppendLine("# Role Description:");
            // The description is wrapped in backticks so it renders as inline code.
            output.AppendLine("`"+role.Description+"`");
            output.AppendLine("## **Main Settings:**");
            output.AppendLine("|Main Settings Title|Value|");
            output.AppendLine("|--|--|");
            output.AppendLine("|Role Name|" + role.Name + "|");
            output.AppendLine("|Role Key|" + role.Key + "|");
            // Boolean flags are shown as the words checked or unchecked.
            var canExport = role.CanExport ? "checked" : "unchecked";
            output.AppendLine("|Can Export|" + canExport + "|");
            var adminApplicationEnabled = role.AdminApplicationEnabled ? "checked" : "unchecked";
            output.AppendLine("|Download admin app from the portal|" + adminApplicationEnabled + "|");
            // A null or empty key is shown as "-", so the table cell is never blank.
            var patientForm = string.IsNullOrEmpty(role.PatientFormKey) ? "-" : role.PatientFormKey;
            output.AppendLine("|Patient Form|" + patientForm + "|");
            var patientGrid = string.IsNullOrEmpty(role.PatientGridViewKey) ? "-" : role.PatientGridViewKey;
            output.AppendLine("|Patient Grid|" + patientGrid + "|");
            var patientOrdersGrid = string.IsNullOrEmpty(role.PatientOrdersGridViewKey) ? "-" : role.PatientOrdersGridViewKey;
            output.AppendLine("|Patient Orders Grid|" + patientOrdersGrid + "|");
            var userProfileForm = string.IsNullOrEmpty(role.UserProfileFormKey) ? "-" : role.UserProfileFormKey;
            output.AppendLine("|Profile form|" + userProfileForm + "|");

            output.AppendLine("## **Dashboard:**");
            output.AppendLine("### Dashboard Tiles");
            output.AppendLine("|Dashboard Tile Title|Key|");
            output.AppendLine("|--|--|");
           
            // Tiles and menu items keep the order GetTiles and GetMenuItems return. The charts,
            // announcements and later lists are sorted.
            dashboard.GetTiles().Where(t => role.DashboardItemPermissions.Any(p => p.UniqueId == t.Key)).Select(s => "|" + s.Title + "|" + s.Key + "|")
                .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Dashboard Menu");
            output.AppendLine("|Dashboard Menu Title|Key|");
            output.AppendLine("|--|--|");

            dashboard.GetMenuItems().Where(t => role.DashboardItemPermissions.Any(p => p.UniqueId == t.Key)).Select(s => "|" + s.Title + "|" + s.Key + "|")
                .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Dashboard Charts");
            output.AppendLine("|Dashboard Charts Title|Key|");
            output.AppendLine("|--|--|");
            dashboard.Charts.Where(t => role.DashboardItemPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c=>c.Title).Select(s => "|" + s.Title + "|" + s.Key + "|")
                .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Dashboard Announcements");
            output.AppendLine("|Dashboard Announcements Title|Key|");
            output.AppendLine("|--|--|");
            dashboard.Announcements.Where(t => role.DashboardItemPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Title).Select(s => "|" + s.Title +  "|" + s.Key + "|" )
                .ToList().ForEach(e => output.AppendLine(e));

            output.AppendLine("## **Help Page:**");
            output.AppendLine("### FAQ:");
            output.AppendLine("|FAQ Question|Answer|Key|");
            output.AppendLine("|--|--|--|");
            help.FAQ.Where(t => role.FAQPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Question).Select(s => "|" + s.Question + "|" + s.Answer + "|" + s.Key + "|")
               .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Help Page Documents:");
            output.AppendLine("|Help Page Document Title|Key|");
            output.AppendLine("|--|--|");
            help.Documents.Where(t => role.DocumentsPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Title).Select(s => "|" + s.Title + "|" + s.Key + "|" )
               .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("## **Portal Pages:**");
            output.AppendLine("### Data Grids:");
            output.AppendLine("|Data Grid Name|Description");
            output.AppendLine("|--|--|");
            grids.Where(t => role.GridPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Key).Select(s => "|" + s.Key + "|" + s.Description + "|")
              .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Pages:");
            output.AppendLine("|Page Title|Description|");
            output.AppendLine("|--|--|");
            // Pages match on Value rather than Key, and each row shows Display and then Value.
            pages.Where(t => role.PagePermissions.Any(p => p.UniqueId == t.Value)).OrderBy(c => c.Display).Select(s => "|" + s.Display + "|" + s.Value + "|")
              .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("## **Submission:**");
            output.AppendLine("### Forms:");
            output.AppendLine("|Form Title|Key|Description|");
            output.AppendLine("|--|--|--|");
            forms.Where(t => role.FormsPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Name).Select(s => "|" + s.Name + "|" + s.Key + "|" + s.Description + "|")
              .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("### Batch Upload:");
            output.AppendLine("|Batch Name|Key|Description|");
            output.AppendLine("|--|--|--|");
            batchUpload.Where(t => role.BatchUploadPermissions.Any(p => p.UniqueId == t.Key)).OrderBy(c => c.Name).Select(s => "|" + s.Name + "|" + s.Key + "|" + s.Description + "|")
              .ToList().ForEach(e => output.AppendLine(e));
            output.AppendLine("## **EPI:**");
            output.AppendLine("## Subscribed EPI Tests:");
            output.AppendLine("|Test|");
            output.AppendLine("|--|");
            // EPI tests come straight from the role and are sorted with the default string
            // ordering, not filtered by any catalogue.
            role.EpiTests.OrderBy(k=>k).ToList().ForEach(g => output.AppendLine($"|{g}|"));
            output.AppendLine("## EPI Template File Name:");
            output.AppendLine("|File Name|");
            output.AppendLine("|--|");
            output.AppendLine($"|{role.EpiEmailTemplateName}|");
            output.AppendLine("## **Requests:**");
            output.AppendLine("|Request|");
            output.AppendLine("|--|");
            // Only the keys of the overwritten data requests are listed, sorted.
            role.OverwrittenDataRequests.OrderBy(c=>c.Key)
               .ToList().ForEach(r => output.AppendLine("|" + r.Key + "|"));
            output.AppendLine("## **Allowed Reports:**");
            output.AppendLine("## Allowed Results Reports:");
            output.AppendLine("|Report Name|");
            output.AppendLine("|--|");
            role.AllowedResultReports.OrderBy(k => k).ToList().ForEach(r => output.AppendLine($"|{r}|"));
            return output.ToString();
        }
        private List<string> GetSelectedDashboardItemNames(List<DashboardItemPermission> permissions, DashboardPageInfo dashboard)
        {
            // Builds "Title(Key)" labels for the permissions, looking each UniqueId up in the
            // dashboard's Menu, Tiles and Announcements.
            List<string> output = new List<string>();
            foreach(var permission in permissions)
            {
                var menu = dashboard.Menu.FirstOrDefault(m => m.Key == permission.UniqueId);
                var tile = dashboard.Tiles.FirstOrDefault(m => m.Key == permission.UniqueId);
                var announcment = dashboard.Announcements.FirstOrDefault(m => m.Key == permission.UniqueId);
                if (menu != null)
                {
                    // Item is converted to a string and parsed again as JSON to get a typed
                    // MenuItem. Its Title and Key, not the outer entry's, form the label.
                    var menuitem = JsonConvert.DeserializeObject<MenuItem>(menu.Item.ToString());
                    output.Add(menuitem.Title+"("+menuitem.Key+")");
                }
                // A permission that matches both a menu entry and a tile adds two labels. An
                // announcement match adds none.
                if (tile != null)
                {
                    var tileitem = JsonConvert.DeserializeObject<TileInfo>(tile.Item.ToString());
                    output.Add(tileitem.Title + "(" + tileitem.Key + ")");
                }
            }
            return output;
        }




        private void Fetch()
        {
            // OrdinalIgnoreCase makes keys that differ only in case one entry. For example,
            // "Admin" and "ADMIN" collide, and TryAdd below keeps whichever comes first. The store
            // is filled before it replaces the shared one, so no Dump writes it half loaded.
            var store = new ConcurrentDictionary<string, RoleInfo>(StringComparer.OrdinalIgnoreCase);

            // When the file is missing, an empty one is written so that later loads find it.
            if (!System.IO.File.Exists(CacheLocation))
            {
                ALDANIX.Business.FileCache.DumpToFile(CacheLocation, store);
            }
            else
            {
                // The loaded dictionary is copied into store, and not used directly, so that
                // lookups use the case-insensitive comparer set above.
                var records = ALDANIX.Business.FileCache.LoadFromFile<ConcurrentDictionary<string, RoleInfo>>(CacheLocation);

                foreach (var item in records)
                {
                    store.TryAdd(item.Key, item.Value);
                }
            }
            // Assigning the fully loaded store in one step means other instances switch from the
            // old set to the new one at once.
            _records = store;
        }
    }
}
