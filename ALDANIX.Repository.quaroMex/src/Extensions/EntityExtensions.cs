/*
 * Flattens order entities into data that templates can use. The Fill* extension methods copy
 * contact, facility, patient and insurance fields from lookup entities onto an order's own flat
 * fields. ExtendObjectProperties serializes any object to a JObject and adds derived keys beside
 * each property: dates and times in the user's zone and in EST, CST and PST, masked phone numbers,
 * upper and lower case copies, barcode-filtered strings, time zone abbreviations and numbered
 * label entries. The public ExtendObjectProperties overloads differ only in how they find the user
 * local time string, and each ends in the private overload. That overload walks every public
 * property once and passes date keys to SetDateFields, phone formatting to ApplyPhoneMask and
 * abbreviation lookups to TZNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using ALDANIX.Business;
using ALDANIX.Business.Entity;
using ALDANIX.Business.Entity.Vermont;
using ALDANIX.Business.Helpers;
using Newtonsoft.Json.Linq;
using TimeZoneNames;

namespace ALDANIX.Repository.quaroMex.Extensions;

/// <summary>
/// Holds no per-call state: every method works only on its arguments and the shared
/// _barcode39AllowedSymbols string, so the methods can be called in any order.
/// </summary>
public static class EntityExtensions
{
    public static void FillOrderCreatedByInfo(this TestOrderInfo order
        , UserInfo currentUser)
    {
        // DateCreated is stamped in UTC before the null check, so the order gets a creation time
        // even when no current user is supplied.
        order.DateCreated = DateTime.UtcNow;

        if (currentUser == null)
            return;

        // Creator contact details are copied only when the order's CreatedByKey equals the current
        // user's Key, so an order created by someone else keeps the creator details it already
        // holds.
        if (order.CreatedByKey == currentUser?.Key)
        {
            order.CreatedByPhoneMain = currentUser.PhoneMain;
            order.CreatedByEmail = currentUser.EmailAddress;
            order.CreatedByFirstName = currentUser.FirstName;
            order.CreatedByLastName = currentUser.LastName;
            order.CreatedByTitle = currentUser.UserTitle;
        }
    }

    /// <summary>
    /// Every field is overwritten, and a null item sets all of them to null rather than leaving old
    /// values, so pass only the physician meant to replace the current one.
    /// </summary>
    public static void FillPhysicianInfo(this TestOrderInfo order
        , PhysicianInfo item)
    {
        order.PhysicianCity = item?.City;
        order.PhysicianCountry = item?.Country;
        order.PhysicianEmail = item?.Email;
        order.PhysicianPhoneFax = item?.PhoneFax;
        order.PhysicianLimsKey = item?.LimsKey;
        order.PhysicianLastName = item?.LastName;
        order.PhysicianFirstName = item?.FirstName;
        order.PhysicianFullName = item?.FullName;
        order.PhysicianPhoneMain = item?.PhoneMain;
        order.PhysicianState = item?.State;
        order.PhysicianAddress = item?.Address;
        order.PhysicianZipCode = item?.ZipCode;
        order.PhysicianNpi = item?.Npi;
    }

    /// <summary>
    /// Like the physician filler, a null contact clears every LabContact field; the full name comes
    /// from the contact's Name property, not from joining the first and last names.
    /// </summary>
    public static void FillLabContactInfo(this TestOrderInfo order
        , LabContactInfo item)
    {
        order.LabContactDepartment = item?.Department;
        order.LabContactEmail = item?.Email;
        order.LabContactFax = item?.PhoneFax;
        order.LabContactLastName = item?.LastName;
        order.LabContactFirstName = item?.FirstName;
        order.LabContactMiddleName = item?.MiddleName;
        order.LabContactFullName = item?.Name;
        order.LabContactPhoneMain = item?.PhoneMain;
        order.LabContactAddress = item?.Address;
        order.LabContactState = item?.State;
        order.LabContactCity = item?.City;
        order.LabContactCounty = item?.County;
        order.LabContactZipCode = item?.ZipCode;
        order.LabHAICoordinatorID = item?.HAICoordinatorID;
    }

    /// <summary>
    /// Mirrors FillPrimaryInsuranceInfo field for field under the Secondary prefix; when a field is
    /// added to one, the other needs the same line to keep both insurance slots in step.
    /// </summary>
    public static void FillSecondaryInsuranceInfo(this TestOrderInfo order
        , PatientInsuranceInfo item)
    {
        order.SecondaryInsuranceKey = item?.Key;
        order.SecondaryInsuranceLimsKey = item?.LimsKey;
        order.SecondaryInsuranceName = item?.Name;
        order.SecondaryInsuranceCompName = item?.CompName;
        order.SecondaryInsurancePolicyId = item?.PolicyId;
        order.SecondaryInsurancePolicyHolderFirstName = item?.PolicyHolderFirstName;
        order.SecondaryInsurancePolicyHolderLastName = item?.PolicyHolderLastName;
        order.SecondaryInsurancePolicyHolderMiddleName = item?.PolicyHolderMiddleName;
        order.SecondaryInsurancePolicyHolderEmployer = item?.PolicyHolderEmployer;
        order.SecondaryInsurancePolicyHolderDriverLicense = item?.PolicyHolderDriverLicense;
        order.SecondaryInsurancePolicyHolderDateOfBirth = item?.PolicyHolderDateOfBirth;
        order.SecondaryInsurancePolicyHolderSSN = item?.PolicyHolderSSN;
        order.SecondaryInsurancePolicyHolderEmail = item?.PolicyHolderEmail;
        order.SecondaryInsuranceRelationshipToInsured = item?.RelationshipToInsured;
        order.SecondaryInsuranceInjuryDate = item?.InjuryDate;
        order.SecondaryInsuranceDateStarted = item?.DateStarted;
        order.SecondaryInsuranceDateExpired = item?.DateExpired;
        order.SecondaryInsuranceType = item?.InsuranceType;
        order.SecondaryInsuranceStatus = item?.Status;
        order.SecondaryInsuranceCode = item?.Code;
        order.SecondaryInsuranceCategory = item?.Category;
        order.SecondaryInsuranceAddress = item?.Address;
        order.SecondaryInsuranceCity = item?.City;
        order.SecondaryInsuranceState = item?.State;
        order.SecondaryInsuranceCountry = item?.County;
        order.SecondaryInsuranceZipCode = item?.ZipCode;
        order.SecondaryInsuranceGroupNumber = item?.GroupNumber;
        order.SecondaryInsuranceSubscriberNumber = item?.SubscriberNumber;
        order.SecondaryInsuranceInsuredName = item?.InsuredFullName;
    }

    /// <summary>
    /// Copies the whole insurance record, including policy holder identity and coverage dates, into
    /// the Primary* fields; a null insurance clears them all.
    /// </summary>
    public static void FillPrimaryInsuranceInfo(this TestOrderInfo order
        , PatientInsuranceInfo item)
    {
        order.PrimaryInsuranceKey = item?.Key;
        order.PrimaryInsuranceLimsKey = item?.LimsKey;
        order.PrimaryInsuranceName = item?.Name;
        order.PrimaryInsuranceCompName = item?.CompName;
        order.PrimaryInsurancePolicyId = item?.PolicyId;
        order.PrimaryInsurancePolicyHolderFirstName = item?.PolicyHolderFirstName;
        order.PrimaryInsurancePolicyHolderLastName = item?.PolicyHolderLastName;
        order.PrimaryInsurancePolicyHolderMiddleName = item?.PolicyHolderMiddleName;
        order.PrimaryInsurancePolicyHolderEmployer = item?.PolicyHolderEmployer;
        order.PrimaryInsurancePolicyHolderDriverLicense = item?.PolicyHolderDriverLicense;
        order.PrimaryInsurancePolicyHolderDateOfBirth = item?.PolicyHolderDateOfBirth;
        order.PrimaryInsurancePolicyHolderSSN = item?.PolicyHolderSSN;
        order.PrimaryInsurancePolicyHolderEmail = item?.PolicyHolderEmail;
        order.PrimaryInsuranceRelationshipToInsured = item?.RelationshipToInsured;
        order.PrimaryInsuranceInjuryDate = item?.InjuryDate;
        order.PrimaryInsuranceDateStarted = item?.DateStarted;
        order.PrimaryInsuranceDateExpired = item?.DateExpired;
        order.PrimaryInsuranceType = item?.InsuranceType;
        order.PrimaryInsuranceStatus = item?.Status;
        order.PrimaryInsuranceCode = item?.Code;
        order.PrimaryInsuranceCategory = item?.Category;
        order.PrimaryInsuranceAddress = item?.Address;
        order.PrimaryInsuranceCity = item?.City;
        order.PrimaryInsuranceState = item?.State;
        order.PrimaryInsuranceCountry = item?.County;
        order.PrimaryInsuranceZipCode = item?.ZipCode;
        order.PrimaryInsuranceGroupNumber = item?.GroupNumber;
        order.PrimaryInsuranceSubscriberNumber = item?.SubscriberNumber;
        order.PrimaryInsuranceInsuredName = item?.InsuredFullName;
    }

    /// <summary>
    /// Copies every patient demographic field, including the Races collection and the three
    /// RaceOther fields, onto the order; a null patient clears all of them, so the order never
    /// mixes two patients' data.
    /// </summary>
    public static void FillPatientInfo(this TestOrderInfo order
        , PatientInfo item)
    {
        order.PatientAddress = item?.Address;
        order.PatientAddressLine2 = item?.Address2;
        order.PatientCity = item?.City;
        order.PatientCounty = item?.County;
        order.PatientCountry = item?.Country;
        order.PatientDateOfBirth = item?.DateOfBirth;
        order.PatientDateOfDeath = item?.DateOfDeath;
        order.PatientEthnicity = item?.Ethnicity;
        order.PatientFirstName = item?.FirstName;
        order.PatientGender = item?.Gender;
        order.PatientGenderOther = item?.GenderOther;
        order.PatientLastName = item?.LastName;
        order.PatientLimsKey = item?.LimsKey;
        order.PatientMiddleName = item?.MiddleName;
        order.PatientMrn = item?.Mrn;
        order.PatientMedicaidNumber = item?.MedicaidNumber;
        order.PatientMaritalStatus = item?.MaritalStatus;
        order.PatientMaritalStatusOther = item?.MaritalStatusOther;
        order.PatientOccupation = item?.Occupation;
        order.PatientPregnant = item?.Pregnant;
        order.PatientPhoneMain = item?.PhoneMain;
        order.PatientPhoneFax = item?.PhoneFax;
        order.PatientEmail = item?.Email;
        order.PatientRace = item?.Race;
        order.PatientReligion = item?.Religion;
        order.PatientRaces = item?.Races;
        order.PatientRaceOther = item?.RaceOther;
        order.PatientRaceOther2 = item?.RaceOther2;
        order.PatientRaceOther3 = item?.RaceOther3;
        order.PatientSocialSecurityNumber = item?.SocialSecurityNumber;
        order.PatientState = item?.State;
        order.PatientZipCode = item?.ZipCode;
        order.PatientExternalPid = item?.ExternalPid;
        order.PatientIsDeceased = item?.IsDeceased;
        order.PatientRecentTravelHistory = item?.RecentTravelHistory;
        order.PatientSuspectedDisease = item?.SuspectedDisease;
        order.PatientEstimatedDueDate = item?.EstimatedDueDate;
        order.PatientCountyCode = item?.CountyCode;
        order.PatientLimsPid = item?.LimsPID;
        order.PatientWeight = item?.Weight;
        order.PatientHeight = item?.Height;
    }

    public static void FillPublicHealthOfficialInfo(this TestOrderInfo order, LabContactInfo item)
    {
        order.OfficialLastName = item?.LastName;
        order.OfficialFirstName = item?.FirstName;
        order.OfficialEmail = item?.Email;
        order.OfficialPhoneFax = item?.PhoneFax;
        order.OfficialName = item?.Name;
        order.OfficialPhone = item?.PhoneMain;
        order.OfficialFacilityType = item?.Type;
        order.OfficialState = item?.State;
        order.OfficialAddress = item?.Address;
        order.OfficialAddressLine2 = item?.Address2;
        order.OfficialCity = item?.City;
        order.OfficialCountry = item?.Country;
        order.OfficialCounty = item?.County;
        order.OfficialZipCode = item?.ZipCode;
        order.OfficialAgencyNumber = item?.AgencyNumber;
        order.OfficialCliaNumber = item?.CliaNumber;
        order.OfficialDepartment = item?.Department;
        order.OfficialTitle = item?.Title;
        order.OfficialProgram = item?.Program;
        order.OfficialHAICoordinatorID = item?.HAICoordinatorID;
    }

    /// <summary>
    /// The collection facility filler and FillFacilityInfo copy overlapping but different field
    /// sets: this one adds ZALRIRIXName, ZALRIRIXOther and Title and leaves out DefaultContact and
    /// HL7Id.
    /// </summary>
    public static void FillCollectionFacilityInfo(this TestOrderInfo order, FacilityInfo item)
    {
        order.CollectionFacilityCity = item?.City;
        order.CollectionFacilityContactLastName = item?.DefaultContactLastName;
        order.CollectionFacilityContactFirstName = item?.DefaultContactFirstName;
        order.CollectionFacilityCountry = item?.Country;
        order.CollectionFacilityCounty = item?.County;
        order.CollectionFacilityEmail = item?.Email;
        order.CollectionFacilityPhoneFax = item?.PhoneFax;
        order.CollectionFacilityLimsKey = item?.LimsKey;
        order.CollectionFacilityNpi = item?.Npi;
        order.CollectionFacilityLimsId = item?.LimsId;
        order.CollectionFacilityName = item?.Name;
        order.CollectionFacilityPhoneMain = item?.PhoneMain;
        order.CollectionFacilityState = item?.State;
        order.CollectionFacilityAddress = item?.Address;
        order.CollectionFacilityAddressLine2 = item?.Address2;
        order.CollectionFacilityLabType = item?.LabType;
        order.CollectionFacilityLabTypeOther = item?.LabTypeOther;
        order.CollectionFacilityLabTypeNumber = item?.LabTypeNumber;
        order.CollectionFacilityType = item?.FacilityType;
        order.CollectionFacilityTypeOther = item?.FacilityTypeOther;
        order.CollectionFacilityZipCode = item?.ZipCode;
        order.CollectionFacilityAgencyNumber = item?.AgencyNumber;
        order.CollectionFacilityCliaNumber = item?.CliaNumber;
        order.CollectionFacilityDepartment = item?.Department;
        order.CollectionFacilityZALRIRIXName = item?.ZALRIRIXName;
        order.CollectionFacilityZALRIRIXOther = item?.ZALRIRIXOther;
        order.CollectionFacilityTitle = item?.Title;
    }

    /// <summary>
    /// Fills the order's main Facility* fields; a null facility clears each of them, including the
    /// LIMS and HL7 identifiers.
    /// </summary>
    public static void FillFacilityInfo(this TestOrderInfo order, FacilityInfo facility)
    {
        order.FacilityCity = facility?.City;
        order.FacilityContact = facility?.DefaultContact;
        order.FacilityContactLastName = facility?.DefaultContactLastName;
        order.FacilityContactFirstName = facility?.DefaultContactFirstName;
        order.FacilityCountry = facility?.Country;
        order.FacilityCounty = facility?.County;
        order.FacilityEmail = facility?.Email;
        order.FacilityPhoneFax = facility?.PhoneFax;
        order.FacilityLimsKey = facility?.LimsKey;
        order.FacilityLimsId = facility?.LimsId;
        order.FacilityHL7Id = facility?.HL7Id;
        order.FacilityName = facility?.Name;
        order.FacilityPhoneMain = facility?.PhoneMain;
        order.FacilityState = facility?.State;
        order.FacilityAddress = facility?.Address;
        order.FacilityAddressLine2 = facility?.Address2;
        order.FacilityLabType = facility?.LabType;
        order.FacilityLabTypeOther = facility?.LabTypeOther;
        order.FacilityLabTypeNumber = facility?.LabTypeNumber;
        order.FacilityType = facility?.FacilityType;
        order.FacilityTypeOther = facility?.FacilityTypeOther;
        order.FacilityCliaNumber = facility?.CliaNumber;
        order.FacilityZipCode = facility?.ZipCode;
        order.FacilityNpi = facility?.Npi;
        order.FacilityAgencyNumber = facility?.AgencyNumber;
        order.FacilityDepartment = facility?.Department;
    }

    /// <summary>
    /// Overwrites only the address, category and name of a patient insurance record with the
    /// provider's values; the policy and policy holder fields are left untouched, and a null
    /// provider clears only these seven.
    /// </summary>
    public static void FillInsuranceProviderInfo(this PatientInsuranceInfo info
        , InsuranceProviderInfo item)
    {
        info.Address = item?.Address;
        info.State = item?.State;
        info.City = item?.City;
        info.County = item?.County;
        info.ZipCode = item?.ZipCode;
        info.Category = item?.Category;
        info.Name = item?.Name;
    }

    /// <summary>
    /// Unlike the TestOrderInfo overload, this copies the user's details with no key check, so a
    /// null user clears the creator name, phone and email.
    /// </summary>
    public static void FillOrderCreatedByInfo(this VTTestOrderInfo order, UserInfo currentUser)
    {
        order.CreatedByPhoneMain = currentUser?.PhoneMain;
        order.CreatedByEmail = currentUser?.EmailAddress;
        order.CreatedByFirstName = currentUser?.FirstName;
        order.CreatedByLastName = currentUser?.LastName;

        // A title that is already set is kept; only an empty or null title is filled from the
        // user.
        if (string.IsNullOrEmpty(order.CreatedByTitle))
            order.CreatedByTitle = currentUser?.UserTitle;

        // The timestamp is written last, in UTC, whether or not a user was given.
        order.DateCreated = DateTime.UtcNow;
    }

    /// <summary>
    /// Fills only the ten address and contact fields that VTTestOrderInfo carries for a facility; a
    /// null facility clears them.
    /// </summary>
    public static void FillFacilityInfo(this VTTestOrderInfo order
        , FacilityInfo facility)
    {
        order.FacilityCity = facility?.City;
        order.FacilityCountry = facility?.Country;
        order.FacilityCounty = facility?.County;
        order.FacilityEmail = facility?.Email;
        order.FacilityPhoneFax = facility?.PhoneFax;
        order.FacilityName = facility?.Name;
        order.FacilityPhoneMain = facility?.PhoneMain;
        order.FacilityState = facility?.State;
        order.FacilityAddress = facility?.Address;
        order.FacilityZipCode = facility?.ZipCode;
    }

    /// <summary>
    /// Maps the VT insurance record onto the order's PatientPrimaryInsurance* fields; the insured's
    /// full name becomes the subscriber name.
    /// </summary>
    public static void FillPrimaryInsuranceInfo(this VTTestOrderInfo order
        , VTPatientInsuranceInfo insurance)
    {
        order.PatientPrimaryInsuranceGroupNumber = insurance?.GroupNumber;
        order.PatientPrimaryInsuranceIDNumber = insurance?.IDNumber;
        order.PatientPrimaryInsuranceName = insurance?.InsuranceProviderName;
        order.PatientPrimaryInsuranceRelationshipToSubscriber = insurance?.RelationshipToInsured;
        order.PatientPrimaryInsuranceSubscriberName = insurance?.InsuredFullName;
    }

    /// <summary>
    /// Same mapping as the primary filler, written into the PatientSecondaryInsurance* fields.
    /// </summary>
    public static void FillSecondaryInsuranceInfo(this VTTestOrderInfo order
        , VTPatientInsuranceInfo insurance)
    {
        order.PatientSecondaryInsuranceGroupNumber = insurance?.GroupNumber;
        order.PatientSecondaryInsuranceIDNumber = insurance?.IDNumber;
        order.PatientSecondaryInsuranceName = insurance?.InsuranceProviderName;
        order.PatientSecondaryInsuranceRelationshipToSubscriber = insurance?.RelationshipToInsured;
        order.PatientSecondaryInsuranceSubscriberName = insurance?.InsuredFullName;
    }

    /// <summary>
    /// Single quotes are stripped from UserLocalTime before it is handed to the time conversion; a
    /// null UserLocalTime stays null.
    /// </summary>
    public static object ExtendObjectProperties(this TestOrderInfo obj)
    {
        var userLocalTime = obj.UserLocalTime?.Replace("'", "");
        return ExtendObjectProperties(obj, userLocalTime);
    }

    public static object ExtendObjectProperties(this VTTestOrderInfo obj)
    {
        var userLocalTime = obj.UserLocalTime?.Replace("'", "");
        return ExtendObjectProperties(obj, userLocalTime);
    }

    /// <summary>
    /// Fallback for any type: UserLocalTime is found by reflection when the type declares it, read
    /// as a string and stripped of single quotes; without such a property the user time stays null
    /// and dates fall back to EST labelling.
    /// </summary>
    public static object ExtendObjectProperties(this object obj)
    {
        string userLocalTime = null;

        if (obj.GetType().GetProperties().Any(p => p.Name == "UserLocalTime"))
            userLocalTime = Convert.ToString(
                obj.GetType().GetProperties().First(p => p.Name == "UserLocalTime").GetValue(obj))
                ?.Replace("'", "");

        return ExtendObjectProperties(obj, userLocalTime);
    }

    /// <summary>
    /// The property value wins; the supplied userTodayLocalTime is used only when the property is
    /// missing or empty and the date is not DateTime.MinValue, in which case its current-culture
    /// ToString text becomes the user local time.
    /// </summary>
    public static object ExtendObjectProperties(this object obj, DateTime userTodayLocalTime)
    {
        string userLocalTime = null;
        var userLocalTimeProperty = obj.GetType().GetProperty("UserLocalTime");

        if (userLocalTimeProperty != null) userLocalTime = Convert.ToString(userLocalTimeProperty.GetValue(obj))?.Replace("'", "");

        if (string.IsNullOrEmpty(userLocalTime))
            if (userTodayLocalTime != DateTime.MinValue)
                userLocalTime = userTodayLocalTime.ToString();


        return ExtendObjectProperties(obj, userLocalTime);
    }

    /// <summary>
    /// Core of the extension: builds a JObject from obj and, property by property, adds derived
    /// keys; the returned JObject carries all additions and obj itself is not modified.
    /// </summary>
    private static object ExtendObjectProperties(object obj, string userLocalTime)
    {
        var extended = JObject.FromObject(obj);
        // The current culture name selects the language of the abbreviations that TZNames returns.
        var cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
        TimeZoneInfo timeZoneInfo = null;
        // Only the first property of type TimeZoneInfo supplies the zone for every date's
        // abbreviation; with none, zone stays null, the DST keys hold plain times and the
        // abbreviation keys are empty.
        var timeZoneProp = obj.GetType().GetProperties().FirstOrDefault(p => p.PropertyType==typeof(TimeZoneInfo));
        if (timeZoneProp != null)
        {
            timeZoneInfo = (TimeZoneInfo)timeZoneProp.GetValue(obj);
        }
        var properties = obj.GetType().GetProperties();
        foreach (var propertyInfo in properties)
        {
            // Birth and death dates are matched by a case-insensitive name prefix and parsed from
            // their string form; values that do not parse add no keys here.
            if (propertyInfo.Name.ToLower().StartsWith("patientdateofbirth") ||
                propertyInfo.Name.ToLower().StartsWith("patientdateofdeath"))
                if (DateTime.TryParse(propertyInfo.GetValue(obj)?.ToString(), out var result))
                {
                    extended.Add(propertyInfo.Name + "DateOnly", result.ToString("d"));     // 6/15/2008
                    extended.Add(propertyInfo.Name + "TimeOnly", result.ToString("hh:mm tt"));
                    extended.Add(propertyInfo.Name + "TimeOnlyHHmm", result.ToString("HH:mm"));
                    extended.Add(propertyInfo.Name + "DateOnlyDDMMYYYY", result.ToString("dd/MM/yyyy"));     // 15/06/2008
                }
            if (propertyInfo.Name.ToLower().StartsWith("PatientEstimatedDueDate"))
                if (DateTime.TryParse(propertyInfo.GetValue(obj)?.ToString(), out var result))
                {
                    extended.Add(propertyInfo.Name + "DateOnly", result.ToString("d"));     // 6/15/2008
                    extended.Add(propertyInfo.Name + "TimeOnly", result.ToString("hh:mm tt"));
                    extended.Add(propertyInfo.Name + "TimeOnlyHHmm", result.ToString("HH:mm"));
                    extended.Add(propertyInfo.Name + "DateOnlyDDMMYYYY", result.ToString("dd/MM/yyyy"));     // 15/06/2008
                }

            // A correctionFields property gets its own derived keys inside a nested object rather
            // than at the top level of the JObject.
            if (propertyInfo.Name.ToLower().Contains("correctionfields"))
            {
                var correctionFields =
                    new Dictionary<string, object>((Dictionary<string, object>)propertyInfo.GetValue(obj));

                // ToList takes a snapshot because the loop adds keys to correctionFields, which
                // would otherwise invalidate the enumerator.
                foreach (var item in correctionFields.ToList())
                {
                    // Boxed DateTime values resolve to the Dictionary overload of SetDateFields
                    // that takes a non-nullable DateTime.
                    if (item.Value?.GetType() == typeof(DateTime))
                    {
                        DateTime value = (DateTime)item.Value;
                        SetDateFields(userLocalTime, timeZoneInfo, correctionFields, item.Key, value);
                    }
                    if (item.Value?.GetType() == typeof(DateTime?))
                    {
                        DateTime? value = (DateTime?)item.Value;
                        SetDateFields(userLocalTime, timeZoneInfo, correctionFields, item.Key, value);
                    }

                    // Keys containing phone or fax in any case get a masked copy under key +
                    // "Masked"; the indexer overwrites, so an existing key of that name does not
                    // throw.
                    if (item.Key.Contains("phone", StringComparison.InvariantCultureIgnoreCase) ||
                    item.Key.Contains("fax", StringComparison.InvariantCultureIgnoreCase))
                    {
                        correctionFields[item.Key + "Masked"] = ApplyPhoneMask(Convert.ToString(item.Value));
                    }
                }

                // The rebuilt dictionary is stored under the key "correctionFields", replacing any
                // value already stored under that exact key.
                extended["correctionFields"] = JObject.FromObject(correctionFields);
            }

            // Overload resolution picks the non-nullable JObject overload for DateTime properties,
            // so they get no DateOnlyDDMMYYYY or UserTimeZoneDateOnlyDDMMYYYY keys.
            if (propertyInfo.PropertyType == typeof(DateTime))
            {
                DateTime value = (DateTime)propertyInfo.GetValue(obj);
                SetDateFields(userLocalTime, extended, timeZoneInfo, propertyInfo.Name, value);
            }
            // Nullable dates use the DateTime? overload, which writes empty strings for every key
            // when the value is null, so templates always find the keys.
            if (propertyInfo.PropertyType == typeof(DateTime?))
            {
                DateTime? value = (DateTime?)propertyInfo.GetValue(obj);
                SetDateFields(userLocalTime, extended, timeZoneInfo, propertyInfo.Name, value);
            }

            // Properties whose names start with question hold free-text answers that may be a
            // date, a time or a phone number, so each one gets date keys, an HHmm key and a
            // PhoneMasked key.
            if (propertyInfo.Name.ToLower().StartsWith("question"))
            {
                var propValue = propertyInfo.GetValue(obj);
                string propValStr = null;
                if (propValue != null)
                {
                    propValStr = propValue.ToString();
                }
                // An answer that parses as a date goes through the non-nullable DateTime overload
                // of SetDateFields, like any DateTime property.
                if (DateTime.TryParse(propValStr, out var result))
                {
                    SetDateFields(userLocalTime, extended, timeZoneInfo, propertyInfo.Name, result);
                }
                else
                {
                    // An answer that is not a date is copied unchanged under the same key names,
                    // so a template can reference a date key for any question.
                    extended.Add(propertyInfo.Name + "DateOnly", propValStr);
                    extended.Add(propertyInfo.Name + "TimeOnly", propValStr);
                    extended.Add(propertyInfo.Name + "UserTimeZone", propValStr);
                    extended.Add(propertyInfo.Name + "UserTimeZoneDateOnly", propValStr);
                    extended.Add(propertyInfo.Name + "UserTimeZoneTimeOnly", propValStr);
                    extended.Add(propertyInfo.Name + "UserTimeZoneDST", propValStr);

                    extended[propertyInfo.Name + "UserTimeZone"] = propValStr;
                    extended[propertyInfo.Name + "UserTimeZoneDateOnly"] = propValStr;
                    extended[propertyInfo.Name + "UserTimeZoneTimeOnly"] = propValStr;
                    extended[propertyInfo.Name + "UserTimeZoneDST"] = propValStr;
                    extended[propertyInfo.Name + "EST"] = propValStr;
                    extended[propertyInfo.Name + "ESTDateOnly"] = propValStr;
                    extended[propertyInfo.Name + "ESTTimeOnly"] = propValStr;
                    extended[propertyInfo.Name + "CST"] = propValStr;
                    extended[propertyInfo.Name + "CSTDateOnly"] = propValStr;
                    extended[propertyInfo.Name + "CSTTimeOnly"] = propValStr;
                    extended[propertyInfo.Name + "PST"] = propValStr;
                    extended[propertyInfo.Name + "PSTDateOnly"] = propValStr;
                    extended[propertyInfo.Name + "PSTTimeOnly"] = propValStr;
                }

                // HHmm keeps only the digits, and exactly four digits are split into hours and
                // minutes: "0930" becomes "09:30", while "9:30 AM" becomes "930" and stays that
                // way. Null or empty answers pass through.
                var strippedTime = propValStr;
                if (!string.IsNullOrEmpty(strippedTime))
                {
                    strippedTime = new string(strippedTime.Where(c => char.IsDigit(c)).ToArray());

                    if (strippedTime != null && strippedTime.Length == 4)
                        strippedTime = strippedTime.Remove(2) + ":" + strippedTime.Remove(0, 2);
                }

                extended[propertyInfo.Name + "HHmm"] = strippedTime;

                // The answer is masked as a phone number whatever it holds; non-phone text just
                // comes back as its digits.
                var maskedPhone = ApplyPhoneMask(propValStr);

                if (extended.Properties().Any(p => p.Name != propertyInfo.Name + "PhoneMasked")) 
                    extended.Add(propertyInfo.Name + "PhoneMasked", maskedPhone);
            }
            // Names containing phone or fax are matched case-insensitively, and their values are
            // cast to string, so such properties must be string-typed or the cast throws
            // InvalidCastException.
            if (propertyInfo.Name.ToLower().Contains("phone") ||
                propertyInfo.Name.ToLower().Contains("fax"))
            {
                var maskedPhone = ApplyPhoneMask((string)propertyInfo.GetValue(obj));

                if (extended.Properties().Any(p => p.Name != propertyInfo.Name + "Masked")) 
                    extended.Add(propertyInfo.Name + "Masked", maskedPhone);
            }

            // Each string property gets upper-case, lower-case and barcode copies. For example
            // "ab#1-2" becomes "AB1-2" under Barcode39, because # is not in the allowed set. A
            // null string gives null for all three.
            if (propertyInfo.PropertyType == typeof(string))
            {
                extended.Add(propertyInfo.Name + "ToUpper", ((string) propertyInfo.GetValue(obj))?.ToUpper());
                extended.Add(propertyInfo.Name + "ToLower", ((string) propertyInfo.GetValue(obj))?.ToLower());
                extended.Add(propertyInfo.Name + "Barcode39", RemoveUnwantedChar((string) propertyInfo.GetValue(obj), _barcode39AllowedSymbols)
                    ?.ToUpper());
            }
            // Time zone properties get the standard abbreviation for the current culture, whatever
            // the date; a null zone or a null abbreviation gives an empty string.
            if (propertyInfo.PropertyType == typeof(TimeZoneInfo))
            {
                var zone = (TimeZoneInfo)propertyInfo.GetValue(obj);
                var displayName = "";
                if (zone != null)
                {
                    var tzInfo = TZNames.GetAbbreviationsForTimeZone(zone.Id, cultureName);
                    displayName = tzInfo.Standard;
                }
                extended.Add(propertyInfo.Name + "DisplayName", displayName ?? "");
            }

            // A List<> property named labels (in any case) is flattened into one key per entry.
            if (propertyInfo.Name.ToLower() == "labels" &&
                propertyInfo.PropertyType.IsGenericType &&
                propertyInfo.PropertyType.GetGenericTypeDefinition() == typeof(List<>))
            {
                // The as cast yields null for any other element type, so such lists are skipped.
                // An entry { Name: X } at index 0 produces the key LabelsName1 holding X.
                var labels = propertyInfo.GetValue(obj) as List<Dictionary<string, string>>;

                if (labels != null && labels.Any())
                    for (int i = 0; i < labels.Count; i++)
                        foreach (var label in labels[i]) extended.Add(propertyInfo.Name + label.Key + (i + 1), label.Value);
            }
        }

        return extended;
    }

    /// <summary>
    /// Reduces the value to its digits and formats only 10- or 11-digit results; any other length
    /// comes back as bare digits, and null or empty input is returned unchanged.
    /// </summary>
    private static string ApplyPhoneMask(string value)
    {
        if (!string.IsNullOrEmpty(value))
            value = new string(value.Where(c => char.IsDigit(c)).ToArray());

        var maskedPhone = value;

        // Ten digits: "555-123-4567" gives "5551234567", then "(555) 123-4567", built from the
        // first three digits, the next three and the last four.
        if (value != null && value.Length == 10)
            maskedPhone = "(" + value.Remove(3) + ") " +
                          value.Remove(0, 3).Remove(3, 4) + "-" +
                          value.Remove(0, 6);

        // Eleven digits keep the leading digit as a prefix: "15551234567" becomes "1 (555)
        // 123-4567".
        if (value != null && value.Length == 11)
            maskedPhone = value.Remove(1) + " (" + value.Remove(0, 1).Remove(3, 7) + ") " +
                          value.Remove(0, 4).Remove(3, 4) + "-" +
                          value.Remove(0, 7);

        return maskedPhone;
    }

    /// <summary>
    /// Dictionary twin of the JObject nullable overload. It adds the local format keys, the
    /// user-zone keys and the EST, CST and PST keys, with empty strings when value is null. Add
    /// throws ArgumentException if a generated key already exists, so each property name may be
    /// processed once.
    /// </summary>
    private static void SetDateFields(
        string userLocalTime, TimeZoneInfo zone, Dictionary<string, object> extended, string propertyName, DateTime? value)
    {
        // "d" is the culture's short date pattern. In custom patterns '/' and ':' become the
        // culture's separators, so "dd/MM/yyyy" may not use slashes. A time of 14:05 gives "02:05
        // PM" and "14:05".
        extended.Add(propertyName + "DateOnly", value.HasValue ? value.Value.ToString("d") : "");
        extended.Add(propertyName + "TimeOnly", value.HasValue ? value.Value.ToString("hh:mm tt") : "");
        extended.Add(propertyName + "TimeOnlyHHmm", value.HasValue ? value.Value.ToString("HH:mm") : "");
        extended.Add(propertyName + "DateOnlyDDMMYYYY", value.HasValue ? value.Value.ToString("dd/MM/yyyy") : "");
        extended.Add(propertyName + "UserTimeZone", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString() : "");
        extended.Add(propertyName + "UserTimeZoneDateOnly", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("d") : "");
        extended.Add(propertyName + "UserTimeZoneDateOnlyDDMMYYYY", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("dd/MM/yyyy") : "");
        extended.Add(propertyName + "UserTimeZoneTimeOnly", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("hh:mm tt") : "");
        extended.Add(propertyName + "UserTimeZoneTimeOnlyHHmm", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("HH:mm") : "");
        extended.Add(propertyName + "UserTimeZoneDST", value.HasValue ? AddTimezoneAbbreviation(value.Value.ToUserTimeZone(userLocalTime), zone) : "");
        extended.Add(propertyName + "UserTimeZoneAbbreviation", value.HasValue ? GetTimezoneAbbreviation(value.Value.ToUserTimeZone(userLocalTime), zone) : "");

        // Without a user local time, the user-zone keys are overwritten with the EST conversion
        // plus an " EST" suffix; UserTimeZoneAbbreviation is not overwritten and keeps its
        // zone-based value or the empty string.
        if (string.IsNullOrEmpty(userLocalTime))
        {
            extended[propertyName + "UserTimeZone"] = value.HasValue ? $"{value.Value.ToESTTimeZone()} EST" : "";
            extended[propertyName + "UserTimeZoneDateOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():d} EST" : "";
            extended[propertyName + "UserTimeZoneDateOnlyDDMMYYYY"] = value.HasValue ? $"{value.Value.ToESTTimeZone():dd/MM/yyyy} EST" : "";
            extended[propertyName + "UserTimeZoneTimeOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():hh:mm tt} EST" : "";
            extended[propertyName + "UserTimeZoneTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToESTTimeZone():HH:mm} EST" : "";
            extended[propertyName + "UserTimeZoneDST"] = value.HasValue ? $"{value.Value.ToESTTimeZone()} EST" : "";
        }

        // The fixed-zone keys are always written with the indexer, so they replace earlier values
        // instead of throwing on duplicates.
        extended[propertyName + "EST"] = value.HasValue ? $"{value.Value.ToESTTimeZone()}" : "";
        extended[propertyName + "ESTDateOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():d}" : "";
        extended[propertyName + "ESTTimeOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():hh:mm tt}" : "";
        extended[propertyName + "ESTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToESTTimeZone():HH:mm}" : "";
        extended[propertyName + "CST"] = value.HasValue ? $"{value.Value.ToCSTTimeZone()}" : "";
        extended[propertyName + "CSTDateOnly"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():d}" : "";
        extended[propertyName + "CSTTimeOnly"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():hh:mm tt}" : "";
        extended[propertyName + "CSTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():HH:mm}" : "";
        extended[propertyName + "PST"] = value.HasValue ? $"{value.Value.ToPSTTimeZone()}" : "";
        extended[propertyName + "PSTDateOnly"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():d}" : "";
        extended[propertyName + "PSTTimeOnly"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():hh:mm tt}" : "";

        extended[propertyName + "PSTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():HH:mm}" : "";
    }

    /// <summary>
    /// JObject version of the nullable overload, used for DateTime? properties; the four
    /// SetDateFields overloads write near-identical key sets and need matching edits when a format
    /// is added.
    /// </summary>
    private static void SetDateFields(
        string userLocalTime, JObject extended, TimeZoneInfo zone, string propertyName, DateTime? value)
    {
        extended.Add(propertyName + "DateOnly", value.HasValue ? value.Value.ToString("d") : "");
        extended.Add(propertyName + "TimeOnly", value.HasValue ? value.Value.ToString("hh:mm tt") : "");
        extended.Add(propertyName + "TimeOnlyHHmm", value.HasValue ? value.Value.ToString("HH:mm") : "");
        extended.Add(propertyName + "DateOnlyDDMMYYYY", value.HasValue ? value.Value.ToString("dd/MM/yyyy") : "");
        extended.Add(propertyName + "UserTimeZone", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString() : "");
        extended.Add(propertyName + "UserTimeZoneDateOnly", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("d") : "");
        extended.Add(propertyName + "UserTimeZoneDateOnlyDDMMYYYY", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("dd/MM/yyyy") : "");
        extended.Add(propertyName + "UserTimeZoneTimeOnly", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("hh:mm tt") : "");
        extended.Add(propertyName + "UserTimeZoneTimeOnlyHHmm", value.HasValue ? value.Value.ToUserTimeZone(userLocalTime).ToString("HH:mm") : "");
        extended.Add(propertyName + "UserTimeZoneDST", value.HasValue ? AddTimezoneAbbreviation(value.Value.ToUserTimeZone(userLocalTime), zone) : "");
        extended.Add(propertyName + "UserTimeZoneAbbreviation", value.HasValue ? GetTimezoneAbbreviation(value.Value.ToUserTimeZone(userLocalTime), zone) : "");

        if (string.IsNullOrEmpty(userLocalTime))
        {
            extended[propertyName + "UserTimeZone"] = value.HasValue ? $"{value.Value.ToESTTimeZone()} EST" : "";
            extended[propertyName + "UserTimeZoneDateOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():d} EST" : "";
            extended[propertyName + "UserTimeZoneDateOnlyDDMMYYYY"] = value.HasValue ? $"{value.Value.ToESTTimeZone():dd/MM/yyyy} EST" : "";
            extended[propertyName + "UserTimeZoneTimeOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():hh:mm tt} EST" : "";
            extended[propertyName + "UserTimeZoneTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToESTTimeZone():HH:mm} EST" : "";
            extended[propertyName + "UserTimeZoneDST"] = value.HasValue ? $"{value.Value.ToESTTimeZone()} EST" : "";
        }

        extended[propertyName + "EST"] = value.HasValue ? $"{value.Value.ToESTTimeZone()}" : "";
        extended[propertyName + "ESTDateOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():d}" : "";
        extended[propertyName + "ESTTimeOnly"] = value.HasValue ? $"{value.Value.ToESTTimeZone():hh:mm tt}" : "";
        extended[propertyName + "ESTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToESTTimeZone():HH:mm}" : "";
        extended[propertyName + "CST"] = value.HasValue ? $"{value.Value.ToCSTTimeZone()}" : "";
        extended[propertyName + "CSTDateOnly"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():d}" : "";
        extended[propertyName + "CSTTimeOnly"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():hh:mm tt}" : "";
        extended[propertyName + "CSTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToCSTTimeZone():HH:mm}" : "";
        extended[propertyName + "PST"] = value.HasValue ? $"{value.Value.ToPSTTimeZone()}" : "";
        extended[propertyName + "PSTDateOnly"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():d}" : "";
        extended[propertyName + "PSTTimeOnly"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():hh:mm tt}" : "";

        extended[propertyName + "PSTTimeOnlyHHmm"] = value.HasValue ? $"{value.Value.ToPSTTimeZone():HH:mm}" : "";
    }

    /// <summary>
    /// Non-nullable dictionary overload, used for boxed DateTime values in correctionFields; its
    /// key set matches the nullable overloads.
    /// </summary>
    private static void SetDateFields(string userLocalTime, TimeZoneInfo zone, Dictionary<string, object> dict, string propertyName, DateTime date)
    {
        dict.Add(propertyName + "DateOnly", date.ToString("d"));
        dict.Add(propertyName + "TimeOnly", date.ToString("hh:mm tt"));
        dict.Add(propertyName + "TimeOnlyHHmm", date.ToString("HH:mm"));
        dict.Add(propertyName + "DateOnlyDDMMYYYY", date.ToString("dd/MM/yyyy"));

        // The user-zone conversion is done once here and reused for every user-zone key.
        var userTime = date.ToUserTimeZone(userLocalTime);

        dict.Add(propertyName + "UserTimeZone", userTime.ToString());
        dict.Add(propertyName + "UserTimeZoneDateOnly", userTime.ToString("d"));
        dict.Add(propertyName + "UserTimeZoneDateOnlyDDMMYYYY", userTime.ToString("dd/MM/yyyy"));
        dict.Add(propertyName + "UserTimeZoneTimeOnly", userTime.ToString("hh:mm tt"));
        dict.Add(propertyName + "UserTimeZoneTimeOnlyHHmm", userTime.ToString("HH:mm"));
        dict.Add(propertyName + "UserTimeZoneDST", AddTimezoneAbbreviation(userTime, zone));
        dict.Add(propertyName + "UserTimeZoneAbbreviation", GetTimezoneAbbreviation(userTime, zone));

        if (string.IsNullOrEmpty(userLocalTime))
        {
            dict[propertyName + "UserTimeZone"] = $"{date.ToESTTimeZone()} EST";
            dict[propertyName + "UserTimeZoneDateOnly"] = $"{date.ToESTTimeZone():d} EST";
            dict[propertyName + "UserTimeZoneDateOnlyDDMMYYYY"] = $"{date.ToESTTimeZone():dd/MM/yyyy} EST";
            dict[propertyName + "UserTimeZoneTimeOnly"] = $"{date.ToESTTimeZone():hh:mm tt} EST";
            dict[propertyName + "UserTimeZoneTimeOnlyHHmm"] = $"{date.ToESTTimeZone():HH:mm} EST";
            dict[propertyName + "UserTimeZoneDST"] = $"{date.ToESTTimeZone()} EST";
        }

        dict[propertyName + "EST"] = $"{date.ToESTTimeZone()}";
        dict[propertyName + "ESTDateOnly"] = $"{date.ToESTTimeZone():d}";
        dict[propertyName + "ESTTimeOnly"] = $"{date.ToESTTimeZone():hh:mm tt}";
        dict[propertyName + "ESTTimeOnlyHHmm"] = $"{date.ToESTTimeZone():HH:mm}";
        dict[propertyName + "CST"] = $"{date.ToCSTTimeZone()}";
        dict[propertyName + "CSTDateOnly"] = $"{date.ToCSTTimeZone():d}";
        dict[propertyName + "CSTTimeOnly"] = $"{date.ToCSTTimeZone():hh:mm tt}";
        dict[propertyName + "CSTTimeOnlyHHmm"] = $"{date.ToCSTTimeZone():HH:mm}";
        dict[propertyName + "PST"] = $"{date.ToPSTTimeZone()}";
        dict[propertyName + "PSTDateOnly"] = $"{date.ToPSTTimeZone():d}";
        dict[propertyName + "PSTTimeOnly"] = $"{date.ToPSTTimeZone():hh:mm tt}";

        dict[propertyName + "PSTTimeOnlyHHmm"] = $"{date.ToPSTTimeZone():HH:mm}";
    }

    /// <summary>
    /// Non-nullable JObject overload, used for DateTime properties and question answers that parse
    /// as dates; it writes no DateOnlyDDMMYYYY and no UserTimeZoneDateOnlyDDMMYYYY keys.
    /// </summary>
    private static void SetDateFields(string userLocalTime,
        JObject extended,
        TimeZoneInfo zone,
        string name,
        DateTime datetime)
    {
        extended.Add(name + "DateOnly", datetime.ToString("d"));
        extended.Add(name + "TimeOnly", datetime.ToString("hh:mm tt"));
        extended.Add(name + "TimeOnlyHHmm", datetime.ToString("HH:mm"));

        var userTime = datetime.ToUserTimeZone(userLocalTime);

        extended.Add(name + "UserTimeZone", userTime.ToString());
        extended.Add(name + "UserTimeZoneDateOnly", userTime.ToString("d"));
        extended.Add(name + "UserTimeZoneTimeOnly", userTime.ToString("hh:mm tt"));
        extended.Add(name + "UserTimeZoneTimeOnlyHHmm", userTime.ToString("HH:mm"));
        extended.Add(name + "UserTimeZoneDST", AddTimezoneAbbreviation(userTime, zone));
        extended.Add(name + "UserTimeZoneAbbreviation", GetTimezoneAbbreviation(userTime, zone));

        if (string.IsNullOrEmpty(userLocalTime))
        {
            extended[name + "UserTimeZone"] = $"{datetime.ToESTTimeZone()} EST";
            extended[name + "UserTimeZoneDateOnly"] = $"{datetime.ToESTTimeZone():d} EST";
            extended[name + "UserTimeZoneTimeOnly"] = $"{datetime.ToESTTimeZone():hh:mm tt} EST";
            extended[name + "UserTimeZoneTimeOnlyHHmm"] = $"{datetime.ToESTTimeZone():HH:mm} EST";
            extended[name + "UserTimeZoneDST"] = $"{datetime.ToESTTimeZone()} EST";
        }

        extended[name + "EST"] = $"{datetime.ToESTTimeZone()}";
        extended[name + "ESTDateOnly"] = $"{datetime.ToESTTimeZone():d}";
        extended[name + "ESTTimeOnly"] = $"{datetime.ToESTTimeZone():hh:mm tt}";
        extended[name + "ESTTimeOnlyHHmm"] = $"{datetime.ToESTTimeZone():HH:mm}";
        extended[name + "CST"] = $"{datetime.ToCSTTimeZone()}";
        extended[name + "CSTDateOnly"] = $"{datetime.ToCSTTimeZone():d}";
        extended[name + "CSTTimeOnly"] = $"{datetime.ToCSTTimeZone():hh:mm tt}";
        extended[name + "CSTTimeOnlyHHmm"] = $"{datetime.ToCSTTimeZone():HH:mm}";
        extended[name + "PST"] = $"{datetime.ToPSTTimeZone()}";
        extended[name + "PSTDateOnly"] = $"{datetime.ToPSTTimeZone():d}";
        extended[name + "PSTTimeOnly"] = $"{datetime.ToPSTTimeZone():hh:mm tt}";

        extended[name + "PSTTimeOnlyHHmm"] = $"{datetime.ToPSTTimeZone():HH:mm}";
    }
    /// <summary>
    /// Characters kept in the Barcode39 copies: digits, letters in both cases, space and -$%./+;
    /// lower case is allowed because the result is upper-cased afterwards.
    /// </summary>
    private static string _barcode39AllowedSymbols =
        "1234567890ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz -$%./+";

    /// <summary>
    /// Returns the time followed by its zone abbreviation, daylight or standard as
    /// zone.IsDaylightSavingTime decides. That call reads UTC and Local kinds by converting them
    /// and treats Unspecified as zone time. A null zone gives the plain ToString text.
    /// </summary>
    private static string AddTimezoneAbbreviation(DateTime dateTime, TimeZoneInfo zone)
    {
        var cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
        if (zone == null)
            return dateTime.ToString();

        var isDaylightSaving = zone.IsDaylightSavingTime(dateTime);

        var tzInfo = TZNames.GetAbbreviationsForTimeZone(zone.Id, cultureName);
        var timezone = tzInfo.Standard;
        if (isDaylightSaving)
            timezone = tzInfo.Daylight;

        return $"{dateTime} {timezone}";
    }

    /// <summary>
    /// Same daylight test as AddTimezoneAbbreviation but returns only the abbreviation, or an empty
    /// string for a null zone.
    /// </summary>
    private static string GetTimezoneAbbreviation(DateTime dateTime, TimeZoneInfo zone)
    {
        var cultureName = System.Globalization.CultureInfo.CurrentCulture.Name;
        if (zone == null)
            return string.Empty;

        var isDaylightSaving = zone.IsDaylightSavingTime(dateTime);

        var tzInfo = TZNames.GetAbbreviationsForTimeZone(zone.Id, cultureName);
        var timezone = tzInfo.Standard;
        if (isDaylightSaving)
            timezone = tzInfo.Daylight;

        return timezone;
    }

    /// <summary>
    /// Keeps only the characters found in allowedCharacters, in their original order. Null input
    /// returns null, and an empty allowed set returns the input unchanged.
    /// </summary>
    private static string RemoveUnwantedChar(
        string input,
        string allowedCharacters = "")
    {
        if (input == null)
            return input;

        if (allowedCharacters.Length == 0)
            return input;

        var output = new StringBuilder(input.Length);

        for (var i = 0; i < input.Length; i++)
            if (allowedCharacters.Contains(input[i]))
                output.Append(input[i]);

        return output.ToString();
    }

    /// <summary>
    /// Same physician mapping as the TestOrderInfo overload, applied to an animal order; a null
    /// physician clears every Physician field.
    /// </summary>
    public static void FillPhysicianInfo(this AnimalOrderInfo info
        , PhysicianInfo item)
    {
        info.PhysicianCity = item?.City;
        info.PhysicianCountry = item?.Country;
        info.PhysicianEmail = item?.Email;
        info.PhysicianPhoneFax = item?.PhoneFax;
        info.PhysicianLimsKey = item?.LimsKey;
        info.PhysicianLastName = item?.LastName;
        info.PhysicianFirstName = item?.FirstName;
        info.PhysicianFullName = item?.FullName;
        info.PhysicianPhoneMain = item?.PhoneMain;
        info.PhysicianState = item?.State;
        info.PhysicianAddress = item?.Address;
        info.PhysicianZipCode = item?.ZipCode;
        info.PhysicianNpi = item?.Npi;
    }
}
