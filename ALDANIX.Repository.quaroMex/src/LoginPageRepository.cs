/*
 * Keeps one login page settings object in a static field, shared by every instance, loaded from a
 * JSON file in the cache location when the repository is built and written back on each Update.
 * Whether it is loaded, created new or replaced, SetFlags recomputes the privacy statement and
 * terms flags from the resources repository and stamps the client code before the object is used.
 * Get fills in the SSO redirect URL on first read when SSO is on, turning a relative configured
 * path into an absolute URL built from the current HTTP request.
 */
using ALDANIX.Business;
using static ALDANIX.Business.Common;
using ALDANIX.Business.Translation;
using System;
using System.IO;
using System.Runtime.Serialization;

namespace ALDANIX.Repository.quaroMex
{
    public class LoginPageRepository
    {
        /// <summary>
        /// Static, so each new repository instance overwrites it in Fetch and all instances read
        /// the same object.
        /// </summary>
        private static LoginPageInfo _info;
        private Business.Settings.CoreSettings Settings { get; set; }

        private string _fileCacheLocation => System.IO.Path.Combine(Settings.CacheLocation, "LoginPageRepository.json");
        private ResourcesRepository Resources { get; set; }

        public LoginPageRepository(Business.Settings.CoreSettings settings, ResourcesRepository resources)
        {
            Settings = settings;
            Resources = resources;
            Fetch();
        }

        public LoginPageInfo Get()
        {
            //Include RedirectUrl
            if (Settings.SSOSettings.UseSSO && string.IsNullOrEmpty(_info.RedirectUrl))
            {
                var redirectUrl = Settings.SSOSettings.SSORedirectLogin;
                if (!redirectUrl.ToLower().StartsWith("http"))
                {
                    var request = SessionManager.Context.HttpContext.Request;
                    var hostAdd = $"{request.Scheme}://{request.Host}{request.PathBase}";
                    redirectUrl = $"{hostAdd}{Settings.SSOSettings.SSORedirectLogin}";
                }
                // Stored on the shared object, so later calls skip this block until Update or
                // Fetch replaces it.
                _info.RedirectUrl = redirectUrl;
            }
            return _info;
        }

        public void Update(LoginPageInfo item)
        {
            _info = item;
            // Flags are set before Dump so the saved file carries the current resource flags and
            // client code.
            SetFlags(_info);
            Dump();
        }

        private void Dump()
        {
            FileCache.DumpToFile(_fileCacheLocation, _info);
        }

        private void Fetch()
        {
            // Whether the file gives an object or not, the result always ends with flags set.
            _info = FileCache.LoadFromFile<LoginPageInfo>(_fileCacheLocation);

            if (_info != null)
            {
                SetFlags(_info);
                return;
            }

            if (_info == null)
            {
                _info = new LoginPageInfo();
                SetFlags(_info);
            }
        }

        private void SetFlags(LoginPageInfo info)
        {
            // Blocks on the asynchronous lookup; a flag is true only when the resource lookup
            // returns non-null.
            info.HasPrivacyStatement = Resources.Find("privacystatement").GetAwaiter().GetResult() != null;
            info.HasTermsConditions = Resources.Find("termsandconditions").GetAwaiter().GetResult() != null;
            info.ClientCode = Settings.ClientCode;
        }

        private void DB_Delete(string key)
        {
        }

        private void DB_Insert(ResourceInfo info)
        {
        }

        private void DB_Update(ResourceInfo info)
        {
        }

        public static string Serialize(object obj)
        {
            using (var ms = new MemoryStream())
            {
                using (var reader = new StreamReader(ms))
                {
                    var serializer = new DataContractSerializer(obj.GetType());
                    serializer.WriteObject(ms, obj);
                    // WriteObject leaves the stream at its end, so rewinding is needed for
                    // ReadToEnd to return the written XML instead of an empty string.
                    ms.Position = 0;
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
