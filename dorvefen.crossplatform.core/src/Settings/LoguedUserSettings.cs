/*
 * User settings that hold identity, web token validity, culture and cultures, rights, role,
 * country, PIN, IDMS values and audit types.
 */
using dorvefen.crossplatform.core.Api;
using System;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Settings
{
    public class LoguedUserSettings : ISettings
    {
        public int Id { get; set; }

        public string Login { get; set; }

        /// <summary>
        /// Defaults to DateTime.MinValue until assigned, which compares as earlier than any real
        /// date.
        /// </summary>
        public DateTime WebTokenEndValidity { get; set; }

        public string Culture { get; set; }

        /// <summary>
        /// Cultures, Rights and AuditTypes have no initializer and stay null until assigned.
        /// </summary>
        public List<string> Cultures { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }
        public string Email { get; set; }

        public List<string> Rights { get; set; }

        public bool UnlockMobileSupportMode { get; set; }

        public int CountryId { get; set; }

        public string PinCode { get; set; }

        public string Role { get; set; }

        public string IDMSId { get; set; }
        public string IdmsRefreshToken { get; set; }
        public List<AuditTypeModel> AuditTypes { get; set; }
    }
}
