/*
 * Declares a call that takes temporary site codes and returns a list of code strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Sites;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface ITemporarySitesService : IService
    {
        Task<List<string>> GetTemporarySitesNotLinkedToBFOAccount(List<string> tempSiteCodes);
    }
}
