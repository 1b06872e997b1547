/*
 * Wraps one SafeConnector aimed at the configured extension-service endpoint and turns each call
 * into a GET or POST on a fixed relative path. SendEmail first fills in default template
 * parameters from the settings and the login page. The byte[] methods convert the returned byte
 * list into an array, and the report methods pass the reply text through JSON deserialization.
 * Every method forwards its cancellation token to the connector.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using static ALDANIX.Business.Common;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Request;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex.Connectors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex
{
	public class ExtensionService
	{
		// ReSharper disable once UnusedAutoPropertyAccessor.Local
		private string CurrentSessionInfo { get; set; }

		private CoreSettings Settings { get; }
		private LoginPageRepository LoginPage { get; }

		private SafeConnector Ext { get; set; }

		
		/// <summary>
		/// The connector is created once here from the session value and the endpoint, and every
		/// call below goes through that single instance.
		/// </summary>
		public ExtensionService(LoginPageRepository loginPage, CoreSettings settings)
		{
			LoginPage = loginPage;
			Settings = settings;
			Ext = new SafeConnector(CurrentSessionInfo, Settings.ExtensionServiceEndpoint);
		}

		/// <summary>
		/// Returns false without sending when ToEmail is null or empty. Otherwise it returns true
		/// once the POST completes and ignores the response body. Parameters the caller already
		/// supplied are kept, and the defaults are written into the caller's own request object.
		/// </summary>
		public async Task<bool> SendEmail(EmailSendRequest email, CancellationToken cancellationToken = default(CancellationToken))
		{

			if (string.IsNullOrEmpty(email.ToEmail))
			{
				return false;
			}

			if (email.Parameters == null)
			{
				email.Parameters = new Dictionary<string, object>();
			}

			var parameters = email.Parameters;
			if (!parameters.ContainsKey("WebSiteLink"))
			{
				parameters.Add("WebSiteLink", Settings.WebSiteLink);
			}

			if (!parameters.ContainsKey("ClientCode"))
			{
				parameters.Add("ClientCode", Settings.ClientCode);
			}

			// PortalInformation carries the whole login-page object as a JObject, so a template
			// can reach any of its fields. LoginPage.Get is called a second time for the support
			// address.
			if (!parameters.ContainsKey("PortalInformation"))
			{
				parameters.Add("PortalInformation", JObject.FromObject(LoginPage.Get()));
			}

			if (!parameters.ContainsKey("ClientServiceEmailAddress"))
			{
				parameters.Add("ClientServiceEmailAddress", LoginPage.Get().ClientServiceEmailAddress);
			}

			email.Parameters = parameters;
			await Ext.PostAsync("email/send", email, cancellationToken);
			return true;
		}

		/// <summary>
		/// Calls the values route and returns its string list, so a successful reply shows the
		/// service can be reached.
		/// </summary>
		public async Task<IEnumerable<string>> Ping(CancellationToken cancellationToken = default(CancellationToken))
		{
			return await Ext.GetAsync<List<string>>("values", cancellationToken);
		}

		public Task<List<string>> GetTemplateFiles(int skip, int take, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Ext.GetAsync<List<string>>($"files/enumerate/{skip}/{take}", cancellationToken);
		}

		public Task<List<string>> GetTemplateFiles(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Ext.GetAsync<List<string>>("files", cancellationToken);
		}
		
		public Task<List<string>> GetTemplateFolder(CancellationToken cancellationToken = default(CancellationToken))
		{
			return Ext.GetAsync<List<string>>("files/folders", cancellationToken);
		}

		public Task<string> GetFileContents(string filename, CancellationToken cancellationToken = default(CancellationToken))
		{
			return Ext.GetAsync($"files/content?filename={filename}", cancellationToken);
		}

		public Task<string> UploadFile(dynamic request, CancellationToken cancellationToken = default)
		{
			return Ext.PostAsync("files", request, cancellationToken);
		}

		/// <summary>
		/// fileType is appended with no separator, so a fileType of "csv" posts to "pdf/exportcsv".
		/// </summary>
		public async Task<byte[]> ExportFile(string fileType, object data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.PostAsync<List<byte>>("pdf/export" + fileType, data, cancellationToken)).ToArray();
		}

		public Task<List<string>> SendTwoFactorEmail(object email, CancellationToken cancellationToken = default(CancellationToken))
		{

			return Ext.PostAsync<List<string>>("twofactor", email, cancellationToken);
		}

		public async Task<byte[]> DownloadPdf(DownloadReportsRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			// A null download result becomes a zero-length array, so callers of this method get an
			// empty byte array instead of null.
			var downloadResult = await Ext.PostAsync<List<byte>>("pdf/download", request, cancellationToken).ConfigureAwait(false);
			if (downloadResult == null)
			{
				return new byte[0];
			}

			return downloadResult.ToArray();
		}

		/// <summary>
		/// The three CreatePdf overloads are chosen at compile time by the request type, and each
		/// one posts to a different route.
		/// </summary>
		public async Task<byte[]> CreatePdf(ReportCreationRequest reportingObject, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.PostAsync<List<byte>>("pdf", reportingObject, cancellationToken).ConfigureAwait(false)).ToArray();
		}

		public async Task<byte[]> CreatePdf(DownloadSummaryReportRequest reportingObject, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.PostAsync<List<byte>>("report/CreateSummaryReport", reportingObject, cancellationToken).ConfigureAwait(false)).ToArray();
		}

		public async Task<byte[]> CreatePdf(DownloadManifestReportRequest reportingObject, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.PostAsync<List<byte>>("report/CreateManifestReport", reportingObject, cancellationToken).ConfigureAwait(false)).ToArray();
		}

		public async Task<byte[]> GetQRCode(string data, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.GetAsync<List<byte>>($"QRCode?value={data}", cancellationToken)).ToArray();
		}

		/// <summary>
		/// Posts an anonymous object, so the JSON body has the fields guid and data. GetCsvFile
		/// later reads the file back by the same guid.
		/// </summary>
		public Task<string> AppendCsvData(System.Guid guid, dynamic data, CancellationToken cancellationToken = default(CancellationToken))
		{
			var body = new { guid, data };
			return Ext.PostAsync("pdf/AppendCsv", body, cancellationToken);
		}

		public async Task<byte[]> GetCsvFile(System.Guid guid, CancellationToken cancellationToken = default(CancellationToken))
		{
			return (await Ext.GetAsync<List<byte>>($"pdf/GetCSV?guid={guid}", cancellationToken)).ToArray();
		}

		/// <summary>
		/// The request is logged as JSON before sending. A null reply is only logged, and the reply
		/// text is passed to JSON.Deserialize&lt;string&gt; whether or not it is null.
		/// </summary>
		public async Task<string> DownloadReport(ReportDownloadRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			Logger.LogEvent("Sending to Core:\n " + ALDANIX.Business.JSON.Serialize(request));

			var reportJResult = await Ext.PostAsync("Report/Download", request, cancellationToken);
			if (reportJResult == null)
			{
				Logger.LogEvent("DownloadReport: We got back nothing from Extensions?");
			}

			return Business.JSON.Deserialize<string>(reportJResult);
		}

		/// <summary>
		/// Follows the same flow as DownloadReport but does not log the request. Its null-reply log
		/// message also names DownloadReport.
		/// </summary>
		public async Task<string> PrepareReport(ReportDownloadRequest request, CancellationToken cancellationToken = default(CancellationToken))
		{
			var reportJResult = await Ext.PostAsync("Report/PrepareReport", request, cancellationToken);
			if (reportJResult == null)
			{
				Logger.LogEvent("DownloadReport: We got back nothing from Extensions?");
			}

			return Business.JSON.Deserialize<string>(reportJResult);
		}

		public Task<ReportInfo> CreateReport(ReportCreationRequest reportingObject, CancellationToken cancellationToken = default)
		{
			// Throws OperationCanceledException before anything is posted if the token is already
			// cancelled.
			cancellationToken.ThrowIfCancellationRequested();
			return Ext.PostAsync<ReportInfo>("Report/CreateReport", reportingObject, cancellationToken);
		}
	}
}
