/*
 * Queries Site rows by customer, country and synchronisation id through the table query inherited
 * from BaseSqlService, whose helpers handle the writes.
 */
using System.Collections.Generic;
using System.Linq;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Sites;
using MvvmCross.Plugin.File;

namespace dorvefen.services.Sites
{
    /// <summary>
    /// Service to handle Sites in SQLite database
    /// </summary>
    public class SitesService : BaseSqlService<Site>, ISitesService, IBaseSqlServiceInterface<Site>, IService
    {
        public SitesService(IMvxFileStore fileStore) : base(fileStore)
        {
        }

        public IList<Site> GetSitesToUpload(int customerId)
        {
            // Only sites of this customer waiting for synchronisation that are not locked are returned.
            return Table.Where(e => e.CustomerId == customerId && e.SiteStatus == (int)SiteStatus.WaitForSynchro && !e.IsLocked).ToList();
        }

        public int CountSitesToUpload(int customerId)
        {
            // Loads the matching sites into a list only to count them.
            return GetSitesToUpload(customerId).Count;
        }

        public IEnumerable<Site> GetSitesByCountry(int countryId)
        {
            // Returns a query that has not run yet; each enumeration runs it against the database
            // again.
            return Table.Where(e => e.CountryId == countryId);
        }

        public IList<Site> GetSitesList(int customerId)
        {
            return Table.Where(e => e.CustomerId == customerId).ToList();
        }

        public int CountSitesWithSynchros(IEnumerable<int> synchroIds)
        {
            // The whole table is loaded and then filtered in memory; sites whose SyncSiteId is
            // null are never counted, and a site counts once even if synchroIds holds its id
            // twice.
            return Table.ToList().Count(e => e.SyncSiteId.HasValue && synchroIds.Contains(e.SyncSiteId.Value));
        }
    }
}
