/*
 * Declares a single call that fetches a media file by name into a local file and reports success.
 */
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Documents
{
    public interface IMediasService : IService
    {
        Task<bool> Get(string fileName, string saveFileName);
    }
}
