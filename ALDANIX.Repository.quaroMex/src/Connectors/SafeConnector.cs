using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ALDANIX.Business;
using Polly;

namespace ALDANIX.Repository.quaroMex.Connectors
{
    public class SafeConnector : IDisposable
    {
        private readonly TimeSpan _timeout;
        private HttpClient _httpClient;

        /// <summary>
        /// Creates a new instance of the <see cref="SafeConnector"/> class.
        /// </summary>
        /// <param name="baseUrl">Is the URL of the service to connect to.</param>
        /// <param name="timeout">Is how long to let request go, set to null for the default of 90 seconds.</param>
        public SafeConnector(string sessionInfo, string baseUrl, TimeSpan? timeout = null, bool useHanderJson = false)
        {
            // Session info is expected as "cookieName|sessionId"; without a pipe no cookie is set.
            // Text after a second pipe is ignored.
            if (!String.IsNullOrEmpty(sessionInfo) && sessionInfo.Contains("|"))
            {
                var info = sessionInfo.Split('|');
                _sessionId = info[1];
                _cookieName = info[0];
            }
            // A trailing slash is forced on a non-blank base URL so relative request URLs resolve
            // under the base path rather than replacing its last segment.
            _baseUrl = NormalizeBaseUrl(baseUrl);                  
            _timeout = timeout ?? TimeSpan.FromSeconds(90);
            // The useHanderJson flag only controls whether proxy settings are loaded from file.
            UseProxy = useHanderJson;
            this.CreateHttpClient();
        }
        private HttpClientHandler _httpClientHandler;
        private readonly string _baseUrl;
        private const string ClientUserAgent = "AdminApplicaiton";
        private const string MediaTypeJson = "application/json";
        private readonly string _sessionId;
        private readonly string _cookieName;
        readonly bool UseProxy;


        public virtual async Task<T> PostAsync<T>(string url, object input, CancellationToken cancellationToken = default(CancellationToken))
        where T : class, new()
        {
            // List<byte> results skip JSON and carry the raw response body; every other T is
            // deserialized from the response string.
            if (typeof(T) == typeof(List<byte>))
            {
                byte[] respBody = await PostAsyncReturnByteArray(url, input, cancellationToken);
                List<byte> bytetList = new List<byte>();
                bytetList.AddRange(respBody);
                return bytetList as T;
            }
            else
            {
                var rtn = await PostAsync(url, input, cancellationToken);

                return JSON.Deserialize<T>(rtn);
            }
        }

        /// <summary>
        /// Sends a HTTP POST with a JSON body to the configured service, 
        /// And returns a byte[] as the response.
        /// Allows passing an cancellation token to cancel the request.
        /// </summary>
        public Task<byte[]> PostAsyncReturnByteArray(string url, object input, CancellationToken cancellationToken)
        {
            return this.InvokeAsync
                (client => client.PostAsJsonAsync(url, input, cancellationToken),
                    response => response.Content.ReadAsByteArrayAsync(),
                    cancellationToken);
        }

        /// <summary>
        /// Sends a HTTP POST with a JSON body to the configured service, 
        /// serializes the input object and returns a string as the response.
        /// Allows passing an cancellation token to cancel the request.
        /// </summary>
        public Task<string> PostAsync(string uri, object input, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<string>(
                client => client.PostAsJsonAsync(uri, input, cancellationToken),
                response => response.Content.ReadAsStringAsync(),
                cancellationToken);
        }

        /// <summary>
        /// Sends a HTTP GET to the configured service,
        /// Allows passing an cancellation token to cancel the request.
        /// </summary>
        public virtual Task<string> GetAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<string>(
                client => client.GetAsync(url, cancellationToken),
                response => response.Content.ReadAsStringAsync(),
                cancellationToken);
        }

