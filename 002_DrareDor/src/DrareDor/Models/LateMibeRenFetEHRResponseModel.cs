using System;
using System.Collections.Generic;

namespace DrareDor.Models
{
    /// <summary>
    /// Request body for the patient-record service. The property names are uppercase as they stand
    /// and appear to follow the service's field names, so renaming them may change the serialized
    /// payload.
    /// </summary>
    public class ApiRequest
    {
        public ApiRequest()
        {
            // TRANSACTION is the only nested object created up front. All the other nested members
            // start as null and must be assigned before use.
            TRANSACTION = new TRANSACTION();
        }
        /// <summary>
        /// APIKEY
        /// </summary>
        public string APIKEY { get; set; }
        /// <summary>
        /// InitiateIntegrationEmpi IND_ID
        /// </summary>
        public string IND_ID { get; set; }

        /// <summary>
        /// USERNAME
        /// </summary>
        public string USERNAME { get; set; }

        /// <summary>
        /// PASSWORD
        /// </summary>
        public string PASSWORD { get; set; }

        /// <summary>
        /// CLIENTKEY
        /// </summary>
        public string CLIENTKEY { get; set; }

        /// <summary>
        /// NEWPASSWORD
        /// </summary>
        public string NEWPASSWORD { get; set; }

        /// <summary>
        /// CURRENTPASSWORD
        /// </summary>
        public string CURRENTPASSWORD { get; set; }

        /// <summary>
        /// SSO_USERNAME
        /// </summary>
        public string SSO_USERNAME { get; set; }

        /// <summary>
        /// SESSIONID
        /// </summary>
        public string SESSIONID { get; set; }

        /// <summary>
        /// SSO_PLATFORM
        /// </summary>
        public int? SSO_PLATFORM { get; set; }

        /// <summary>
        /// CERTIFYID
        /// </summary>
        public string CERTIFYID { get; set; }

        /// <summary>
        /// InstitutionId
        /// </summary>
        public int InstitutionId { get; set; }

        /// <summary>
        /// EPICID
        /// </summary>
        public string EPICID { get; set; }
        /// <summary>
        /// ACTIONFLAG
        /// </summary>
        public string ACTIONFLAG { get; set; }
        /// <summary>
        /// ADDITIONALINFO1
        /// </summary>
        public string ADDITIONALINFO1 { get; set; }
        /// <summary>
        /// ADDITIONALINFO2
        /// </summary>
        public string ADDITIONALINFO2 { get; set; }
        /// <summary>
        /// INDIVIDUALS
        /// </summary>
        public INDIVIDUALS INDIVIDUALS { get; set; }
        /// <summary>
        /// SEARCH_PARAMS
        /// </summary>
        public SEARCH_PARAMS SEARCH_PARAMS { get; set; }
        /// <summary>
        /// BIO_INFO
        /// </summary>
        public BIO_INFO BIO_INFO { get; set; }

        /// <summary>
        /// TRANSACTION
        /// </summary>
        public TRANSACTION TRANSACTION { get; set; }

        /// <summary>
        /// ID_INFO
        /// </summary>
        public ID_INFO ID_INFO { get; set; }

        /// <summary>
        /// VISITOR
        /// </summary>
        public VISITOR VISITOR { get; set; }

        /// <summary>
        /// SCREENINGDATA
        /// </summary>
        public SCREENINGDATA SCREENINGDATA { get; set; }

        /// <summary>
        /// ApplicationName
        /// </summary>
        public string ApplicationName { get; set; }
    }

    /// <summary>
    /// Holds one individual's record data. Every list and nested object starts as null.
    /// </summary>
    public class INDIVIDUALS
    {
        public INDIVIDUALS()
        {
        }

