/*
 * Implements ILogger by sending log text to Slack through SlackClient. Each log method first
 * checks its own switch in SlackSettings: PostErrors, PostEvents or PostMessages. AddToSlack then
 * checks Enabled, formats the text and posts it. Any failure inside AddToSlack is swallowed by its
 * empty catch.
 */
using ALDANIX.Business;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Settings;
using System;
using System.Collections.Generic;

namespace ALDANIX.Repository.quaroMex
{
    public class SlackLogger : ILogger
    {
        public ALDANIX.Business.Settings.SlackSettings Settings { get; set; }

        public string AppName { get; }

        public SlackLogger(ALDANIX.Business.Settings.SlackSettings settings)
        {
            Settings = settings;
            // ClientName is read once here, so later changes to it do not change AppName.
            AppName = Settings.ClientName;
        }

        public void LogError(Exception exp)
        {
            if (!Settings.PostErrors)
            {
                return;
            }
            AddToSlack(exp.ToString());
        }

        public void LogError(string message, Dictionary<string, object> argsPassedIn)
        {
            if (!Settings.PostErrors)
            {
                return;
            }
            // The arguments are appended as JSON on a new line after the message.
            AddToSlack(message + "\n" + JSON.Serialize(argsPassedIn));
        }

        public void LogError(string message)
        {
            if (!Settings.PostErrors)
            {
                return;
            }
            AddToSlack(message);
        }

        public void LogEvent(string message)
        {
            if (!Settings.PostEvents)
            {
                return;
            }
            AddToSlack(message);
        }

        public void LogMessage(string message)
        {
            if (!Settings.PostMessages)
            {
                return;
            }
            AddToSlack(message);
        }

        public void AddToSlack(string postMessage)
        {
            try
            {
                if (!Settings.Enabled)
                {
                    return;
                }
                // A new client is built for each post from the current Hook, so a changed
                // Settings.Hook takes effect on the next message.
                var sc = new SlackClient(Settings.Hook.ToString());
                var appName = "Unknown";
                if (!string.IsNullOrEmpty(AppName))
                {
                    appName = AppName;
                }

                // Shows the app name as a quoted inline-code header, then the text in a code
                // block. For app Billing and text x failed, it gives > `Billing` followed by ```x
                // failed```. AppName is also passed as user name and channel, even when the header
                // fell back to Unknown.
                var message = "> `" + appName + "` \n " +
                                "```" + postMessage + "```";
                sc.PostMessage(message, AppName, AppName);
            }
            catch
            {
            }
        }
    }
}
