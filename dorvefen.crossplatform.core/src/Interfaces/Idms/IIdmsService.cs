/*
 * Declares IDMS calls: user info lookup from a token, and exchange of a refresh token for a token
 * string.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Idms;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Idms
{
    public interface IIdmsService : IService
    {
        Task<UserInfoResponse> GetUserInfo(string xBFOToken);
        Task<string> RefreshIdmsToken(string refreshToken);
    }
}
