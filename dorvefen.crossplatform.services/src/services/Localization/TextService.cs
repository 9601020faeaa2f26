/*
 * Keeps a local SQLite table of translated texts in step with the server and answers lookups from
 * it. Download first deletes the rows for every culture of the user, then fetches and inserts each
 * culture in turn. A failed fetch returns false at once: cultures handled before it keep their new
 * rows, and the ones after it stay empty. GetString reads the current user's culture on every call
 * and returns the key itself when no text matches.
 */
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces.Localization;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Localization;
using dorvefen.crossplatform.core.Settings;
using MvvmCross.Logging;
using MvvmCross.Plugin.File;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.services.Localization
{
    public class TextService : BaseSqlService<TexteModel>, ITextService
    {
        private readonly IHttpRestService restService;
        private readonly ISettingsService settingsService;
        private readonly IMvxLog logger;

        private const string ApiName = "api/Textes";

        /// <summary>
        /// The file name this service's table is stored in, supplied to the base class through this
        /// override.
        /// </summary>
        public override string DatabaseFileName
        {
            get => "labels.sql";
        }


        public TextService(IHttpRestService restService, ISettingsService settingsService, IMvxFileStore fileStore, IMvxLog logger)
            : base(fileStore)
        {
            this.restService = restService;
            this.settingsService = settingsService;
            this.logger = logger;
        }

        public async Task<bool> Download(LoguedUserSettings loguedUser)
        {
            try
            {
                // All deletions finish before any download starts, so a failure here returns false
                // with nothing fetched.
                foreach (string culture in loguedUser.Cultures)
                {
                    await DeleteByCulture(culture);
                }
            }
            catch (Exception e)
            {
                // The error is tracked with the user's country and customer ids attached.
                Error.Track(Error.WithParameter(Error.WithParameter(Error.Create(e), "Country ID", loguedUser.CountryId), "Customer ID", loguedUser.Id));
                logger.Error(e, "Error while remove user cultures");
                return false;
            }

            foreach (string culture in loguedUser.Cultures)
            {
                var items = await GetLabelsByCulture(culture);

                // The REST service returns null when the request fails or the body is empty or
                // cannot be parsed.
                if (items == null)
                {
                    return false;
                }

                InsertAll(items);
            }

            return true;
        }

        private async Task DeleteByCulture(string culture)
        {
            await Task.Run(() =>
            {
                // The culture is passed as a bound parameter, and the table name comes from
                // nameof(TexteModel), so the table must carry the class name.
                Connection.Execute($"delete from {nameof(TexteModel)} where Culture = ?", culture);
            });
        }

        private Task<List<TexteModel>> GetLabelsByCulture(string culture)
        {
            // Fetched with the authorization header and the default retry policy.
            return restService.Get<List<TexteModel>>($"{ApiName}\\{culture}", true);
        }

        public string GetString(string code)
        {
            var loguedUser = settingsService.GetCurrentLoguedUser();
            // Key and culture are compared without regard to case; the first match wins.
            var label = Table.Where(e => e.Key.ToLower() == code.ToLower() && e.Culture.ToLower() == loguedUser.Culture.ToLower())
                             .FirstOrDefault();

            if (label != null)
            {
                return label.Value;
            }
            return code;
        }

        public bool IsAvailable(List<string> cultures)
        {
            // True when at least one row belongs to any of the given cultures; an empty list gives
            // false.
            return Table.Any(r => cultures.Contains(r.Culture));
        }
    }
}
