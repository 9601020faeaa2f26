/*
 * Converts between the app-side Site and the API-side SiteModel, tests whether a site is
 * temporary, and builds storage paths for a site's files. Both path builders go through
 * GetFolderPath, so reports and photos share one per-site folder. Each builder call inserts a new
 * Guid, so every call returns a different path.
 */
using System;
using System.Collections.Generic;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Sites;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
    public static class SiteExtensions
    {
        /// <summary>
        /// Any non-whitespace character in TemporaryCode makes the site temporary; null, empty or
        /// blank codes do not.
        /// </summary>
        public static bool IsTemporarySite(this Site site)
        {
            return !string.IsNullOrWhiteSpace(site.TemporaryCode);
        }

        /// <summary>
        /// TemporaryBFOAccountName is filled from site.Name, not AccountName; the diagnostic and
        /// root items come from the caller, not the site.
        /// </summary>
        public static SiteModel ToApiModel(this Site site, DiagnosticModel diagnosticModel, List<SiteRootItemModel> siteRootItemModels)
        {
            return new SiteModel
            {
                Name = site.Name,
                CountryId = site.CountryId,
                AccountName = site.AccountName,
                AccountShortName = site.AccountShortName,
                City = site.City,
                Diagnostic = diagnosticModel,
                GPS = site.GPS,
                SEAccountId = site.SEAccountId,
                Street = site.Street,
                ZipCode = site.ZipCode,
                StateProvince = site.StateProvince,
                CountryFree = site.CountryFree,
                TemporaryCode = site.TemporaryCode,
                TemporaryBFOAccountName = site.Name,
                SiteRootItems = siteRootItemModels
            };
        }

        /// <summary>
        /// TemporaryCode and Diagnostic are not carried back, CountryFree comes from the parameter
        /// instead of the model, and SiteStatus is always set to Default.
        /// </summary>
        public static Site ToAppModel(this SiteModel siteModel, int customerId, int? syncSiteId, string countryFree)
        {
            return new Site
            {
                Name = siteModel.Name,
                AccountName = siteModel.AccountName,
                AccountShortName = siteModel.AccountShortName,
                City = siteModel.City,
                CustomerId = customerId,
                GPS = siteModel.GPS,
                SEAccountId = siteModel.SEAccountId,
                Street = siteModel.Street,
                SyncSiteId = syncSiteId,
                ZipCode = siteModel.ZipCode,
                StateProvince = siteModel.StateProvince,
                CountryFree = countryFree,
                SiteStatus = (int)SiteStatus.Default,
                CountryId = siteModel.CountryId
            };
        }

        public static string GetFolderPath(this Site site)
        {
            // For a site with Id 42 this gives "Site_42".
            return $"Site_{site.Id}";
        }

        public static string GetNewReportFilePath(this Site site)
        {
            // For Id 42 this gives "Site_42/Reports/Report-<guid>.pdf", with forward slashes on
            // every platform.
            return $"{site.GetFolderPath()}/Reports/Report-{Guid.NewGuid()}.pdf";
        }

        public static string GetNewImageFilePath(this Site site)
        {
            return $"{site.GetFolderPath()}/Photos/{Guid.NewGuid()}.jpg";
        }
    }
}
