using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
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

        public static string Folder { get; } = Path.Combine(Path.GetTempPath(), "labportal-tests", "standins-" + Guid.NewGuid().ToString("N"));
        public static string MailFolder => Path.Combine(Folder, "mail");
        public static string SlackFile => Path.Combine(Folder, "slack.jsonl");
        public static string OidcUrl { get; private set; }

        public static void Start()
        {
            lock (Locker)
            {
                if (_started) return;
                var extension = Run(ExtensionServiceServer.Create("http://127.0.0.1:0", new ExtensionServiceOptions { MailFolder = MailFolder }));
                var slack = Run(SlackServer.Create("http://127.0.0.1:0", new SlackOptions { MessagesFile = SlackFile }));
                OidcUrl = Run(OidcProviderServer.Create("http://127.0.0.1:0", new OidcProviderOptions()));
                Environment.SetEnvironmentVariable("CoreSettings__ExtensionServiceEndpoint", extension);
                Environment.SetEnvironmentVariable("CoreSettings__SlackSettings__Hook", slack + "hook");
                Environment.SetEnvironmentVariable("CoreSettings__SSOSettings__Domain", OidcUrl);
                _started = true;
            }
        }

        private static string Run(WebApplication app)
        {
            app.StartAsync().GetAwaiter().GetResult();
            return app.Urls.First().TrimEnd('/') + "/";
        }
    }
}
