/*
 * Builds an in-memory Lifti full-text index over TestInfo records keyed by Key, fills it through
 * AddData and answers wildcard queries through Search with the keys of matching records. Name is
 * indexed five times under different field names, and only Description is stemmed. Search finds
 * only records that AddData has already added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ALDANIX.Business;
using Lifti;
using ALDANIX.Business.Entity;
using Lifti.Tokenization;
using Lifti.Tokenization.TextExtraction;

namespace ALDANIX.Repository.quaroMex
{
    internal class FullTextSearchEngine
    {
        private readonly FullTextIndex<string> _indexer;

        public FullTextSearchEngine()
        {
            _indexer = new FullTextIndexBuilder<string>().WithObjectTokenization<TestInfo>(options =>
            {
                return options
                    .WithKey(info => info.Key)
                    .WithField("Name", info => info.Name)
                    .WithField("Name2", info => info.Name)
                    .WithField("Name3", info => info.Name)
                    .WithField("Name4", info => info.Name)
                    .WithField("Name5", info => info.Name)
                    .WithField("TestCode", info => info.TestCode)
                    .WithField("Description", info => info.Description, options2 => options2.WithStemming(true))
                    .WithField("Category", info => info.Category)
                    .WithField("Authoriser", info => info.Authoriser);
            }).Build();
        }

        public async Task AddData(List<TestInfo> data)
        {
            foreach (var c in data)
            {
                // Null text fields are set to empty strings on the caller's own objects before
                // indexing; Key is left as it is.
                if (c.Description == null)
                {
                    c.Description = "";
                }
                if (c.Name == null)
                {
                    c.Name = "";
                }
                if (c.TestCode == null)
                {
                    c.TestCode = "";
                }
                if (c.Category == null)
                {
                    c.Category = "";
                }
                if (c.Authoriser == null)
                {
                    c.Authoriser = "";
                }
                await _indexer.AddAsync(c);
            }
        }

        public List<string> Search(string searchText)
        {
            // For "abc" this gives "abc* | *abc", which matches words that start or end with abc.
            var Condition = $"{searchText}* | *{searchText}";
            // When searchText contains "=", only the prefix form is kept, so "Category=blood"
            // becomes "Category=blood*". searchText must not be null, because Contains is called
            // on it.
            if (searchText.Contains("="))
            {
                Condition = $"{searchText}*";
            }
            return _indexer.Search(Condition).Select(i => i.Key).ToList();
        }
    }
}
