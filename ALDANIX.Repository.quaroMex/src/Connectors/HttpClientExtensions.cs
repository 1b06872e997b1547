/*
 * Sends objects as JSON request bodies with POST or PUT and reads response bodies back into
 * objects, with serialization both ways done by ALDANIX.Business.JSON; ProxySettings holds a proxy
 * address and optional credentials, which SafeConnector loads from ProxySettings.Json.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace ALDANIX.Repository.quaroMex.Connectors
{
    public static class HttpClientExtensions
    {
        public static Task<HttpResponseMessage> PostAsJsonAsync<T>(
            this HttpClient client, string requestUrl, T theObj, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The object is serialized and encoded as UTF-8 with the application/json media type,
            // and the send task is returned to the caller unawaited.
            var stringContent = new StringContent(ALDANIX.Business.JSON.Serialize(theObj), Encoding.UTF8, "application/json");

            return client.PostAsync(requestUrl, stringContent, cancellationToken);
        }

        public static Task<HttpResponseMessage> PutAsJsonAsync<T>(
            this HttpClient client, string requestUrl, T theObj, CancellationToken cancellationToken = default(CancellationToken))
        {
            var stringContent = new StringContent(ALDANIX.Business.JSON.Serialize(theObj), Encoding.UTF8, "application/json");

            return client.PutAsync(requestUrl, stringContent, cancellationToken);
        }

        public async static Task<T> ReadAsAsync<T>(this HttpContent content, CancellationToken cancellationToken = default(CancellationToken))
        {
            // The whole body is read as one string before it is deserialized.
            return ALDANIX.Business.JSON.Deserialize<T>(await content.ReadAsStringAsync());
        }
    }

    public class ProxySettings
    {
        public string Url { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
