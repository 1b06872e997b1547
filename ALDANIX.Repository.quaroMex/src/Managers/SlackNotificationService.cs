using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Collections.Specialized;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ALDANIX.Repository.quaroMex.Managers
{
    
    public class SlackSettings
    {
        public bool Enabled { get; set; } = true;
        public string Hook { get; set; } = "https://hooks.slack.com/services/YOUR_WORKSPACE_ID/YOUR_CHANNEL_ID/YOUR_WEBHOOK_TOKEN";
        public string ClientId { get; set; } = "Unkown";
        public bool UseProxySettings { get; set; } = false;
    }

    internal class ProxySettings
    {
        public string Url { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    internal class Payload
    {
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class SlackService
    {
        private const string SlackChannelName = "loggin";
        private readonly Uri _uri;
        private bool UseProxy { get; }
        private readonly System.Text.Encoding _encoding = new System.Text.UTF8Encoding();
        public string ClientId { get; set; }

        private SlackSettings Settings { get; }

        private List<string> Log { get; }

        public bool Enabled { get; set; }
        public SlackService(SlackSettings settings)
        {
            if (settings == null)
                settings = new SlackSettings();
            Settings = settings;

            // Throws here, not on first post, if Hook is not an absolute URI.
            _uri = new Uri(settings.Hook);
            UseProxy = settings.UseProxySettings;
            ClientId = settings.ClientId;
            Enabled = settings.Enabled;

            Log = new List<string>();

        }

        public List<string> BufferMessage(string message)
        {
            Log.Add(message);
            // Returns the live buffer, not a copy, so changes by the caller alter what PostBuffer
            // sends.
            return Log;
        }

        public void PostBuffer()
        {
            // An empty buffer still posts a message, with an empty code block under the client
            // tag.
            PostMessage(string.Join("\n", Log.ToArray()));
            // The buffer is cleared only after the post returns, so if the upload throws, the
            // messages stay buffered for the next PostBuffer.
            Log.Clear();
        }


        public void PostMessage(string postMessage)
        {
            // Checks Settings.Enabled, not the public Enabled property, so setting Enabled after
            // construction has no effect on sending.
            if (!Settings.Enabled)
                return;

            // A message containing triple backticks ends the code block early, so the rest of it
            // shows as plain text.
            var text = $"> `{ClientId}` \n ```{postMessage}```";
            PostMessage(text, ClientId, SlackChannelName);
        }

        /// <summary>
        /// Posts a message to a hook
        /// </summary>
        private void PostMessage(string text,string username=null, string channel=null)
        {
            var payload = new Payload
            {
                Channel = channel,
                Username = username,
                Text = text
            };

            PostMessage(payload);
        }

        private void PostMessage(Payload payload)
        {
            if (!Settings.Enabled)
                return;

            string payloadJson = JsonConvert.SerializeObject(payload);

            using (var client = new WebClient())
            {
                var data = new NameValueCollection();
                data["payload"] = payloadJson;

                if (UseProxy)
                {  
                    // The proxy file is read again on every post, by a path relative to the
                    // working directory; if it is missing, the post goes out with the client's
                    // default proxy.
                    var proxySettings = LoadFromFile<ProxySettings>("ProxySettings.Json");
                    if (proxySettings != null)
                    {
                        if (String.IsNullOrEmpty(proxySettings.UserName))
                        {
                            // With no user name, the proxy is bypassed for local addresses; with
                            // credentials, it is used for every address.
                            client.Proxy = new WebProxy(proxySettings.Url, true);
                        }
                        else
                        {
                            client.Proxy = new WebProxy(proxySettings.Url, false, null,
                                new NetworkCredential(proxySettings.UserName, proxySettings.Password));
                        }

                    }

                }

                // The JSON is sent form-encoded under the "payload" field. The call blocks until
                // the response arrives and throws on an HTTP error status.
                var response = client.UploadValues(_uri, "POST", data);

                var responseText = _encoding.GetString(response);
            }
        }

        private T LoadFromFile<T>(string filePath)
        {
            if (!File.Exists(filePath))
                return default(T);

            string fileContents = File.ReadAllText(filePath);
            return Deserialize<T>(fileContents);
        }


        private T Deserialize<T>(string dataString)
        {
            // JSON that does not start with "{", including JSON with leading whitespace, is passed
            // to JsonConvert directly.
            if (!dataString.StartsWith("{"))
            {
                return JsonConvert.DeserializeObject<T>(dataString);
            }
            else
            {
                return JObject.Parse(dataString).ToObject<T>();
            }
        }
        private string Serialize(object obj)
        {
            var serializerSettings = new JsonSerializerSettings()
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
            };
            return JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented, serializerSettings);
        }
    
    }
}