        /// <summary>
        /// Gets or sets the BASICDATA.
        /// </summary>
        /// <value>
        /// The basicdata.
        /// </value>
        public BASICDATA BASICDATA { get; set; }
        /// <summary>
        /// Gets or sets the ADDRESS.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public List<ADDRESS> ADDRESS { get; set; }
        /// <summary>
        /// Gets or sets the COMMUNICATION.
        /// </summary>
        /// <value>
        /// The communication.
        /// </value>
        public List<COMMUNICATION> COMMUNICATION { get; set; }
        /// <summary>
        /// Gets or sets the EMAILS.
        /// </summary>
        /// <value>
        /// The emails.
        /// </value>
        public List<EMAILS> EMAILS { get; set; }
        /// <summary>
        /// Gets or sets the UNIQUEINFOS.
        /// </summary>
        /// <value>
        /// The uniqueinfos.
        /// </value>
        public UNIQUEINFOS UNIQUEINFOS { get; set; }
        /// <summary>
        /// CERTIFYID
        /// </summary>
        public string CERTIFYID { get; set; }

        /// <summary>
        /// Gets or sets the INSURANCE.
        /// </summary>
        /// <value>
        /// The insurance.
        /// </value>
        public List<INSURANCE> INSURANCE { get; set; }
        /// <summary>
        /// Gets or sets the MISCELLANEOUS.
        /// </summary>
        /// <value>
        /// The miscellaneous.
        /// </value>
        public MISCELLANEOUS MISCELLANEOUS { get; set; }
    }

    /// <summary>
    /// Response to the EMPI integration request. ErrorOccured and Code carry the outcome. Callers
    /// should check them before reading the record fields, which may be unset.
    /// </summary>
    public class InitiateEmpiIntegrationResponse
    {
        public InitiateEmpiIntegrationResponse()
        {

        }
        public int Code { get; set; }
        public string Message { get; set; }
        public string AdditionalInfo { get; set; }
        public BASICDATA BasicData { get; set; }
        public List<ADDRESS> Addresses { get; set; }
        public string EmpiId { get; set; }
        public string EpicId { get; set; }
        public string MemIdNumber { get; set; }
        public string MpacMrn { get; set; }
        public List<COMMUNICATION> Phones { get; set; }
        public int IndividualId { get; set; }
        public string ResultMessage { get; set; }
        public bool ErrorOccured { get; set; }
        public bool AddIndividual { get; set; }
    }
    /// <summary>
    /// A single address entry. STATEID and COUNTRYID are kept as strings, alongside a separate
    /// STATENAME.
    /// </summary>
    public class ADDRESS
    {
        /// <summary>
        /// Gets or sets the atandard1.
        /// </summary>
        /// <value>
        /// The atandard1.
        /// </value>
        public string ADDRESS1 { get; set; }
        /// <summary>
        /// Gets or sets the atandard2.
        /// </summary>
        /// <value>
        /// The atandard2.
        /// </value>
        public string ADDRESS2 { get; set; }
        /// <summary>
        /// Gets or sets the CITY.
        /// </summary>
        /// <value>
        /// The city.
        /// </value>
        public string CITY { get; set; }
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public string STATEID { get; set; }
        /// <summary>
        /// Gets or sets the zip.
        /// </summary>
        /// <value>
        /// The zip.
        /// </value>
        public string ZIP { get; set; }
        /// <summary>
        /// Gets or sets the country.
        /// </summary>
        /// <value>
        /// The country.
        /// </value>
        public string COUNTRYID { get; set; }
        /// <summary>
        /// Gets or sets the type code.
        /// </summary>
        /// <value>
        /// The type code.
        /// </value>
        public string ADDRESSTYPE { get; set; }
        /// <summary>
        /// Gets or sets the state name.
        /// </summary>
        /// <value>
        /// The state name.
        /// </value>
        public string STATENAME { get; set; }
    }

