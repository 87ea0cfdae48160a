/*
 * Sends MembershipReboot SMS messages through the Twilio REST API. The base handler formats each
 * message with SmsMessageFormatter, then SendSms posts it as a form with From, To and Body fields,
 * using HTTP Basic credentials built from the configured SID and token.
 */
using BrockAllen.MembershipReboot;
using VelroLor.Membership.Core.Configuration;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace VelroLor.Membership.Core.Utility
{
    public class TwilioSmsEventHandler : SmsEventHandler
    {
        #region Properties

        /// <summary>
        /// The configured SID fills the URL template's format placeholder.
        /// </summary>
        private string Url => string.Format(Settings.Instance.TwilioUrlTemplate, Settings.Instance.TwilioSid);
        private string BasicAuthToken
        {
            get
            {
                // Basic credentials are "sid:token", UTF-8 encoded, then Base64.
                var pair = $"{Settings.Instance.TwilioSid}:{Settings.Instance.TwilioToken}";
                var bytes = Encoding.UTF8.GetBytes(pair);
                return Convert.ToBase64String(bytes);
            }
        }
        #endregion

        public TwilioSmsEventHandler(ApplicationInformation appInfo) : base(new SmsMessageFormatter(appInfo))
        {
        }
        #region Methods

        private HttpContent GetBody(Message msg)
        {
            var pairs = new[]
            {
                new KeyValuePair<string, string>("From", Settings.Instance.TwilioFromPhone),
                new KeyValuePair<string, string>("To", msg.To),
                new KeyValuePair<string, string>("Body", msg.Body)
            };
            return new FormUrlEncodedContent(pairs);
        }

        protected override void SendSms(Message message)
        {
            // With no SID configured, nothing is sent and no error is raised.
            if (!string.IsNullOrWhiteSpace(Settings.Instance.TwilioSid))
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", BasicAuthToken);
                    // .Result blocks until the POST finishes; EnsureSuccessStatusCode then throws
                    // HttpRequestException on a non-success status.
                    using (var response = client.PostAsync(Url, GetBody(message)).Result)
                    {
                        response.EnsureSuccessStatusCode();
                    }
                }
            }
        }
    }
    #endregion 

}
