/*
 * Carries version data (core version, stamp, hash, JSON text, property names) together with an
 * in-memory ILogger whose entries collect in Log. Every logging call ends in LogIt, which appends
 * each line with a shared local-time prefix; errors are framed by asterisk banner lines.
 */
using ALDANIX.Business;
using ALDANIX.Business.Interfaces;
using System;
using System.Collections.Generic;


namespace ALDANIX.Repository.quaroMex.DatabaseDrivers
{
    public class DataVersionInfo : ILogger
    {
        public List<string> Log { get; set; } = new List<string>();

        public string CoreVersion
        {
            get; set;
        }

        public DateTime Stamp { get; set; }

        public string Hash { get; set; }

        public string Json { get; set; }
        
        public List<string> PropertyNames { get; set; } = new List<string>();
        

        public void LogError(string message)
        {

            // Five lines are logged: three banner lines, the message, then a closing banner, all
            // with the same prefix.
            List<string> messages = new List<string>()
            {
                "****************************************************",
                "****ERROR*************ERROR****************ERROR****",
                "****************************************************",
                message,
                "****************************************************",
            };

            LogIt(messages);

        }


        public void LogError(Exception ex)
        {
            LogError(ex.ToString());
        }

        public void LogEvent(string message)
        {
            List<string> messages = new List<string>();
            messages.Add(message);
            LogIt(messages);
        }


        private void LogIt(List<string> messages)
        {
            // Computed once per call, so every line of one message shares a timestamp: bracketed
            // day, culture-dependent abbreviated month, two-digit year and 24-hour time, then tab,
            // space, tab.
            var prefix = "[" + DateTime.Now.ToString("ddMMMyy HH:mm:ss") + "]\t \t";

            foreach (var msg in messages)
            {
                Log.Add(prefix + msg);
            }

        }

        public void LogMessage(string message)
        {
            this.LogEvent(message);
        }

        public void LogError(string message, Dictionary<string, object> argsPassedIn)
        {
            // If serializing the arguments throws, the error is swallowed and the bare message is
            // still logged through finally.
            try
            {
                var jsonArgs = JSON.Serialize(argsPassedIn);

                message = message + "\n\n Arguments: \n " + jsonArgs;
            }
            catch { }
            finally
            {
                LogError(message);
            }
        }
        
    }
}
