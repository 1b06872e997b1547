using System.Threading.Tasks;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Enums;
using ALDANIX.Business.Interfaces;
using ALDANIX.Repository.quaroMex;
using Xunit;

namespace LabWebPortal.Tests
{
    /// <summary>The program's start: its routes, entity store, keys and user store (issue 2).</summary>
    [Collection("Portal")]
    public class StartTests
    {
        [Fact]
        public async Task DoneRouteAnswersAfterStart()
        {
            using var portal = new Portal();
            var answer = await portal.CreateClient().GetStringAsync("/Account/Done");
            Assert.Contains("You have been Logged out of the System.", answer);
        }

        [Fact]
        public void RecordsAndKeysSurviveARestart()
        {
            string folder, key, lastKey;
            using (var portal = new Portal())
            {
                folder = portal.DataFolder;
                // Keeps the folder when this portal is disposed, so the second portal can open it.
                portal.KeepData = true;
                var saved = portal.Scoped<EntityManager>().AddOrUpdate("Facility", new FacilityInfo { Name = "North Lab" });
                key = saved.Key;
                lastKey = portal.Get<KeyRepository>().GetNextKey("TST");
            }

            // Opening the same folder stands for a restart over the stored data.
            using (var portal = new Portal(folder))
            {
                var found = (FacilityInfo)portal.Scoped<EntityManager>().Get("Facility", key);
                Assert.Equal("North Lab", found?.Name);
                var next = portal.Get<KeyRepository>().GetNextKey("TST");
                // The last seven characters are a counter; if the first portal handed out
                // ...0000041, the restart must give ...0000042, so the counter was persisted
                // rather than reset.
                Assert.Equal(long.Parse(lastKey.Substring(lastKey.Length - 7)) + 1, long.Parse(next.Substring(next.Length - 7)));
            }
        }

        [Fact]
        public void UserStoreLogsInOnlyWithTheRightPassword()
        {
            using var portal = new Portal();
            var users = portal.Get<UsersRepository>();
            // The plain password goes in apart from the user and is stored by Add.
            users.Add(new ALDANIX.Business.UserInfo { UserName = "jdoe", EmailAddress = "jdoe@lab.test", Status = UserStatus.Active }, "Secret#123");

            var store = portal.Get<IUserRepository>();
            Assert.Equal(LoginResult.Success, store.Login("jdoe", "Secret#123").Result);
            // Any result but Success passes, so the exact refusal reason can change.
            Assert.NotEqual(LoginResult.Success, store.Login("jdoe", "wrong").Result);
        }
    }
}
