// Stand-in for the external "extension service" that the portal posts e-mails and PDF requests to
// (client: ALDANIX.Repository.quaroMex/src/ExtensionService.cs over Connectors/SafeConnector.cs).
// Only the calls that the portal's jobs need are here: POST email/send, POST pdf, POST pdf/download
// and GET QRCode. Request bodies arrive as Newtonsoft JSON (PascalCase names, byte[] as base64).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Stubs.ExtensionService;

IConfiguration config = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
string[] urls = (config["urls"] ?? "http://127.0.0.1:5090").Split(';', StringSplitOptions.RemoveEmptyEntries);
ExtensionServiceOptions options = new ExtensionServiceOptions();
if (!string.IsNullOrEmpty(config["MailFolder"])) options.MailFolder = config["MailFolder"];
WebApplication app = ExtensionServiceServer.Create(urls[0], options);
foreach (string extra in urls.Skip(1)) app.Urls.Add(extra);
app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine("ExtensionService stand-in listening on " + string.Join(", ", app.Urls) + "; mail folder " + Path.GetFullPath(options.MailFolder)));
app.Run();

namespace Stubs.ExtensionService
{
    public class ExtensionServiceOptions
    {
        /// <summary>Folder that receives one JSON file per e-mail; relative to the current directory.</summary>
        public string MailFolder { get; set; } = Path.Combine("stubs", "ExtensionService", "mail");
    }

