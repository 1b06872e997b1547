/*
 * Builds a Lifti full-text index over tests, keyed by test key; AddData fills it and Search runs
 * wildcard queries against it.
 */
using ALDANIX.Business.Entity;
using Lifti;
using Lifti.Querying;
using Lifti.Tokenization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    class GlobalSearchEngineUsingRanking : ISearchEngine
    {
        private FullTextIndex<string> _indexer;
        public GlobalSearchEngineUsingRanking(Type infoType)
        {
            // Name is indexed under five field names, Name through Name5, and only Description is
            // stemmed.
            this._indexer =
                new FullTextIndexBuilder<string>()
                    .WithObjectTokenization<TestInfo>
                    (
                        options => options
                            .WithKey(info => info.Key)
                            .WithField("Name", info => info.Name)
                            .WithField("Name2", info => info.Name)
                            .WithField("Name3", info => info.Name)
                            .WithField("Name4", info => info.Name)
                            .WithField("Name5", info => info.Name)
                            .WithField("TestCode", info => info.TestCode)
                            .WithField("Description", info => info.Description, options2 => options2.WithStemming(true))
                            .WithField("Category", info => info.Category)
                            .WithField("Authoriser", info => info.Authoriser)
                    )
                    .Build();
        }

        public async System.Threading.Tasks.Task AddData(List<TestInfo> data)
        {            
            List<TestInfo> dataOrdered = data.OrderBy(x => x.Name).ToList();
            foreach (TestInfo item in dataOrdered)
            {
                // Missing texts are set to empty strings on the passed items themselves before
                // indexing, so the caller's objects are changed.
                if(item.Description == null) item.Description = "";
                if(item.Name == null) item.Name = "";
                if(item.TestCode == null) item.TestCode = "";
                if (item.Category == null) item.Category = "";
                if (item.Authoriser == null) item.Authoriser = "";
                await _indexer.AddAsync(item);
            }
        }
    
        public List<string> Search(string searchText)
        {
            // The text is wrapped in wildcards joined by the or operator, so "blood" becomes
            // "blood* | *blood" and matches words that begin or end with it. Text containing "="
            // is taken as a field-qualified query and only gets a trailing wildcard, so
            // "TestCode=AB" becomes "TestCode=AB*".
            string text = searchText + "* | *" + searchText;
            if (searchText.Contains("="))
                text = searchText + "*";

            return
                _indexer
                .Search(text)
                .Select(i => i.Key).ToList();
        }
    }
}
