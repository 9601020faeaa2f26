/*
 * Downloads an attachment by id into a local file and uploads a local file, both through the REST
 * service under the attachments API route.
 */
using dorvefen.crossplatform.core.Interfaces;
using dorvefen.crossplatform.core.Interfaces.Documents;
using dorvefen.crossplatform.core.Interfaces.Rest;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace dorvefen.services.Documents
{
	public class AttachmentsService: IAttachmentsService, IService
	{
		private const string ApiName = "api/Attachements";
		private readonly IHttpRestService restService;

		public AttachmentsService(IHttpRestService restService)
		{
			this.restService = restService;
		}

		public async Task<bool> Get(int idAttachement, string savedFilePath)
		{
			// The attachment id is appended to the route, and the file is written to
			// savedFilePath; the bool result comes from the REST service.
			return await restService.DownloadFile($"{ApiName}/{idAttachement}", savedFilePath, true);
		}

		public async Task<int?> PostFile(string savedFilePath)
		{
			// The upload response is read as a list of nullable ids. The first id is returned, or
			// null when the response is null or empty.
			var result = await restService.UploadFile<List<int?>>(ApiName, savedFilePath, true);
			return result?.FirstOrDefault();
		}
	}
}