    /// <summary>
    /// Demographic and biometric data for one individual. The nullable fields may be left unset,
    /// but LASTMODIFIEDDATE and RECORDDATE are non-nullable and default to DateTime.MinValue when
    /// absent.
    /// </summary>
    public class BASICDATA
    {
        /// <summary>
        /// Gets or sets the PREFIX.
        /// </summary>
        /// <value>
        /// The PREFIX.
        /// </value>
        public string PREFIX { get; set; }
        /// <summary>
        /// Gets or sets the FIRSTNAME.
        /// </summary>
        /// <value>
        /// The FIRSTNAME.
        /// </value>
        public string FIRSTNAME { get; set; }
        /// <summary>
        /// Gets or sets the MIDDLENAME.
        /// </summary>
        /// <value>
        /// The MIDDLENAME.
        /// </value>
        public string MIDDLENAME { get; set; }
        /// <summary>
        /// Gets or sets the LASTNAME.
        /// </summary>
        /// <value>
        /// The LASTNAME.
        /// </value>
        public string LASTNAME { get; set; }
        /// <summary>
        /// Gets or sets the SUFFIX.
        /// </summary>
        /// <value>
        /// The SUFFIX.
        /// </value>
        public string SUFFIX { get; set; }
        /// <summary>
        /// Gets or sets the DOB.
        /// </summary>
        /// <value>
        /// The DOB.
        /// </value>
        public DateTime? DOB { get; set; }
        /// <summary>
        /// Gets or sets the GENDER.
        /// </summary>
        /// <value>
        /// The GENDER.
        /// </value>
        public string GENDER { get; set; }
        /// <summary>
        /// Gets or sets the SSN.
        /// </summary>
        /// <value>
        /// The SSN.
        /// </value>
        public string SSN { get; set; }
        /// <summary>
        /// Gets or sets the NATIONALID.
        /// </summary>
        /// <value>
        /// The NATIONALID.
        /// </value>
        public string NATIONALID { get; set; }
        /// <summary>
        /// Gets or sets the SOURCE.
        /// </summary>
        /// <value>
        /// The SOURCE.
        /// </value>
        public string SOURCE { get; set; }
        /// <summary>
        /// Gets or sets the LASTMODIFIEDDATE.
        /// </summary>
        /// <value>
        /// The LASTMODIFIEDDATE.
        /// </value>
        public DateTime LASTMODIFIEDDATE { get; set; }
        /// <summary>
        /// Gets or sets the RECORDDATE.
        /// </summary>
        /// <value>
        /// The RECORDDATE.
        /// </value>
        public DateTime RECORDDATE { get; set; }
        /// <summary>
        /// Gets or sets the BIOMETRICDATASTATE.
        /// </summary>
        /// <value>
        /// The BIOMETRICDATASTATE.
        /// </value>
        public string BIOMETRICDATASTATE { get; set; }
        /// <summary>
        /// Gets or sets the BIOMETRICDATA.
        /// </summary>
        /// <value>
        /// The BIOMETRICDATA.
        /// </value>
        public string BIOMETRICDATA { get; set; }
        /// <summary>
        /// Gets or sets the BIOIMAGE.
        /// </summary>
        /// <value>
        /// The BIOIMAGE.
        /// </value>
        public byte[] BIOIMAGE { get; set; }
        /// <summary>
        /// Gets or sets the BIOTEMPLATE1.
        /// </summary>
        /// <value>
        /// The BIOTEMPLATE1.
        /// </value>
        public string BIOTEMPLATE1 { get; set; }
        /// <summary>
        /// Gets or sets the BIOTEMPLATE2.
        /// </summary>
        /// <value>
        /// The BIOTEMPLATE2.
        /// </value>
        public string BIOTEMPLATE2 { get; set; }
        /// <summary>
        /// Gets or sets the DONOTASK.
        /// </summary>
        /// <value>
        /// The DONOTASK.
        /// </value>
        public int? DONOTASK { get; set; }
        /// <summary>
        /// Gets or sets the BIO_REFUSALREASON.
        /// </summary>
        /// <value>
        /// The BIO_REFUSALREASON.
        /// </value>
        public string BIO_REFUSALREASON { get; set; }
        /// <summary>
        /// Gets or sets the BIODATAID.
        /// </summary>
        /// <value>
        /// The BIODATAID.
        /// </value>
        public int? BIODATAID { get; set; }
        /// <summary>
        /// Gets or sets the CERTIFYID.
        /// </summary>
        /// <value>
        /// The CERTIFYID.
        /// </value>
        public long? CERTIFYID { get; set; }
        /// <summary>
        /// Gets or sets the INSID.
        /// </summary>
        /// <value>
        /// The INSID.
        /// </value>
        public int? INSID { get; set; }
        /// <summary>
        /// Gets or sets the BIRTHCOUNTRYID.
        /// </summary>
        /// <value>
        /// The BIRTHCOUNTRYID.
        /// </value>
        public string BIRTHCOUNTRYID { get; set; }
        /// <summary>
        /// Gets or sets the DATA1.
        /// </summary>
        /// <value>
        /// The DATA1.
        /// </value>
        public string DATA1 { get; set; }
        /// <summary>
        /// Gets or sets the APPLICATIONID.
        /// </summary>
        /// <value>
        /// The APPLICATIONID.
        /// </value>
        public string APPLICATIONID { get; set; }
        /// <summary>
        /// Gets or sets the APPLICATIONNAME.
        /// </summary>
        /// <value>
        /// The APPLICATIONNAME.
        /// </value>
        public string APPLICATIONNAME { get; set; }
        /// <summary>
        /// This is nullable here, while ApiRequest.IND_ID is a string, so converting between the
        /// two needs parsing.
        /// </summary>
        public int? Ind_Id { get; set; }
    }
    /// <summary>
    /// A phone entry. COUNTRYCODE is separate from PHONE, and TYPE tells one number from another.
    /// </summary>
    public class COMMUNICATION
    {
        public string COUNTRYCODE { get; set; }
        /// <summary>
        /// Gets or sets the phone.
        /// </summary>
        /// <value>
        /// The phone.
        /// </value>
        public string PHONE { get; set; }
        /// <summary>
        /// Gets or sets the extension.
        /// </summary>
        /// <value>
        /// The extension.
        /// </value>
        public string EXTENSION { get; set; }
        /// <summary>
        /// TYPE
        /// </summary>
        public string TYPE { get; set; }
    }
    /// <summary>
    /// One email entry along with its type.
    /// </summary>
    public class EMAILS
    {
        /// <summary>
        /// Gets or sets the email.
        /// </summary>
        /// <value>
        /// The email.
        /// </value>
        public string EMAIL { get; set; }
        /// <summary>
        /// Gets or sets the type code.
        /// </summary>
        /// <value>
        /// The type code.
        /// </value>
        public string EMAILTYPE { get; set; }
    }
    /// <summary>
    /// Generic slots DATA1 through DATA4 with no fixed meaning in this model.
    /// </summary>
    public class UNIQUEINFOS
    {
        /// <summary>
        /// Gets or sets the data1.
        /// </summary>
        /// <value>
        /// The data1.
        /// </value>
        public string DATA1 { get; set; }
        /// <summary>
        /// Gets or sets the data2.
        /// </summary>
        /// <value>
        /// The data2.
        /// </value>
        public string DATA2 { get; set; }
        /// <summary>
        /// Gets or sets the data3.
        /// </summary>
        /// <value>
        /// The data3.
        /// </value>
        public string DATA3 { get; set; }
        /// <summary>
        /// Gets or sets the data4.
        /// </summary>
        /// <value>
        /// The data4.
        /// </value>
        public string DATA4 { get; set; }
    }
    /// <summary>
    /// One insurance policy. Fields starting with PH describe the policy holder, not the patient.
    /// DOB is a string here, unlike the DateTime in BASICDATA.
    /// </summary>
    public class INSURANCE
    {
        /// <summary>
        /// Gets or sets the carrier.
        /// </summary>
        /// <value>
        /// The carrier.
        /// </value>
        public string CARRIER { get; set; }
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>
        /// The address.
        /// </value>
        public string ADDRESS { get; set; }
        /// <summary>
        /// Gets or sets the city.
        /// </summary>
        /// <value>
        /// The city.
        /// </value>
        public string CITY { get; set; }
        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        /// <value>
        /// The state.
        /// </value>
        public string STATE { get; set; }
        /// <summary>
        /// Gets or sets the zip.
        /// </summary>
        /// <value>
        /// The zip.
        /// </value>
        public string ZIP { get; set; }
        /// <summary>
        /// Gets or sets the phone.
        /// </summary>
        /// <value>
        /// The phone.
        /// </value>
        public string PHONE { get; set; }
        /// <summary>
        /// Gets or sets the policy identifier number.
        /// </summary>
        /// <value>
        /// The policy identifier number.
        /// </value>
        public string POLICYIDNUMBER { get; set; }
        /// <summary>
        /// Gets or sets the group.
        /// </summary>
        /// <value>
        /// The group.
        /// </value>
        public string GROUP { get; set; }
        /// <summary>
        /// Gets or sets the name of the policy holder.
        /// </summary>
        /// <value>
        /// The name of the policy holder.
        /// </value>
        public string POLICYHOLDERNAME { get; set; }
        /// <summary>
        /// Gets or sets the relationship.
        /// </summary>
        /// <value>
        /// The relationship.
        /// </value>
        public string RELATIONSHIP { get; set; }
        /// <summary>
        /// Gets or sets the ph address.
        /// </summary>
        /// <value>
        /// The ph address.
        /// </value>
        public string PHADDRESS { get; set; }
        /// <summary>
        /// Gets or sets the ph city.
        /// </summary>
        /// <value>
        /// The ph city.
        /// </value>
        public string PHCITY { get; set; }
        /// <summary>
        /// Gets or sets the ph state.
        /// </summary>
        /// <value>
        /// The ph state.
        /// </value>
        public string PHSTATE { get; set; }
        /// <summary>
        /// Gets or sets the ph zip.
        /// </summary>
        /// <value>
        /// The ph zip.
        /// </value>
        public string PHZIP { get; set; }
        /// <summary>
        /// Gets or sets the DOB.
        /// </summary>
        /// <value>
        /// The DOB.
        /// </value>
        public string DOB { get; set; }
        /// <summary>
        /// Gets or sets the ssn.
        /// </summary>
        /// <value>
        /// The ssn.
        /// </value>
        public string SSN { get; set; }
        /// <summary>
        /// Gets or sets the sex.
        /// </summary>
        /// <value>
        /// The sex.
        /// </value>
        public string SEX { get; set; }
        /// <summary>
        /// Gets or sets the employer.
        /// </summary>
        /// <value>
        /// The employer.
        /// </value>
        public string EMPLOYER { get; set; }
        /// <summary>
        /// Gets or sets the occupation.
        /// </summary>
        /// <value>
        /// The occupation.
        /// </value>
        public string OCCUPATION { get; set; }
        /// <summary>
        /// Gets or sets the type of the insurance.
        /// </summary>
        /// <value>
        /// The type of the insurance.
        /// </value>
        public string INSURANCETYPE { get; set; }
        /// <summary>
        /// Gets or sets the employer at injury.
        /// </summary>
        /// <value>
        /// The employer at injury.
        /// </value>
        public string EMPLOYERATINJURY { get; set; }
        /// <summary>
        /// Gets or sets the name of the case worker.
        /// </summary>
        /// <value>
        /// The name of the case worker.
        /// </value>
        public string CASEWORKERNAME { get; set; }
        /// <summary>
        /// Gets or sets the case worker phone.
        /// </summary>
        /// <value>
        /// The case worker phone.
        /// </value>
        public string CASEWORKERPHONE { get; set; }
        /// <summary>
        /// Gets or sets the payer identifier.
        /// </summary>
        /// <value>
        /// The payer identifier.
        /// </value>
        public string PAYERID { get; set; }
        /// <summary>
        /// Gets or sets the policyholder is same as patient.
        /// </summary>
        /// <value>
        /// The policyholder is same as patient.
        /// </value>
        public string POLICYHOLDERSAMEASPATIENT { get; set; }
    }
    /// <summary>
    /// Extra demographic details. Every field is optional.
    /// </summary>
    public class MISCELLANEOUS
    {
        /// <summary>
        /// Gets or sets the patient employer.
        /// </summary>
        /// <value>
        /// The patient employer.
        /// </value>
        public string PATIENT_EMPLOYER { get; set; }
        public string MARITALSTATUS { get; set; }
        /// <summary>
        /// Gets or sets the name of the spouse.
        /// </summary>
        /// <value>
        /// The name of the spouse.
        /// </value>
        public string SPOUSE_NAME { get; set; }
        /// <summary>
        /// Gets or sets the spouse employer.
        /// </summary>
        /// <value>
        /// The spouse employer.
        /// </value>
        public string SPOUSE_EMPLOYER { get; set; }
        /// <summary>
        /// Gets or sets the business phone.
        /// </summary>
        /// <value>
        /// The business phone.
        /// </value>
        public string BUSINESSPHONE { get; set; }
        /// <summary>
        /// Gets or sets the emergency contact.
        /// </summary>
        /// <value>
        /// The contact.
        /// </value>
        public string CONTACT_EMERGENCY { get; set; }
        /// <summary>
        /// Gets or sets the relationship.
        /// </summary>
        /// <value>
        /// The relationship.
        /// </value>
        public string CONTACT_RELATIONSHIP { get; set; }
        /// <summary>
        /// Gets or sets the contact phone.
        /// </summary>
        /// <value>
        /// The contact phone.
        /// </value>
        public string CONTACT_PHONE { get; set; }
        /// <summary>
        /// Gets or sets the contact physician.
        /// </summary>
        /// <value>
        /// The contact physician.
        /// </value>
        public string CONTACT_PHYSICIAN { get; set; }
        /// <summary>
        /// Gets or sets the contact physician phone.
        /// </summary>
        /// <value>
        /// The contact physician phone.
        /// </value>
        public string CONTACT_PHYSICIAN_PHONE { get; set; }
        /// <summary>
        /// Gets or sets the occupation.
        /// </summary>
        /// <value>
        /// The occupation.
        /// </value>
        public string OCCUPATION { get; set; }
        /// <summary>
        /// Gets or sets the is retaired.
        /// </summary>
        /// <value>
        /// The is retaired.
        /// </value>
        public string ISRETAIRED { get; set; }
        /// <summary>
        /// Gets or sets the nickname.
        /// </summary>
        /// <value>
        /// The nickname.
        /// </value>
        public string NICKNAME { get; set; }
        /// <summary>
        /// Gets or sets the race.
        /// </summary>
        /// <value>
        /// The race.
        /// </value>
        public string RACE { get; set; }
        /// <summary>
        /// Gets or sets the ethnicity.
        /// </summary>
        /// <value>
        /// The ethnicity.
        /// </value>
        public string ETHNICITY { get; set; }
        /// <summary>
        /// Gets or sets the language.
        /// </summary>
        /// <value>
        /// The language.
        /// </value>
        public string LANGUAGE { get; set; }
        public string PARENTAL_CONSENT { get; set; }
        public string PARENTAL_CONSENT_BY { get; set; }
        public string REFERRING_PHYSICIAN { get; set; }
        /// <summary>
        /// Nullable so that an unknown income stays distinct from zero.
        /// </summary>
        public decimal? INCOME { get; set; }
        /// <summary>
        /// Nullable short, so the range is limited to that of Int16 and an unknown count stays
        /// distinct from zero.
        /// </summary>
        public Int16? NO_OF_DEPENDENTS { get; set; }
    }

}
