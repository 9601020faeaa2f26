/*
 * Declares reading the site synchronization entries and updating the status of one entry by its
 * sync id.
 */
using dorvefen.crossplatform.core.Api;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface ISiteSynchroService : IService
    {
        Task<List<SynchroSiteModel>> GetSiteSynchro();
        Task SetSyncStatus(int syncSiteId, SyncSiteStatus newStatus);
    }
}
