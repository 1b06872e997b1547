using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Business.Dashboard
{
    /// <summary>Everything the dashboard shows: tiles, charts, groupings, menu and announcements.</summary>
    public class DashboardPageInfo
    {
        public List<DashboardDisplayItem> Tiles { get; set; } = new List<DashboardDisplayItem>();
        public List<ChartInfo> Charts { get; set; } = new List<ChartInfo>();
        public List<DashboardGroupingInfo> Groupings { get; set; } = new List<DashboardGroupingInfo>();
        public List<DashboardDisplayItem> Menu { get; set; } = new List<DashboardDisplayItem>();
        public List<AnnouncementInfo> Announcements { get; set; } = new List<AnnouncementInfo>();

        /// <summary>The tiles, each read from its display item's JSON.</summary>
        public IEnumerable<TileInfo> GetTiles()
        {
            return (Tiles ?? new List<DashboardDisplayItem>()).Select(t => ReadItem<TileInfo>(t)).Where(t => t != null);
        }

        /// <summary>The menu items, each read from its display item's JSON.</summary>
        public IEnumerable<MenuItem> GetMenuItems()
        {
            return (Menu ?? new List<DashboardDisplayItem>()).Select(m => ReadItem<MenuItem>(m)).Where(m => m != null);
        }

        private static T ReadItem<T>(DashboardDisplayItem display) where T : class
        {
            if (display?.Item == null) return null;
            return JObject.FromObject(display.Item).ToObject<T>();
        }
    }

    /// <summary>A tile or menu entry of the dashboard: its key, its JSON and the counts it shows.</summary>
    public class DashboardDisplayItem
    {
        public string Key { get; set; }
        /// <summary>The item's own JSON (a TileInfo or MenuItem).</summary>
        public object Item { get; set; }
        public int Value { get; set; }
        public int ProgressValue { get; set; }
    }

    public class DashboardGroupingInfo
    {
        public string Key { get; set; }
    }

    /// <summary>
    /// A message shown between StartDate and ExpirationDate. HtmlText may hold "&lt;#Prop&gt;"
    /// markers that are replaced with the user's properties.
    /// </summary>
    public class AnnouncementInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string HtmlText { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime ExpirationDate { get; set; }
        /// <summary>Keys of the users who have seen it.</summary>
        public List<string> ViewByUsers { get; set; }
    }

    public class MenuItem
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public int DisplayOrder { get; set; }
        public Dictionary<string, string> Params { get; set; }
    }

    public class TileInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string GridViewKey { get; set; }
    }
}
