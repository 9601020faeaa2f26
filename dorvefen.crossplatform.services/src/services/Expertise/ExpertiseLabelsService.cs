/*
 * Looks up translated expertise labels in an SQLite file kept per country, under a folder named
 * after the logged-in user's country id. LoadConnection opens or creates that file and must run
 * before IsAvailable or GetString, because both read the connection field, which stays null until
 * then. Calling it again disposes the old connection and opens the file for the current user's
 * country. GetString matches code and culture without regard to case and falls back to the code
 * itself when no label is found.
 */
using dorvefen.crossplatform.core.Expertise;
using dorvefen.crossplatform.core.Interfaces.Expertise;
using dorvefen.crossplatform.core.Interfaces.Settings;
using MvvmCross.Plugin.File;
using SQLite;
using System;
using System.Linq;

namespace dorvefen.services.Expertise
{
    public class ExpertiseLabelsService : IExpertiseLabelsService
    {
        private readonly ISettingsService settingsService;
        /// <summary>
        /// Replaced on each LoadConnection call and null before the first one.
        /// </summary>
        private SQLiteConnection connection;
        private readonly IMvxFileStore storageService;

        public ExpertiseLabelsService(ISettingsService settingsService, IMvxFileStore storageService)
        {
            this.settingsService = settingsService;
            this.storageService = storageService;
        }

        public bool IsAvailable()
        {
            // A newly created file has an empty table, so this gives false until rows are
            // inserted.
            return connection.Table<ExpertiseLabelModel>().Any();
        }

        public void LoadConnection()
        {
            // The previous connection is disposed so a reload does not leave the old file open.
            if (connection != null)
            {
                connection.Dispose();
            }
            //Build Path File database
            int countryId = settingsService.GetCurrentLoguedUser().CountryId;
            // For country id 33 this resolves "RessourcesExpertises-33/expertiseLabels.sql" to a
            // native path in the file store.
            string pathFile = storageService.NativePath($"RessourcesExpertises-{countryId}/expertiseLabels.sql");

            // Opening with Create creates the file, so whether it existed is read before opening,
            // and a fresh file gets its table.
            bool fileExists = storageService.Exists(pathFile);
            // BusyTimeout makes calls wait up to five minutes for a locked database before
            // failing.
            connection = new SQLiteConnection(pathFile, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache, true)
            {
                BusyTimeout = new TimeSpan(0, 0, 5, 0)
            };

            if (!fileExists)
            {
                connection.CreateTable<ExpertiseLabelModel>();
            }
        }

        public string GetString(string code)
        {
            return GetString(code, settingsService.GetCurrentLoguedUser().Culture);
        }

        public string GetString(string code, string culture)
        {
            // Both sides are lowered before comparing, and the first matching row is used if there
            // are duplicates.
            var label = connection.Table<ExpertiseLabelModel>().Where(e => e.LabelCode.ToLower() == code.ToLower() && e.CultureCode.ToLower() == culture.ToLower())
                                                               .FirstOrDefault();
            // An untranslated code is returned unchanged, so callers always get a non-null string
            // when code is non-null.
            return label != null ? label.Traduction : code;
        }
    }
}