    public static class ExtensionServiceServer
    {
        public static WebApplication Create(string url, ExtensionServiceOptions options = null)
        {
            options = options ?? new ExtensionServiceOptions();
            string mailFolder = Path.GetFullPath(options.MailFolder);
            Directory.CreateDirectory(mailFolder);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            WebApplication app = builder.Build();

            // The client posts EmailSendRequest {ToEmail, ToFull, Subject, Template, Parameters} and
            // ignores the answer; each e-mail is kept as the whole request body.
            app.MapPost("email/send", async (HttpContext ctx) =>
            {
                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.Body, Encoding.UTF8))
                    body = await reader.ReadToEndAsync();
                try
                {
                    using (JsonDocument doc = JsonDocument.Parse(body))
                        if (doc.RootElement.ValueKind != JsonValueKind.Object) return Results.BadRequest("expected a JSON object");
                }
                catch (JsonException) { return Results.BadRequest("invalid JSON"); }

                Directory.CreateDirectory(mailFolder);
                string name = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture)
                              + "-" + Guid.NewGuid().ToString("N") + ".json";
                await File.WriteAllTextAsync(Path.Combine(mailFolder, name), body, new UTF8Encoding(false));
                return Results.Ok();
            });

            // ReportCreationRequest {Template, DataObject}; the client reads the raw body bytes.
            app.MapPost("pdf", async (HttpContext ctx) =>
            {
                JsonDocument doc = await ReadJson(ctx);
                if (doc == null) return Results.BadRequest("invalid JSON");
                using (doc)
                {
                    JsonElement template, data;
                    string title = TryGet(doc.RootElement, "Template", out template) && template.ValueKind == JsonValueKind.String
                        ? template.GetString() : "(no template)";
                    List<string> lines = new List<string>();
                    if (TryGet(doc.RootElement, "DataObject", out data)) DescribeData(data, lines);
                    else lines.Add("(no DataObject)");
                    return Results.Bytes(MiniPdf.Write(title, lines), "application/pdf");
                }
            });

            // DownloadReportsRequest {DataObjects: [byte[] as base64, ...]} -> one PDF. Nothing is merged:
            // a single document comes back as it was, otherwise a new PDF says how many there were.
            app.MapPost("pdf/download", async (HttpContext ctx) =>
            {
                JsonDocument doc = await ReadJson(ctx);
                if (doc == null) return Results.BadRequest("invalid JSON");
                using (doc)
                {
                    List<byte[]> docs = new List<byte[]>();
                    JsonElement list;
                    if (TryGet(doc.RootElement, "DataObjects", out list) && list.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement item in list.EnumerateArray())
                        {
                            if (item.ValueKind == JsonValueKind.String) docs.Add(Convert.FromBase64String(item.GetString()));
                            else if (item.ValueKind == JsonValueKind.Array) docs.Add(item.EnumerateArray().Select(b => b.GetByte()).ToArray());
                        }
                    }
                    if (docs.Count == 1) return Results.Bytes(docs[0], "application/pdf");
                    List<string> lines = new List<string> { docs.Count + " documents" };
                    for (int i = 0; i < docs.Count; i++)
                        lines.Add("Document " + (i + 1) + ": " + docs[i].Length + " bytes");
                    return Results.Bytes(MiniPdf.Write("Merged documents", lines), "application/pdf");
                }
            });

            // GetAsync<List<byte>> deserialises the body with Newtonsoft, so the bytes go as a JSON array
            // of numbers. A real QR code PNG is out of scope here: the bytes are the UTF-8 of a minimal
            // SVG document that shows the value as text.
            app.MapGet("QRCode", (HttpContext ctx) =>
            {
                string value = ctx.Request.Query["value"].ToString();
                string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"320\" height=\"40\" viewBox=\"0 0 320 40\">"
                             + "<text x=\"4\" y=\"24\" font-family=\"monospace\" font-size=\"12\">"
                             + System.Security.SecurityElement.Escape(value) + "</text></svg>";
                int[] bytes = Encoding.UTF8.GetBytes(svg).Select(b => (int)b).ToArray();
                return Results.Json(bytes);
            });

            app.Urls.Add(url);
            return app;
        }

        private static async Task<JsonDocument> ReadJson(HttpContext ctx)
        {
            try { return await JsonDocument.ParseAsync(ctx.Request.Body); }
            catch (JsonException) { return null; }
        }

        private static bool TryGet(JsonElement obj, string name, out JsonElement value)
        {
            value = default(JsonElement);
            if (obj.ValueKind != JsonValueKind.Object) return false;
            if (obj.TryGetProperty(name, out value)) return true;
            foreach (JsonProperty p in obj.EnumerateObject())
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
            return false;
        }

        private const int MaxListItems = 20;
        private const int MaxValueChars = 300;

        private static void DescribeData(JsonElement data, List<string> lines)
        {
            if (data.ValueKind != JsonValueKind.Object)
            {
                AddValue("DataObject", data, lines);
                return;
            }
            foreach (JsonProperty p in data.EnumerateObject()) AddValue(p.Name, p.Value, lines);
        }

        private static void AddValue(string name, JsonElement value, List<string> lines)
        {
            if (value.ValueKind != JsonValueKind.Array)
            {
                lines.Add(name + ": " + Short(value));
                return;
            }
            int count = value.GetArrayLength();
            lines.Add(name + ": (" + count + (count == 1 ? " item)" : " items)"));
            int i = 0;
            foreach (JsonElement item in value.EnumerateArray())
            {
                if (i == MaxListItems) { lines.Add("  ... " + (count - MaxListItems) + " more"); break; }
                lines.Add("  [" + i + "] " + Short(item));
                i++;
            }
        }

        private static string Short(JsonElement value)
        {
            string text = value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
            return text.Length <= MaxValueChars ? text : text.Substring(0, MaxValueChars) + " ...";
        }
    }

    /// <summary>
    /// A tiny PDF 1.4 writer: US Letter pages of Helvetica text lines (WinAnsi, no compression), with a
    /// correct cross-reference table so ordinary readers (pdftotext, pdftoppm) open it.
    /// </summary>
    public static class MiniPdf
    {
        private const int LinesPerPage = 54;
        private const int WrapAt = 95;
        private const int MaxLines = 5000;

        public static byte[] Write(string title, IEnumerable<string> lines)
        {
            List<string> all = new List<string>();
            foreach (string line in lines)
                foreach (string part in Wrap(line ?? "")) all.Add(part);
            if (all.Count > MaxLines) { all.RemoveRange(MaxLines, all.Count - MaxLines); all.Add("... (truncated)"); }

            List<List<string>> pages = new List<List<string>>();
            for (int i = 0; i < all.Count || pages.Count == 0; i += LinesPerPage)
                pages.Add(all.Skip(i).Take(LinesPerPage).ToList());

            Encoding latin1 = Encoding.Latin1;
            MemoryStream ms = new MemoryStream();
            List<long> offsets = new List<long>();
            Action<string> put = s => { byte[] b = latin1.GetBytes(s); ms.Write(b, 0, b.Length); };
            Action<string> obj = body => { offsets.Add(ms.Position); put(offsets.Count + " 0 obj\n" + body + "\nendobj\n"); };

            put("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
            obj("<< /Type /Catalog /Pages 2 0 R >>");
            string kids = string.Join(" ", pages.Select((p, i) => (4 + 2 * i) + " 0 R"));
            obj("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>");
            obj("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            for (int i = 0; i < pages.Count; i++)
            {
                StringBuilder c = new StringBuilder();
                c.Append("BT\n/F1 10 Tf\n12 TL\n50 742 Td\n");
                if (i == 0) c.Append("/F1 14 Tf\n(" + Escape(title ?? "") + ") Tj\n/F1 10 Tf\nT*\nT*\n");
                foreach (string line in pages[i]) c.Append("(" + Escape(line) + ") Tj\nT*\n");
                c.Append("ET\nBT\n/F1 8 Tf\n50 30 Td\n(Page " + (i + 1) + " of " + pages.Count + ") Tj\nET\n");
                string content = c.ToString();
                obj("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (5 + 2 * i) + " 0 R >>");
                obj("<< /Length " + latin1.GetByteCount(content) + " >>\nstream\n" + content + "endstream");
            }

            long xref = ms.Position;
            StringBuilder x = new StringBuilder();
            x.Append("xref\n0 " + (offsets.Count + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) x.Append(o.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n");
            x.Append("trailer\n<< /Size " + (offsets.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            put(x.ToString());
            return ms.ToArray();
        }

        private static IEnumerable<string> Wrap(string line)
        {
            line = line.Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string piece in line.Split('\n'))
            {
                string rest = piece;
                string indent = "";
                while (rest.Length > WrapAt)
                {
                    int cut = rest.LastIndexOf(' ', WrapAt);
                    if (cut <= WrapAt / 2) cut = WrapAt;
                    yield return indent + rest.Substring(0, cut);
                    rest = rest.Substring(cut).TrimStart();
                    indent = "    ";
                }
                yield return indent + rest;
            }
        }

        // Latin-1 characters map to WinAnsi directly; control characters and anything else become '?'.
        private static string Escape(string s)
        {
            StringBuilder b = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (ch == '\\' || ch == '(' || ch == ')') b.Append('\\').Append(ch);
                else if (ch == '\t') b.Append(' ');
                else if (ch < 0x20 || (ch >= 0x7f && ch < 0xa0) || ch > 0xff) b.Append('?');
                else b.Append(ch);
            }
            return b.ToString();
        }
    }
}
