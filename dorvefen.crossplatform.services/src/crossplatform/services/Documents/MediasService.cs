/*
 * Downloads a media file by name from the REST API into a local file through IHttpRestService.
 */
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Rest;
using dorvefen.crossplatform.core.extensions.Tracking;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.services.Documents
{
    public class MediasService : IMediasService, IService
    {
        private readonly IHttpRestService restService;

        /// <summary>
        /// The escaped file name is appended after this prefix, so it becomes the value of the
        /// fileName query parameter.
        /// </summary>
        private const string ApiPath = "api/Medias/?fileName=";

        public MediasService(IHttpRestService restService)
        {
            this.restService = restService;
        }

        /// <summary>
        /// Returns the bool from DownloadFile unchanged.
        /// </summary>
        public async Task<bool> Get(string fileName, string saveFileName)
        {
            // The file name is URL encoded into the query; the third argument's meaning is set by
            // IHttpRestService.
            return await this.restService.DownloadFile(ApiPath + Uri.EscapeDataString(fileName), saveFileName, true);
        }
    }
}
