using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Api
{
    /// <summary>
    /// The signed-in user as the web API returns it.
    /// </summary>
    public class UserModel
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int CountryId { get; set; }
        public string UserCulture { get; set; }
        public List<string> Cultures { get; set; }
        public List<string> Rights { get; set; }
        public bool UnlockMobileSupportMode { get; set; }
        public List<AuditTypeModel> AuditTypes { get; set; }
    }

    public class AuditTypeModel
    {
        public int AuditTypeCode { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// The profiles of the signed-in account; LoginStatus Disabled asks the app to delete its data.
    /// </summary>
    public class ProfileModel
    {
        public LoginStatus LoginStatus { get; set; }
        public List<ProfileItemModel> Profils { get; set; }
        public bool DeleteMobileData { get; set; }
    }

    public class ProfileItemModel
    {
        public int CustomerId { get; set; }
        /// <summary>
        /// The role code.
        /// </summary>
        public string RokeKey { get; set; }
        public string CountryName { get; set; }
    }

    public enum LoginStatus
    {
        Unknown = 0,
        Disabled = 1
    }
}
