/*
 * Posts temporary site codes to api/TemporarySites and hands back the list of strings the server
 * returns.
 */
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.Interfaces.Sites;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.services.apis
{
    public class TemporarySitesService : ITemporarySitesService, IService
    {
        private readonly IHttpRestService restService;

        public TemporarySitesService(IHttpRestService restService)
        {
            this.restService = restService;
        }

        const string ApiName = "api/TemporarySites";

        public Task<List<string>> GetTemporarySitesNotLinkedToBFOAccount(List<string> tempSiteCodes)
        {
            // The request body is the code list as given, and the reply list is passed back
            // unchanged.
            return restService.Post<List<string>, List<string>>(ApiName, tempSiteCodes, true, true);
        }
    }
}
