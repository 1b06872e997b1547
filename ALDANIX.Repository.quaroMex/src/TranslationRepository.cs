/*
 * Stores translations under a key built from language, namespace and translation key, and serves
 * them through the translation manager interface. AddOrUpdate looks up the record for that triple.
 * It either creates the record or copies in the new value, then passes it on as an upsert request.
 * Records without a translation key are rejected before saving. After saving, a record whose key
 * no longer matches its triple is removed.
 */
using ALDANIX.Business;
using ALDANIX.Business.Request;
using ALDANIX.Business.Translation;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ALDANIX.Repository.quaroMex
{
    public class TranslationRepository : Repository<Translation>, ITranslationManager
    {
   
        protected override void AfterStartup()
        {
            
        }

        public override Translation AddOrUpdate(Translation item)

        {
            var rec = GetByKey(item.LangKey, item.NameSpaceKey, item.TranslationKey);
            if(rec == null)
            {
                rec = new Translation(item.LangKey, item.NameSpaceKey, item.TranslationKey, item.TranslationValue);
            }
            else
            {
                rec.TranslationValue = item.TranslationValue;
            }
            var request = new UpsertRequest
            {
                Item = JObject.FromObject(rec)
            };

            // The argument is an UpsertRequest, so the overload that takes a request is chosen
            // instead of this method.
            return AddOrUpdate(request);
        }

        protected override int PriorityOfSync { get; }

        protected override void BeforeAddOrUpdate(Translation item, UserInfo user, out bool cancel)
        {
        
            // The literal string "null" is rejected the same way as an empty key.
            if(string.IsNullOrEmpty(item.TranslationKey) || item.TranslationKey == "null")
            {
                cancel = true;
                return;
            }

            item.IsDirty = false;
            
            cancel = false;
        }

        protected override void AfterAddOrUpdate(Translation item, UserInfo user, out bool canJournalize)
        {
            // Journaling is turned off for every translation save.
            canJournalize = false;
            var key = Translation.GenerateKey(item.LangKey, item.NameSpaceKey, item.TranslationKey);
            // If the record's stored key differs from the one generated from its three parts, the
            // entry under the stored key is removed.
            if (item.Key != key) 
            {
                Remove(item.Key);
            }
        }



        public IEnumerable<Translation> GetByNamespaceKey(string namespaceName, string langKey)
        {
            // The language match ignores case, but the namespace must match exactly. Entries with
            // an empty translation key are skipped.
            return Where(x => !String.IsNullOrEmpty(x.TranslationKey)).Where(x => x.LangKey.Equals(langKey,StringComparison.InvariantCultureIgnoreCase) &&  x.NameSpaceKey == namespaceName);
        }

        public IEnumerable<Language> GetLanguageList() => Services.GetRequiredService<LanguageRepository>().GetAll();

        public Translation GetTranslationByKey(string langKey, string translationKey, string nameSpaceKey) => GetByKey(langKey, nameSpaceKey, translationKey);

        public Translation GetByKey(string langKey, string namespaceKey, string translationKey)
        {
            var key = Translation.GenerateKey(langKey, namespaceKey, translationKey);
            return Find(key);
        }
    }
}
