/*
 * Declares Site queries by customer, country or synchro ids, with count methods for the upload and
 * synchro lookups.
 */
using dorvefen.crossplatform.core.Sites;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface ISitesService : IBaseSqlServiceInterface<Site>
    {
        IList<Site> GetSitesToUpload(int customerId);
        int CountSitesToUpload(int customerId);
        IEnumerable<Site> GetSitesByCountry(int countryId);
        IList<Site> GetSitesList(int customerId);
        int CountSitesWithSynchros(IEnumerable<int> synchroIds);
    }
}
