/*
 * Serves users as UserInfo records by mirroring the users held in UsersRepository instead of its
 * own storage. Startup resolves that repository, then copies each user in under an upper-cased key
 * on a background task. Only after that copy is IsReady set. Saves of new users are forwarded to
 * UsersRepository with their temporary password, and dirty records are written back through it.
 */
using ALDANIX.Business;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace ALDANIX.Repository.quaroMex
{
    public class UserInfoRepository: Repository<UserInfo>
    {
        public UserInfoRepository()
        {
        }

        UsersRepository UserRepo { get; set; }

        protected override void AfterStartup()
        {
        }

        protected override void InitializeData()
        {
            // Polls once a second with no timeout, so startup waits as long as UsersRepository is
            // not ready.
            while (!this.UserRepo.IsReady)
                Thread.Sleep(1000);

            foreach (var item in UserRepo.GetAll())
            {
                var user = item.User;
                if (user == null)
                    continue;
                // Users without a key get an upper-case GUID before being added. TryAdd keeps the
                // first user when two keys collide.
                if (user != null && String.IsNullOrEmpty(user.Key))
                {
                    user.Key = Guid.NewGuid().ToString().ToUpper();
                }
                Repository<UserInfo>.Records.TryAdd(user.Key.ToUpper(), user);
            }
        }
        /// <summary>
        /// This method is async void, so callers cannot await it; IsReady is the signal that the
        /// copy has finished.
        /// </summary>
        public override async void Startup()
        {
            UserRepo = Services.GetRequiredService<IUserRepository>() as UsersRepository;
            HasStarted = true;
            await Task.Run(() => { InitializeData(); });
            AfterStartup();
            DataStorage = null;
            IsReady = true;
        }

        protected override int PriorityOfSync => 200;

        protected override UserInfo Update(UpsertRequest request)
        {
            return base.Update(request);
        }


        protected override UserInfo Add(UpsertRequest request)
        {
            return base.Add(request);
        }

        protected override void BeforeAddOrUpdate(UserInfo item, UserInfo user, out bool cancel)
        {
            if(String.IsNullOrEmpty(item.Key))
            {
                // An empty key marks a new user: the user is created in UsersRepository, and then
                // the temporary password is cleared from the item.
                UserRepo.Add(item, item.TempPassword);
                item.TempPassword = default;
            }
            cancel = false;
        }

        protected override void AfterAddOrUpdate(UserInfo item, UserInfo user, out bool canJournalize)
        {
            canJournalize = false;
        }

        protected override void BeforeDelete(UserInfo item, out bool cancel)
        {
            cancel = false;
        }

        protected override UserInfo SaveDirtyRecord(string action, UserInfo item)
        {
            // Re-saves the stored entry found by upper-cased key, not the item passed in, and
            // returns null if no entry is found.
            var result = UserRepo.FetchFirst(x => x.UserKey == item.Key.ToUpper());
            if (result != null)
            {
                UserRepo.AddOrUpdate(result, false);
            }
            return result?.User;
        }

        protected override void StoreData()
        {
        }

        public override Task RebuildDatabase()
        {
            return Task.Run(() =>
            {
                UserRepo.RebuildDatabase();
                return Task.CompletedTask;
            });
        }

        public override void Dump()
        {
            base.Dump();
            this.UserRepo.Dump();
        }

        
    }


    
}
