extern alias portal;

using System;
using System.Globalization;
using System.IO;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace LabWebPortal.Tests
{
    /// <summary>
    /// The program, started by its own Program.cs, over a data folder of the test's own. Starting
    /// another Portal over the same folder is a restart of the program.
    /// </summary>
    public sealed class Portal : WebApplicationFactory<portal::Program>
    {
        public string DataFolder { get; }

        public Portal(string dataFolder = null)
        {
            StandIns.Start();
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "labportal-tests", Guid.NewGuid().ToString("N"));
            // The program reads its settings while it builds, so they are handed over in the environment.
            Environment.SetEnvironmentVariable("CoreSettings__CacheLocation", Path.Combine(DataFolder, "cache"));
            Environment.SetEnvironmentVariable("CoreSettings__JournalLocation", Path.Combine(DataFolder, "journal"));
            Environment.SetEnvironmentVariable("CoreSettings__ReportingServiceLocation", Path.Combine(DataFolder, "reporting"));
            Environment.SetEnvironmentVariable("CoreSettings__ReportingSettings__ReportStorageLocation", Path.Combine(DataFolder, "reports"));
            _ = Services; // start it
        }

        /// <summary>Keeps the data folder when disposed, for a restart over it.</summary>
        public bool KeepData { get; set; }

        public T Get<T>() => Services.GetRequiredService<T>();

        /// <summary>A service of one request's scope, such as the EntityManager.</summary>
        public T Scoped<T>() => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

        /// <summary>Each start fills its data folder with some megabytes: the run removes them as it goes.</summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!KeepData) Delete(DataFolder);
        }

        /// <summary>Runs a test as on a server east of UTC (Tokyo) with a day-first culture (en-GB), then puts both back.</summary>
        public static void EastOfUtc(Action test)
        {
            var zone = Environment.GetEnvironmentVariable("TZ");
            var culture = CultureInfo.CurrentCulture;
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            CultureInfo.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
                CultureInfo.CurrentCulture = culture;
            }
        }

        public static void Delete(string folder)
        {
            try { Directory.Delete(folder, true); }
            catch (IOException) { } // a timer of the stopped program may still write into it
        }
    }
}
