/*
 * Answers a text search over a list of tests with their keys, ranked by plain case-insensitive
 * string matching. AddData replaces the list, sorted by name, and Search reads it.
 */
using ALDANIX.Business.Entity;

namespace ALDANIX.Repository.quaroMex
{
    using System;
    using System.Threading.Tasks;
    using System.Linq;
    using System.Collections.Generic;

    class GlobalSearchEngine : ISearchEngine
    {
        List<TestInfo> _all;
        Type _type;

        public GlobalSearchEngine(Type infoType)
        {
            _type = infoType;
        }

        public async Task AddData(List<TestInfo> data)
        {
            _all = data.OrderBy(x => x.Name).ToList();
        }

        /// <summary>
        /// Results come in five groups: names starting with the text, names containing it, test
        /// codes starting with it, test codes containing it, then descriptions containing it.
        /// Distinct keeps each key at its first place, so searching "ab" puts "Abacus" only in the
        /// first group even though it also matches the second.
        /// </summary>
        public List<string> Search(string text)
        {
            string searchText = text.ToUpper();
            var nameStartsWith = _all.Where(x => x.Name != null && x.Name.ToUpper().StartsWith(searchText));
            var nameContains = _all.Where(x => x.Name != null && x.Name.ToUpper().Contains(searchText));

            var testCodeStartsWith = _all.Where(x => x.TestCode != null && x.TestCode.ToUpper().StartsWith(searchText)).OrderBy(x => x.TestCode);
            var testCodeContains = _all.Where(x => x.TestCode != null && x.TestCode.ToUpper().Contains(searchText)).OrderBy(x => x.TestCode);

            var descriptionContains = _all.Where(x => x.Description != null && x.Description.ToUpper().Contains(searchText)).OrderBy(x => x.Name);

            var final = nameStartsWith.ToList();
            final.AddRange(nameContains);
            final.AddRange(testCodeStartsWith);
            final.AddRange(testCodeContains);
            final.AddRange(descriptionContains);

            return final.Select(i => i.Key).Distinct().ToList();
        }
    }
}
