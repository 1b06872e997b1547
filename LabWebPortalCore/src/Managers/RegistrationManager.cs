/*
 * Registers and cancels portal users from form posts that carry an XML list of key/value fields,
 * and sends the related mails. The form handlers read an action, then either remove the user found
 * by client key or go through SAMLRegisterNewUser, which maps the XML onto a UserInfo and passes
 * it to Register. Register stores the user, then starts the user and admin mails in the background
 * and writes an audit record. The static dependencies are filled by Setup, which must run before
 * any other member is called.
 */
using Hangfire;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Helpers;
using ALDANIX.Business.Interfaces;
using ALDANIX.Business.Request;
using ALDANIX.Business.Responses;
using ALDANIX.Business.Settings;
using ALDANIX.Repository.quaroMex;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace LabWebPortalCore.Managers
{
    public static class RegistrationManager
    {
        /// <summary>
        /// Shared by every call. Each stays null until Setup assigns it, so any method used earlier
        /// fails with a NullReferenceException.
        /// </summary>
        static IUserRepository Users { get; set; }
        static EntityManager Manager { get; set; }
        static CoreSettings Settings { get; set; }
        static LoginPageRepository LoginPage { get; set; }
        static FacilityRepository Facility { get; set; }
        static ILogger Logger { get; set; }
        static ExtensionService Extensions { get; set; }

        /// <summary>
        /// Resolves each dependency with GetRequiredService, so a missing registration throws here
        /// rather than on first use.
        /// </summary>
        public static void Setup(IServiceProvider provider)
        {
            LoginPage = provider.GetRequiredService<LoginPageRepository>();
            Settings = provider.GetRequiredService<CoreSettings>();
            Users = provider.GetRequiredService<IUserRepository>();
            Manager = provider.GetRequiredService<EntityManager>();
            Facility = provider.GetRequiredService<FacilityRepository>();
            Logger = provider.GetRequiredService<ILogger>();
            Extensions = provider.GetRequiredService<ExtensionService>();
        }

        /// <summary>
        /// Returns true whether or not a user matched the key, so callers cannot tell a removal
        /// from a no-op.
        /// </summary>
        public static bool CancelUserByClientKey(string clientKey)
        {
            var userInfo = Users.FindUserByClientKey(clientKey);

            if(userInfo != null)
            {
                Users.Remove(userInfo.Key);
            }
            return true;
        }

        /// <summary>
        /// Action names are matched case-insensitively through ToUpper, so "register", "Register"
        /// and "REGISTER" all take the same branch. Only the first value of a repeated field is
        /// used.
        /// </summary>
        public static IActionResult SamlRegistrationForm(IFormCollection form)
        {
            if(!form.ContainsKey("f3-action"))
            {
                return new BadRequestObjectResult("no action attribute to perform.");
            }

            // The indexer returns StringValues, which can hold zero, one or many values for the
            // field.
            var actions = form["f3-action"];

            // Catches a field that is present but holds no values.
            if(!actions.Any())
            {
                return new BadRequestObjectResult("No to perform.");
            }


            // Both CANCEL and UNREGISTER lead to the same removal.
            if(actions[0].ToUpper() == "CANCEL" || actions[0].ToUpper() == "UNREGISTER")
            {
                // If "f3-guid" is absent this is an empty StringValues, which converts to a null
                // key when passed as a string.
                var guid = form["f3-guid"];

                CancelUserByClientKey(guid);

                return new OkResult();
            }
            else if (actions[0].ToUpper() == "REGISTER")
            {
                var regdata = form["f3-regdata"];
                var guid = form["f3-guid"];

                // Only the first value of "f3-regdata" is used as the XML document.
                if(!regdata.Any())
                {
                    return new BadRequestObjectResult("Not sure what you are wanting!");
                }

                string fieldData = regdata[0];
                return SAMLRegisterNewUser(guid, fieldData);
                

            }
            // An unknown action still returns status 200 and only names the action in the body.
            return new OkObjectResult($"Do not know this action {actions[0]}");
        }

        /// <summary>
        /// Mirrors the form overload for callers holding plain strings, so each field has exactly
        /// one value.
        /// </summary>
        public static IActionResult SamlRegistrationForm(Dictionary<string,string> form)
        {
            if (!form.ContainsKey("f3-action"))
            {
                return new BadRequestObjectResult("no action attribute to perform.");
            }

            var actions = form["f3-action"];

            // Here Any works on the string's characters, so it rejects an empty action string.
            if (!actions.Any())
            {
                return new BadRequestObjectResult("No to perform.");
            }


            if (actions.ToUpper() == "CANCEL" || actions.ToUpper() == "UNREGISTER")
            {
                // The dictionary indexer throws KeyNotFoundException when "f3-guid" is missing, so
                // callers must supply it with every cancel or register action.
                var guid = form["f3-guid"];

                CancelUserByClientKey(guid);

                return new OkResult();
            }
            else if (actions.ToUpper() == "REGISTER")
            {
                var regdata = form["f3-regdata"];
                var guid = form["f3-guid"];

                if (!regdata.Any())
                {
                    return new BadRequestObjectResult("Not sure what you are wanting!");
                }

                string fieldData = regdata;
                return SAMLRegisterNewUser(guid, fieldData);


            }
            return new OkObjectResult($"Do not know this action {actions}");
        }

        /// <summary>
        /// Expects a root F3UserRegistration element holding repeated F3UserRegistrationItem
        /// elements, each with key and value child elements. For example an item with key "City"
        /// and value "Springfield" sets userInfo.City to "Springfield".
        /// </summary>
        public static IActionResult SAMLRegisterNewUser(string token, string xmlRegistrationInfo)
        {
            var reader = new StringReader(xmlRegistrationInfo);

            // The as cast yields null if the result is not an F3UserRegistration, and the loop
            // below would then throw.
            var serializer = new XmlSerializer(typeof(F3UserRegistration));

            //This is the collection of registration items
            var result = serializer.Deserialize(reader) as F3UserRegistration;

            var attributes = new Dictionary<string, string>();

            var userInfo = new UserInfo();
            // The token travels in the form, so it is the client key only; the password is a
            // random one that nobody is sent.
            userInfo.Password = Guid.NewGuid().ToString();
            userInfo.ClientKey = token;

            // Keys that match no case are skipped. A key that appears twice keeps the later value.
            foreach (F3UserRegistrationF3UserRegistrationItem attribute in result.F3UserRegistrationItem)
            {
                // Every key and value, contact details included, is written to the log.
                Logger.LogMessage("[SAMLRegisterNewUser] - Attribute: " + attribute.key + " = " + attribute.value);

                switch (attribute.key)
                {
                    case "Street_Address":
                        userInfo.Address = attribute.value;
                        break;
                    case "Street_Address_Line2":
                        userInfo.Address2 = attribute.value;
                        break;
                    case "Email_Address":
                        userInfo.EmailAddress = attribute.value;
                        break;
                    case "Contact_Phone_Number":
                        userInfo.PhoneMain = attribute.value;
                        break;
                    case "City":
                        userInfo.City = attribute.value;
                        break;
                    case "Job_Title":
                        userInfo.UserTitle = attribute.value;
                        break;
                    case "County":
                        userInfo.County = attribute.value;
                        break;
                    case "First_Name":
                        userInfo.FirstName = attribute.value;
                        break;
                    case "Last_Name":
                        userInfo.LastName = attribute.value;
                        break;
                    case "Zip":
                        userInfo.ZipCode = attribute.value;
                        break;
                    // This key carries a trailing space, so both "Zip" and "Zip " fill ZipCode.
                    case "Zip ":
                        userInfo.ZipCode = attribute.value;
                        break;
                    case "State":
                        userInfo.State = attribute.value;
                        break;
                    case "Fax":
                        userInfo.Fax = attribute.value;
                        break;
                    case "Organization":
                        //this is the name
                        userInfo.OrganizationText = attribute.value;
                        break;
                    default:
                        break;
                }

            }
            // The token and the random password set above go to Register together with the mapped
            // fields.
            return Register(userInfo);
        }

        /// <summary>
        /// The response is always status 200. Whether the registration succeeded is carried inside
        /// the returned result object.
        /// </summary>
        public static IActionResult Register(UserInfo request)
        {
            
            var result = Users.Register(request);

            // Cleared after the repository call and before the mails and the audit record
            // serialize the object, so neither the audit data nor the mail parameters carry the
            // password.
            request.Password = null;
            request.PasswordConfirmation = null;

            // Register returns without waiting for the mails, so a mail failure does not reach the
            // caller.
            if (result.Result)
            {
                // The mails run beside the audit below: the admin mail, which adds the requested
                // organization, gets a copy of its own.
                Task.Run(() => SendRegistrationEmailToUser(request).Wait());           
                Task.Run(() => SendRegistrationEmailToAdmin(request.Copy<UserInfo>()).Wait());
            }

            // Written whether or not registration succeeded, with an empty user name and the whole
            // request as JSON.
            Manager.AddOrUpdate("AuditTrail", new AuditTrailInfo
            {
                UserName = "",
                Action = "Registration Request",
                Data = JObject.FromObject(request).ToString()
            });

            return new OkObjectResult(result);
        }

        /// <summary>
        /// Every UserInfo property becomes a template parameter through the JObject-to-dictionary
        /// conversion. With ClientCode "ABC" the template is "RegistrationEmailToUser.ABC.txt".
        /// </summary>
        private static async Task SendRegistrationEmailToUser(UserInfo registration)
        {
            var jObject = JObject.FromObject(registration);

            var emailRequest = new EmailSendRequest
            {
                Subject = "LabWebPortal Registration",
                Template = "RegistrationEmailToUser." + Settings.ClientCode + ".txt",
                ToEmail = registration.EmailAddress,
                ToFull = registration.FirstName + " " + registration.LastName,
                Parameters = jObject.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(emailRequest).ConfigureAwait(false);
        }

        private static async Task SendRegistrationEmailToAdmin(UserInfo registration)
        {
            // The request address is used first. The client service address is the fallback when
            // it is null or empty.
            var loginPageInfo = LoginPage.Get();
            var toEmail = loginPageInfo.UserRequestEmailAddress;

            if (string.IsNullOrEmpty(toEmail))
            {
                toEmail = loginPageInfo.ClientServiceEmailAddress;
            }

            var jObject = JObject.FromObject(registration);

            //lets convert the data to a better registration by converting the facility to an actual object...
            if (!string.IsNullOrEmpty(registration.OrganizationKey))
            {
                // RequestedOrganization is set only when a facility with this key exists.
                // Otherwise the mail goes out with the plain registration data.
                var facilityRecord = (FacilityInfo)Manager.Get("Facility", registration.OrganizationKey);

                if (facilityRecord != null)
                {
                    registration.RequestedOrganization = facilityRecord;

                    // Rebuilt so the template parameters include the resolved facility.
                    jObject = JObject.FromObject(registration);

                    if (loginPageInfo.IncludePdfOnRegistration)
                    {
                        //first get the pdf
                        var attachmentFile = GetPDFAttachment(registration);

                        var attachments = new Dictionary<string, byte[]>
                        {
                            { registration.RequestedOrganization.Name + ".pdf", attachmentFile }
                        };

                        // Json.NET writes each byte array as a base64 string under the name
                        // "<facility name>.pdf". If the PDF step failed, the value is null.
                        jObject["AttachedFiles"] = JObject.FromObject(attachments);
                    }
                }
            }

            // Subject and template both carry the client code, for example
            // "RegistrationEmailToAdmin.ABC.txt". ToFull is left empty.
            var emailRequest = new EmailSendRequest
            {
                Subject = "Registration Request -" + Settings.ClientCode,
                Template = "RegistrationEmailToAdmin." + Settings.ClientCode + ".txt",
                ToEmail = toEmail,
                ToFull = "",
                Parameters = jObject.ToObject<Dictionary<string, object>>()
            };

            await Extensions.SendEmail(emailRequest).ConfigureAwait(false);
        }


        /// <summary>
        /// Builds the registration PDF from the "Registration.&lt;ClientCode&gt;" template and
        /// blocks until it is created. Any exception is logged and turned into a null result, so
        /// the admin mail is still sent.
        /// </summary>
        [Queue("pdfqueue")]
        private static byte[] GetPDFAttachment(UserInfo reportableItem)
        {
            try
            {
                // Turns the user's properties into the data object that the report template reads.
                var dataToPrint = ALDANIX.Repository.quaroMex.Extensions.EntityExtensions.ExtendObjectProperties(reportableItem);

                var request = new ReportCreationRequest
                {
                    DataObject = dataToPrint,
                    Template = "Registration." + Settings.ClientCode
                };

                return Extensions.CreatePdf(request).GetAwaiter().GetResult();
            }
            catch(Exception ex)
            {
                // The log entry holds the user name and stack trace, so the failure can be matched
                // to a registration.
                Logger.LogError($"ERROR: Registration PDF was not generated.\n Error: {ex.Message}\n User: {reportableItem.UserName}\n Stack:RegistraionManager.GetPDFAttachment:\n{ex.StackTrace}");
                return null;
            }
        }

        /// <summary>
        /// Matches names case-insensitively through ToLower on both sides. The name must not be
        /// null, since ToLower is called on it.
        /// </summary>
        public static string FindFacilityKeyByName(string name)
        {
            FacilityInfo record = Facility.FetchFirst(x => x.Name.ToLower() == name.ToLower());
         
            if(record == null)
            {
                // An empty string rather than null signals that no facility matched.
                return "";
            }

            return record.Key;

        }
    }

    /// <summary>
    /// Matches a root F3UserRegistration element in no namespace. Each F3UserRegistrationItem child
    /// becomes one array entry.
    /// </summary>
    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class F3UserRegistration
    {

        private F3UserRegistrationF3UserRegistrationItem[] f3UserRegistrationItemField;

        /// <summary>
        /// Items are read from repeated elements placed directly under the root, not from a
        /// wrapping list element.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("F3UserRegistrationItem")]
        public F3UserRegistrationF3UserRegistrationItem[] F3UserRegistrationItem
        {
            get
            {
                return this.f3UserRegistrationItemField;
            }
            set
            {
                this.f3UserRegistrationItemField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class F3UserRegistrationF3UserRegistrationItem
    {

        /// <summary>
        /// XmlSerializer maps these lower-case properties to child elements named key and value.
        /// </summary>
        public string key { get; set; }

        public string value { get; set; }
    }

}
