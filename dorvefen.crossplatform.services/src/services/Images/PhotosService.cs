/*
 * Maps photo operations onto the REST service under "api/Photos": downloading a photo by id into a
 * file, uploading a file to get the new photo's id, and deleting by id. Each method passes
 * withRetry through unchanged.
 */
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Rest;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dorvefen.services.Images
{
    public class PhotosService : IPhotosService
    {
        private readonly IHttpRestService restService;
        private const string ApiName = "api/Photos";

        public PhotosService(IHttpRestService restService)
        {
            this.restService = restService;
        }

        public async Task<bool> Get(int idPhoto, string savedFilePath, bool withRetry = true)
        {
            return await restService.DownloadFile($"{ApiName}/{idPhoto}", savedFilePath, withRetry);
        }

        public async Task<int?> PostFile(string savedFilePath, bool withRetry = true)
        {
            var result = await restService.UploadFile<List<int>>(ApiName, savedFilePath, withRetry);

            // The response is read as a list of ids and its first entry is returned. A failed call
            // gives null, and an empty list gives 0.
            return result?.FirstOrDefault();
        }

        public async Task<bool> Delete(int idPhoto, bool withRetry = true)
        {
            // Delete always sends the authorization header.
            return await restService.Delete($"{ApiName}/{idPhoto}", true, withRetry);
        }
    }
}
