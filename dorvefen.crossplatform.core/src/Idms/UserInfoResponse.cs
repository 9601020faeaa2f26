/*
 * Flat user profile record. Every member is a string except the IsInternal flag, and no member has
 * an initializer, so a new instance has all strings null and IsInternal false.
 */
namespace dorvefen.crossplatform.core.Idms
{
    public class UserInfoResponse
    {
        /// <summary>
        /// Identifier fields: user, account and two federated ids, followed by UserContext.
        /// </summary>
        public string UserId { get; set; }
        public string AccountId { get; set; }
        public string FederatedId { get; set; }
        public string IdmsFederatedId { get; set; }
        public string UserContext { get; set; }
        /// <summary>
        /// Personal name parts, country code and contact details for the user.
        /// </summary>
        public string Salutation { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string CountryCode { get; set; }
        public string Email { get; set; }
        public string MobilePhone { get; set; }
        public string LanguageCode { get; set; }
        public string EmailOptIn { get; set; }
        /// <summary>
        /// Personal postal address fields.
        /// </summary>
        public string Street { get; set; }
        public string City { get; set; }
        public string ZipCode { get; set; }
        public string StateOrProvinceCode { get; set; }
        public string County { get; set; }
        public string POBox { get; set; }
        public string AdditionalAddress { get; set; }
        public string Suffix { get; set; }
        public string HomePhone { get; set; }
        public string Fax { get; set; }
        public string RegistrationSource { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Company identity and postal address; CompanyCountry and CompanyCountryCode are separate
        /// strings, and both are kept.
        /// </summary>
        public string CompanyName { get; set; }
        public string CompanyStreet { get; set; }
        public string CompanyCity { get; set; }
        public string CompanyZipCode { get; set; }
        public string CompanyStateOrProvinceCode { get; set; }
        public string CompanyPOBox { get; set; }
        public string CompanyCountry { get; set; }
        public string CompanyCountryCode { get; set; }
        public string CompanyAdditionalAddress { get; set; }
        public string CompanyWebsite { get; set; }
        /// <summary>
        /// Classification, market and company-size values, all held as strings, so EmployeeSize and
        /// AnnualRevenue are not numeric here.
        /// </summary>
        public string ClassLevel1 { get; set; }
        public string ClassLevel2 { get; set; }
        public string MarketSegment { get; set; }
        public string MarketSubSegment { get; set; }
        public string MarketServed { get; set; }
        public string EmployeeSize { get; set; }
        public string Department { get; set; }
        public string Headquarter { get; set; }
        public string AnnualRevenue { get; set; }
        public string TaxIdentificationNumber { get; set; }
        /// <summary>
        /// Job details and the work phone number.
        /// </summary>
        public string JobTitle { get; set; }
        public string JobFunction { get; set; }
        public string JobDescription { get; set; }
        public string WorkPhone { get; set; }
        /// <summary>
        /// The Ail fields and IDMSAIL are plain strings; nothing in this class parses them.
        /// </summary>
        public string Ail { get; set; }
        public string AilApplications { get; set; }
        public string AilFeatures { get; set; }
        public string AilPrograms { get; set; }
        public string IDMSAIL { get; set; }
        /// <summary>
        /// The only non-string member; it defaults to false.
        /// </summary>
        public bool IsInternal { get; set; }
    }
}
