/*
 * Settings holding a login and its list of countries, which is null until assigned.
 */
using dorvefen.crossplatform.core.Settings;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Users
{
    public class AppUserModel : ISettings
    {
        public string Login { get; set; }
        public List<Country> Countries { get; set; }
    }
}
