/*
 * Stores TestInfo records and keeps each test's per-user favorite list in step with the IsFavorite
 * flag sent by the client. On save, the current user's key is added to or removed from
 * UsersFavorite according to that flag. SetFavorite works the other way, recomputing IsFavorite
 * for the requesting user from the stored list. TransformTests reshapes a request's tests into one
 * entry per name.
 */
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Business;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public class TestRepository : Repository<TestInfo>
    {
        DateTime UpdateStamp = DateTime.MinValue;
        protected override void AfterStartup()
        {
            AddIndex("Name", false, false);
            AddIndex("Category", false, false);
            AddIndex("TestGroup", false, false);

            // The full-text setup runs on a thread-pool task that is not awaited, so AfterStartup
            // returns before it finishes.
            _ = Task.Run(() => SetupFullTextEngine(typeof(TestInfo)));
        }

        protected override int PriorityOfSync => 200;

        protected override void BeforeAddOrUpdate(TestInfo item, UserInfo user, out bool cancel)
        {
            base.BeforeAddOrUpdate(item, user, out cancel);
            // Without a user there is no key to add or remove, so the favorite list is left as it
            // came in.
            if (user == null)
                return;
            if (item.IsFavorite)
            {
                if (!item.UsersFavorite.Contains(user.Key))
                    item.UsersFavorite.Add(user.Key);
            }
            else
            {
                if (item.UsersFavorite.Contains(user.Key))
                    item.UsersFavorite.Remove(user.Key);
            }
        }

        public void TransformTests(RepoCommandRequest request)
        {
            var json = JArray.FromObject(request.Data).ToString();
            var list = JsonConvert.DeserializeObject<List<TestInfo>>(json);

            // Tests sharing a name form one entry holding the keys of its Quant, Qual and Reflex
            // variants. If two tests in a group share a convention, only the first one's key is
            // kept, and a missing convention gives null.
            var output = list.GroupBy(t => t.Name).Select(u => new

            {
                Key = u.Key,
                v = u.Key,
                Children= new
                {
                    quant = u.FirstOrDefault(f => f.NamingConvention == "Quant")?.Key,
                    qual = u.FirstOrDefault(f => f.NamingConvention == "Qual")?.Key,
                    reflex = u.FirstOrDefault(f => f.NamingConvention == "Reflex")?.Key
                }
            });

            request.Data = output.ToList();
        }

        public void SetFavorite(RepoCommandRequest request)
        {
            var json = JArray.FromObject(request.Data).ToString();
            var list = JsonConvert.DeserializeObject<List<TestInfo>>(json);
            var key = request.CurrentUser.Key;
            foreach(var item in list)
            {
                item.IsFavorite = false;
                if (item.UsersFavorite.Contains(key))
                {
                    item.IsFavorite = true;
                }
            }

            request.Data = list;
        }
    }
}