        /// <summary>
        /// Sends a HTTP GET to the configured service,
        /// Allows passing an cancellation token to cancel the request.
        /// </summary>
        public Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<T>(
                client => client.GetAsync(url, cancellationToken),
                response => response.Content.ReadAsAsync<T>(cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Sends an HTTP request for a byte array data specifid via the URI
        /// </summary>
        public Task<byte[]> GetByteArrayAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<byte[]>(
                client => client.GetAsync(url, cancellationToken),
                response => response.Content.ReadAsByteArrayAsync(),
                cancellationToken);
        }

        /// <summary>
        /// Sends a HTTP PUT with a JSON body to the configured service, 
        /// serializes the input object and returns a string as the response.
        /// </summary>
        public virtual Task<string> PutAsync(string url, object input, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<string>(
                client => client.PutAsJsonAsync(url, input, cancellationToken),
                response => response.Content.ReadAsStringAsync(),
                cancellationToken);
        }

        public virtual Task<T> PutAsync<T>(string url, object input, CancellationToken cancellationToken = default(CancellationToken))
        {
            return InvokeAsync<T>(
                client => client.PutAsJsonAsync(url, input, cancellationToken),
                response => response.Content.ReadAsAsync<T>(cancellationToken),
                cancellationToken);
        }

        /// <summary>
        /// Sends a DELETE to the configured service.
        /// Allows passing an cancellation token to cancel the request.
        /// </summary>
        public virtual async Task<string> DeleteAsync(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Delete calls check status themselves and throw HttpRequestException on failure,
            // unlike InvokeAsync, which throws a plain Exception carrying StatusCode in Data.
            EnsureHttpClientCreated();

            using (var response = await _httpClient.DeleteAsync(url, cancellationToken))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        public virtual string Delete(string url, CancellationToken cancellationToken = default(CancellationToken))
        {
            EnsureHttpClientCreated();

            using (var response = _httpClient.DeleteAsync(url, cancellationToken).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }

        private async Task<T> InvokeAsync<T>(
        Func<HttpClient, Task<HttpResponseMessage>> operation,
        Func<HttpResponseMessage, Task<T>> actionOnResponse = null,
        CancellationToken cancellationToken = default(CancellationToken))
        {
            if (operation == null) throw new ArgumentNullException("operation");

            EnsureHttpClientCreated();

            HttpResponseMessage response;

            try
            {
                // Aggregate and argument failures yield default(T) instead of throwing; a cancelled
                // or timed-out call throws.
                cancellationToken.ThrowIfCancellationRequested();

                response = await operation(_httpClient).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (AggregateException)
            {
                return default(T);
            }
            catch (ArgumentException)
            {
                return default(T);
            }
            catch (Exception)
            {
                throw;
            }

            // Conflict is reported separately because the retry handler does not retry it, so it
            // arrives here on the first attempt.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new Exception(String.Format("ERROR: Core is not Ready to Synchronize!\n StatusCode: {0}", response.StatusCode))
                {
                    Data = { { "StatusCode", response.StatusCode } }
                };
            }

            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(string.Format("ERROR: Request returned an error.\n StatusCode: {0}", response.StatusCode))
                {
                    Data = { { "StatusCode", response.StatusCode } }
                };
            }

            // Without a response action the call still succeeds but returns default(T).
            if (actionOnResponse != null)
            {
                return await actionOnResponse(response).ConfigureAwait(false);
            }

            return default(T);
        }

        /// <summary>
        /// Adds a header that is sent with every request.
        /// </summary>
        public void SetRequestHeader(string key, string value)
        {
            // Add throws if the header name is invalid; repeated calls add extra values rather
            // than replacing.
            _httpClient.DefaultRequestHeaders.Add(key, value);
        }

        /// <summary>
        /// Leaves server certificate validation to the platform default.
        /// </summary>
        public void IgnoreCertificateValidation()
        {
            _httpClientHandler.ServerCertificateCustomValidationCallback = null;
        }

        /// <summary>
        /// IDisposable
        /// </summary>
        public virtual void Dispose()
        {
            // The handler is owned here: the client is created with disposeHandler false, so it
            // must be disposed separately.
            if (_httpClientHandler != null)
                _httpClientHandler.Dispose();
            if (_httpClient != null)
                _httpClient.Dispose();
        }

        private void CreateHttpClient()
        {
            var cookieContainer = new CookieContainer();

            _httpClientHandler = new HttpClientHandler()
            {
                UseCookies = true,
                AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip
            };

            if (this.UseProxy)
            {
                // Read relative to the working directory; a null result leaves the handler's
                // default proxy behaviour in place.
                var proxySettings = JSON.LoadFromFile<ProxySettings>("ProxySettings.Json");

                if (proxySettings != null)
                {
                    _httpClientHandler.UseProxy = true;
                    if (!string.IsNullOrEmpty(proxySettings.UserName))
                    {
                        _httpClientHandler.Proxy = new WebProxy(proxySettings.Url, false, null, new NetworkCredential(proxySettings.UserName, proxySettings.Password));
                    }
                    else
                    {
                        _httpClientHandler.Proxy = new WebProxy(proxySettings.Url);
                    }
                }
            }

            _httpClientHandler.CookieContainer = cookieContainer;

            var json = JSON.Serialize(_httpClientHandler);

            // The cookie is bound to the base URL, so it is only sent to requests on that host and
            // path.
            if (_sessionId != null)
                cookieContainer.Add(new Uri(_baseUrl), new Cookie(_cookieName, _sessionId));

            // Every request passes through the retry handler first, including the Delete calls.
            _httpClient = new HttpClient(new HttpRetryMessageHandler(_httpClientHandler), false)
            {
                Timeout = _timeout
            };



            // An empty or whitespace base URL leaves BaseAddress unset, so request URLs must then
            // be absolute.
            if (!string.IsNullOrWhiteSpace(_baseUrl)) { _httpClient.BaseAddress = new Uri(_baseUrl); }

            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(MediaTypeJson));
        }

        /// <summary>
        /// This is slightly expensive, so only do it once.
        /// </summary>
        private void EnsureHttpClientCreated()
        {
            // The client is normally built in the constructor; this only rebuilds it if the field
            // has been cleared.
            if (_httpClient == null) { CreateHttpClient(); }
        }

        /// <summary>
        /// Serializes an object to JSON.
        /// </summary>
        private static string ConvertToJsonString(object obj)
        {
            if (obj == null) { return string.Empty; }

            return JSON.Serialize(obj);
        }

        public class HttpRetryMessageHandler : DelegatingHandler
        {
            public HttpRetryMessageHandler(HttpClientHandler handler) : base(handler) { }

            /// <summary>
            /// Up to 3 retries after the first try, waiting 3^n seconds: 3, 9 and 27, so 39 seconds
            /// of waiting on top of each attempt. All of this counts against the single client
            /// Timeout, 90 seconds by default. Conflict responses are returned at once.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
                => Policy.Handle<HttpRequestException>()
                  .Or<TaskCanceledException>()
                  .OrResult<HttpResponseMessage>(x => !x.IsSuccessStatusCode && x.StatusCode != HttpStatusCode.Conflict)
                  .WaitAndRetryAsync(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(3, retryAttempt))).
                  ExecuteAsync(() => base.SendAsync(request, cancellationToken));
        }


        private static string NormalizeBaseUrl(string url)
        {
            // Throws NullReferenceException if url is null.
            if (!url.EndsWith("/") && !string.IsNullOrWhiteSpace(url))
            {
                return url + "/";
            }

            return url;
        }
    }
}
