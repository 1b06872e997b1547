// Stand-in for the Slack incoming webhook that the portal's error logging posts to
// (clients: ALDANIX.Repository.quaroMex/src/SlackLogger.cs and SlackClient.cs, which send
// form-encoded "payload=<json>" with WebClient.UploadValues). Every POST, on any path, has its
// payload appended as one JSON line to a file.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Stubs.Slack;

IConfiguration config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
string[] urls = (config["urls"] ?? "http://127.0.0.1:5091").Split(';', StringSplitOptions.RemoveEmptyEntries);
SlackOptions options = new SlackOptions();
if (!string.IsNullOrEmpty(config["MessagesFile"])) options.MessagesFile = config["MessagesFile"];
WebApplication app = SlackServer.Create(urls[0], options);
foreach (string extra in urls.Skip(1)) app.Urls.Add(extra);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine("Slack stand-in listening on " + string.Join(", ", app.Urls) + "; messages file " + Path.GetFullPath(options.MessagesFile)));
app.Run();

namespace Stubs.Slack
{
    public class SlackOptions
    {
        /// <summary>JSON-lines file that receives each payload; relative to the current directory.</summary>
        public string MessagesFile { get; set; } = Path.Combine("stubs", "Slack", "messages.jsonl");
    }

    public static class SlackServer
    {
        private static readonly JsonSerializerOptions LineJson = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static WebApplication Create(string url, SlackOptions options = null)
        {
            options = options ?? new SlackOptions();
            string file = Path.GetFullPath(options.MessagesFile);
            string folder = Path.GetDirectoryName(file);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            object fileLock = new object();

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();

            // Any path is accepted here, unlike Slack, which rejects a POST to a path that names
            // no webhook.
            app.MapPost("/{**path}", async (HttpContext ctx) =>
            {
                string payload = null;
                if (ctx.Request.HasFormContentType)
                {
                    IFormCollection form = await ctx.Request.ReadFormAsync();
                    payload = form["payload"].FirstOrDefault();
                }
                else if (ctx.Request.ContentType != null && ctx.Request.ContentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    // Slack also takes the JSON as the body itself.
                    using (StreamReader reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                        payload = await reader.ReadToEndAsync();
                }
                if (string.IsNullOrEmpty(payload)) return Results.Text("invalid_payload", "text/plain", statusCode: 400);

                string line;
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(payload))
                        line = JsonSerializer.Serialize(doc.RootElement, LineJson); // compact: one line
                }
                catch (JsonException) { return Results.Text("invalid_payload", "text/plain", statusCode: 400); }

                lock (fileLock) File.AppendAllText(file, line + "\n", new UTF8Encoding(false));
                return Results.Text("ok", "text/plain");
            });

            app.Urls.Add(url);
            return app;
        }
    }
}
