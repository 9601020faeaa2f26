/*
 * Declares attachment transfer: download by id into a file path, reporting success, and upload of
 * a file that returns a nullable id.
 */
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Documents
{
    public interface IAttachmentsService : IService
    {
        Task<bool> Get(int idAttachement, string savedFilePath);
        Task<int?> PostFile(string savedFilePath);
    }

}
