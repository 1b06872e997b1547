/*
 * Posts messages to a Slack incoming-webhook URL. The string overload builds a Payload and passes
 * it to the Payload overload. That overload serializes it to JSON, sends it as the form field
 * named payload in a form-encoded POST, and blocks until the server replies.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace ALDANIX.Repository.quaroMex
{
    public class SlackClient
    {
        private readonly Uri _uri;
        private readonly Encoding _encoding = new UTF8Encoding();

        public SlackClient(string urlWithAccessToken)
        {
            // The Uri constructor throws here if the given text is not a valid absolute URI, so a
            // bad hook fails at construction.
            _uri = new Uri(urlWithAccessToken);
        }

        //Post a message using simple strings
        public void PostMessage(string text, string username = null, string channel = null)
        {
            var payload = new Payload()
            {
                Channel = channel,
                Username = username,
                Text = text,
            };

            this.PostMessage(payload);
        }

        //Post a message using a Payload object
        public void PostMessage(Payload payload)
        {
            var payloadJson = JsonConvert.SerializeObject(payload);

            using (WebClient client = new WebClient())
            {
                var data = new NameValueCollection();
                // The webhook reads the JSON message from this form field, not from a raw JSON
                // body.
                data["payload"] = payloadJson;

                var response = client.UploadValues(_uri, "POST", data);

                //The response text is usually "ok"
                string responseText = _encoding.GetString(response);
            }
        }
    }

    public class Payload
    {
        /// <summary>
        /// These lowercase JSON names are the field names the webhook message format expects.
        /// </summary>
        [JsonProperty("channel")]
        public string Channel { get; set; }

        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }
    }
}
