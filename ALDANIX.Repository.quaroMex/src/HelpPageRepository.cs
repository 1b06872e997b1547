/*
 * Holds a single help-page record in a static field, loaded at construction from
 * HelpPageRepository.json in the cache folder. Update replaces the record and rewrites the whole
 * file.
 */
using System.Collections.Concurrent;
using ALDANIX.Business;
using ALDANIX.Business.Settings;

namespace ALDANIX.Repository.quaroMex
{
    using ALDANIX.Business;

    public class HelpPageRepository
    {
        private static HelpPageInfo _info;
        private CoreSettings Settings { get; set; }
        private string _fileCacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "HelpPageRepository.json");

        public HelpPageRepository(CoreSettings settings)
        {
            this.Settings = settings;

            Fetch();
        }

        public HelpPageInfo Get()
        {
            return _info;
        }
        public void Update(HelpPageInfo item)
        {
            _info = item;
            Dump();
        }

        private void Dump()
        {
            FileCache.DumpToFile(_fileCacheLocation, _info);
        }
        private void Fetch()
        {
            _info = FileCache.LoadFromFile<HelpPageInfo>(_fileCacheLocation);
            // When loading gives null, an empty record is used instead, so Get has a record to
            // return after construction.
            if (_info != null) return;
            _info = new HelpPageInfo();
        }
    }
}
