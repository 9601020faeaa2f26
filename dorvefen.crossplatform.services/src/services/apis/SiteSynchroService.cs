/*
 * Reads and updates site synchronisation records through the REST endpoint api/SynchroSites,
 * passing each call to the injected REST service.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Sites;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.services.apis
{
    public class SiteSynchroService : ISiteSynchroService, IService
    {
        private readonly IHttpRestService restService;

        public SiteSynchroService(IHttpRestService restService)
        {
            this.restService = restService;
        }

        const string ApiName = "api/SynchroSites";

        public Task<List<SynchroSiteModel>> GetSiteSynchro()
        {
            return restService.Get<List<SynchroSiteModel>>(ApiName, true, true);
        }

        public async Task SetSyncStatus(int syncSiteId, SyncSiteStatus newStatus)
        {
            // The model carries only the id and the status as its int value, and is sent with PUT
            // to the record's own URL, for example id 42 goes to api/SynchroSites/42; the string
            // reply is discarded.
            SynchroSiteModel synchroSite = new SynchroSiteModel() { Id = syncSiteId, SyncSiteStatus = (int)newStatus };
            await restService.Put<SynchroSiteModel, string>("api/SynchroSites/" + syncSiteId, synchroSite, true, true);
        }
    }
}
