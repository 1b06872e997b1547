/*
 * Holds the token, user and client endpoints plus the client and service credentials for the
 * identity service, each with a default value. On construction it also reads a JSON file from the
 * folder of the entry assembly.
 */
using System.IO;
using System.Reflection;

namespace ALDANIX.CoreExtensions.ZALRIRIX
{
#pragma warning disable IDE1006 // Naming Styles
       internal class Settings
       {
              public string loginEndpoint { get; set; } = "https://auth.sandbox.identity.example/auth/realms/aldanix/protocol/openid-connect/token";
              public string userEndpoint { get; set; } = "https://auth.sandbox.identity.example/auth/admin/realms/aldanix/users";
              public string clientEndpoint { get; set; } = "https://auth.sandbox.identity.example/auth/admin/realms/aldanix/clients";
              public string clientId { get; set; } = "aldanix";
              public string aldanixID { get; set; } = "<CLIENT_ID>";
              public string userName { get; set; } = "service.user@identity.example";
              public string password { get; set; } = "<PASSWORD>";
              public string clientSecret { get; set; } = "<CLIENT_SECRET>";

              public Settings()
              {
                     // The path joins the folder and file name with a literal backslash.
                     // File.ReadAllText throws if the file is missing, so creating a Settings, and
                     // therefore a UserRepository, fails in that case.
                     var path = string.Format(@"{0}\ALDANIX.CoreExtensions.ZALRIRIX.Settings.Json", this.AppPath());
                     var json = File.ReadAllText(path);
              }

              string AppPath()
              {
                     // The entry assembly is the one that started the process, not this library,
                     // so the file is looked for next to the host executable.
                     return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
              }
       }

#pragma warning restore IDE1006 // Naming Styles
}
