/*
 * Declares photo upload, download and delete by id. Each call takes a withRetry flag that defaults
 * to true.
 */
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Images
{
    public interface IPhotosService : IService
    {
        Task<int?> PostFile(string savedFilePath, bool withRetry = true);
        Task<bool> Get(int idPhoto, string savedFilePath, bool withRetry = true);
        Task<bool> Delete(int idPhoto, bool withRetry = true);
    }
}
