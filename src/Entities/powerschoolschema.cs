/*
 * Types that Newtonsoft.Json fills from nested JSON responses: each container class holds a list
 * class, which holds a list of detail records that nest smaller objects. Property names copy the
 * JSON keys as they stand, snake_case and leading underscores included, because binding goes by
 * name. Each list of records carries SingleOrArrayConverter, so a key holding one object instead
 * of an array still gives a list. Apart from recordFound, every scalar is a string, so dates,
 * numbers and codes stay as text for the caller to parse.
 */
using System;
using System.Collections.Generic;
using System.Security.Policy;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RecordImporter.Entities
{
    /// <summary>
    /// Has no members of its own and only groups the nested types; having no access modifier it is
    /// internal, so the public nested types are reachable only inside this assembly as
    /// PowerSchool.TypeName.
    /// </summary>
    class PowerSchool
    {

    /// <summary>
    /// Root of a students response, shaped as {"students": {"student": ...}}; a missing key leaves
    /// the property null rather than empty.
    /// </summary>
    public class PowerSchoolStudentContainer
    {
        public PowerSchoolStudentList students { get; set; }
    }

    public class PowerSchoolStudentList
    {
        /// <summary>
        /// Example: {"student": {...}} becomes a one-item list and {"student": [{...},{...}]} a
        /// two-item list. The converter runs only when the key is present, so an absent key leaves
        /// the list null.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStudentDetail>))]
        public List<PowerSchoolStudentDetail> student { get; set; }
    }

    public class PowerSchoolStudentDetail
    {
        public string id { get; set; }

        public string local_id { get; set; }
        public string state_province_id { get; set; }
        public string student_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolDemographic demographics { get; set; }
        public PowerSchoolEnrollment school_enrollment { get; set; }
        public PowerSchoolScheduleSetup schedule_setup { get; set; }
        /// <summary>
        /// Addresses and phones hold one nested object each, not lists, and the same types are
        /// reused by the school and district records.
        /// </summary>
        public PowerSchoolAddress addresses { get; set; }
        public PowerSchoolPhone phones { get; set; }
        public PowerSchoolContactInfo contact_info { get; set; }
        public PowerSchoolContact contact { get; set; }
        public PowerSchoolLunchInfo lunch { get; set; }
    }

    public class PowerSchoolName
    {
        public string first_name { get; set; }
        public string middle_name { get; set; }
        public string last_name { get; set; }
    }

    /// <summary>
    /// Dates and graduation year stay as raw text; no format is enforced here.
    /// </summary>
    public class PowerSchoolDemographic
    {
        public string birth_date { get; set; }
        public string district_entry_date { get; set; }
        public string gender { get; set; }
        public string projected_graduation_year { get; set; }
    }

    public class PowerSchoolEnrollment
    {
        public string enroll_status { get; set; }
        public string enroll_status_description { get; set; }
        public string enroll_status_code { get; set; }
        public string grade_level { get; set; }
        public string entry_date { get; set; }
        public string exit_date { get; set; }
        public string school_number { get; set; }
        public string school_id { get; set; }
        public string entry_code { get; set; }
        public string entry_comment { get; set; }
        public PowerSchoolFullTimeEquivalency full_time_equivalency { get; set; }
    }

    public class PowerSchoolScheduleSetup
    {
        public string home_room { get; set; }
        public string next_school { get; set; }
        public string sched_next_year_grade { get; set; }
    }

    public class PowerSchoolFullTimeEquivalency
    {
        public string fteid { get; set; }
        public string name { get; set; }
    }

    public class PowerSchoolContactInfo
    {
        public string email { get; set; }
    }

    public class PowerSchoolContact
    {
        public string emergency_contact_name1 { get; set; }
        public string emergency_phone1 { get; set; }
        public string guardian_email { get; set; }
        public string mother { get; set; }
        public string father { get; set; }
        public string doctor_name { get; set; }
        public string doctor_phone { get; set; }
    }

    public class PowerSchoolAddress
    {
        public PowerSchoolPhysicalAddress physical { get; set; }
    }

    public class PowerSchoolPhysicalAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }

    public class PowerSchoolPhone
    {
        public PowerSchoolPhoneMain main { get; set; }
        public PowerSchoolPhoneFax fax { get; set; }
    }

    public class PowerSchoolPhoneMain
    {
        public string number { get; set; }
    }

    public class PowerSchoolPhoneFax
    {
        public string number { get; set; }
    }

    /// <summary>
    /// The response is shaped as {"staffs": {"staff": ...}}; note the plural outer key.
    /// </summary>
    public class PowerSchoolStaffContainer
    {
        public PowerSchoolStaffList staffs { get; set; }
    }

    public class PowerSchoolStaffList
    {
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStaffDetail>))]
        public List<PowerSchoolStaffDetail> staff { get; set; }
    }

    public class PowerSchoolStaffDetail
    {
        public string id { get; set; }
        public string local_id { get; set; }
        public string admin_username { get; set; }
        public string teacher_username { get; set; }
        public PowerSchoolName name { get; set; }
        public PowerSchoolStaffAddress addresses { get; set; }
        public PowerSchoolStaffEmail emails { get; set; }
        public PowerSchoolStaffPhone phones { get; set; }
        public PowerSchoolStaffSchoolAffiliations school_affiliations { get; set; }
    }

    public class PowerSchoolStaffEmail
    {
        public string work_email { get; set; }
    }

    /// <summary>
    /// Staff addresses nest under "home", while student, school and district addresses nest under
    /// "physical".
    /// </summary>
    public class PowerSchoolStaffAddress
    {
        public PowerSchoolHomeAddress home { get; set; }
    }

    public class PowerSchoolHomeAddress
    {
        public string street { get; set; }
        public string city { get; set; }
        public string state_province { get; set; }
        public string postal_code { get; set; }
    }

    public class PowerSchoolStaffPhone
    {
        public string home_phone { get; set; }
    }

    public class PowerSchoolLunchInfo
    {
        public string lunch_id { get; set; }
    }
    
    public class PowerSchoolStaffSchoolAffiliations
    {
        /// <summary>
        /// One staff member can have a single affiliation object or an array of them; both become a
        /// list.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolStaffSchoolAffiliation>))]
        public List<PowerSchoolStaffSchoolAffiliation> school_affiliation { get; set; }
    }

    public class PowerSchoolStaffSchoolAffiliation
    {
        public string school_id { get; set; }
        public string type { get; set; }
        public string status { get; set; }
    }

    public class PowerSchoolSchoolContainer
    {
        public PowerSchoolSchoolList schools { get; set; }
    }

    public class PowerSchoolSchoolList
    {
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolSchoolDetail>))]
        public List<PowerSchoolSchoolDetail> school { get; set; }
    }

    public class PowerSchoolSchoolDetail
    {
        public string id { get; set; }
        public string name { get; set; }
        public string school_number { get; set; }
        public string state_province_id { get; set; }
        public string low_grade { get; set; }
        public string high_grade { get; set; }
        public PowerSchoolAddress addresses { get; set; }
        public PowerSchoolPhone phones { get; set; }
    }

    /// <summary>
    /// The district key holds one object, so it needs no list class and no converter.
    /// </summary>
    public class PowerSchoolDistrictContainer
    {
        public PowerSchoolDistrictDetail district { get; set; }
    }

    public class PowerSchoolDistrictDetail
    {
        public string uuid { get; set; }
        public string name { get; set; }
        public string district_number { get; set; }
        public PowerSchoolAddress addresses { get; set; }
        public PowerSchoolPhone phones { get; set; }
    }

    /// <summary>
    /// Root of a student extension response: {"student": {"id", "_extension_data":
    /// {"_table_extension": {...}}}}.
    /// </summary>
    public class PowerSchoolStudentExt
    {
        public PowerSchoolStudentDetailExt student { get; set; }
    }

    public class PowerSchoolStudentDetailExt
    {
        public string id { get; set; }

        public PowerSchoolExtensionData _extension_data { get; set; }
    }

    public class PowerSchoolExtensionData
    {
        public PowerSchoolTableExtension _table_extension { get; set; }
    }

    public class PowerSchoolTableExtension
    {
        /// <summary>
        /// The only non-string scalar in these types.
        /// </summary>
        public bool recordFound { get; set; }

        /// <summary>
        /// Each field keeps name, declared type and value as text; the value is not converted
        /// according to its type string.
        /// </summary>
        [JsonConverter(typeof(SingleOrArrayConverter<PowerSchoolExtensionField>))]
        public List<PowerSchoolExtensionField> _field { get; set; }

        public string name { get; set; }
    }

    public class PowerSchoolExtensionField
    {
        public string name { get; set; }
        public string type { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// Normalizes a JSON value that may be one object or an array into a List&lt;T&gt;. Applied
    /// through a property attribute, it is used for that property without CanConvert being
    /// consulted; CanConvert matters only when the converter is registered on a serializer.
    /// </summary>
    class SingleOrArrayConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return (objectType == typeof(List<T>));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Loading the whole token moves the reader past the value, so the next property is
            // read from the right position.
            var token = JToken.Load(reader);

            // ToObject here uses a default serializer, not the one passed in, so the caller's
            // settings do not reach the elements; attribute converters on T, such as the one on
            // school_affiliation, still apply.
            if (token.Type is JTokenType.Array)
                return token.ToObject<List<T>>();

            // Any non-array token is wrapped as one item; a JSON null also lands here and gives a
            // list holding one null.
            return new List<T> { token.ToObject<T>() };
        }

        /// <summary>
        /// Returning false makes serialization write the list as a normal array, so WriteJson is
        /// never reached through the serializer.
        /// </summary>
        public override bool CanWrite
        {
            get { return false; }
        }

        public override void WriteJson(JsonWriter writer,
            object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
    }
}
