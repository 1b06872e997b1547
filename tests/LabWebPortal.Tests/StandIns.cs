using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Stubs.ExtensionService;
using Stubs.OidcProvider;
using Stubs.Slack;

namespace LabWebPortal.Tests
{
    /// <summary>
    /// The stand-in servers of stubs/, started once for the test run on free ports of 127.0.0.1,
    /// with the program's settings pointed at them.
    /// </summary>
    public static class StandIns
    {
        private static readonly object Locker = new object();
        private static bool _started;

        /// <summary>
        /// A fresh folder per test run, so the mail and Slack files of two runs never mix.
        /// </summary>
        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "labportal-tests", "standins-" + Guid.NewGuid().ToString("N"));
        public static string MailFolder => Path.Combine(Folder, "mail");
        public static string SlackFile => Path.Combine(Folder, "slack.jsonl");
        public static string OidcUrl { get; private set; }

        public static void Start()
        {
            lock (Locker)
            {
                // Start runs once per process; later calls, from any thread, return here and reuse
                // the same servers.
                if (_started) return;
                // Port 0 lets the system pick a free port; Run returns the address actually bound.
                var extension = Run(ExtensionServiceServer.Create("http://127.0.0.1:0", new ExtensionServiceOptions { MailFolder = MailFolder }));
                var slack = Run(SlackServer.Create("http://127.0.0.1:0", new SlackOptions { MessagesFile = SlackFile }));
                OidcUrl = Run(OidcProviderServer.Create("http://127.0.0.1:0", new OidcProviderOptions()));
                // A double underscore in a variable name stands for a section separator, so
                // configuration reads this as CoreSettings:ExtensionServiceEndpoint.
                Environment.SetEnvironmentVariable("CoreSettings__ExtensionServiceEndpoint", extension);
                Environment.SetEnvironmentVariable("CoreSettings__SlackSettings__Hook", slack + "hook");
                Environment.SetEnvironmentVariable("CoreSettings__SSOSettings__Domain", OidcUrl);
                _started = true;
            }
        }

        /// <summary>
        /// A portal whose extension service answers every call with 409 Conflict, which the client
        /// throws on at once, without retries.
        /// </summary>
        public static Portal PortalWithRefusingService()
        {
            Start();
            lock (Locker)
            {
                // Built once and shared by every test that asks for it.
                if (_refusing == null)
                {
                    var app = WebApplication.Create();
                    app.Urls.Add("http://127.0.0.1:0");
                    app.Run(context => { context.Response.StatusCode = 409; return Task.CompletedTask; });
                    _refusing = Run(app);
                }
            }
            var endpoint = Environment.GetEnvironmentVariable("CoreSettings__ExtensionServiceEndpoint");
            // The variable is process-wide, so the swap covers only the constructor and is undone
            // even if it throws; portals built later get the normal service again.
            Environment.SetEnvironmentVariable("CoreSettings__ExtensionServiceEndpoint", _refusing);
            try
            {
                return new Portal();
            }
            finally
            {
                Environment.SetEnvironmentVariable("CoreSettings__ExtensionServiceEndpoint", endpoint);
            }
        }

        private static string _refusing;

        private static string Run(WebApplication app)
        {
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First().TrimEnd('/') + "/";
        }
    }
}
