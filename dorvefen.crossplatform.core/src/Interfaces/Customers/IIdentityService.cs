/*
 * Declares the login contract: online login by user name, offline login by user name and PIN, API
 * and web reachability checks, and binding an IDMS token to a customer.
 */
using dorvefen.crossplatform.core.Api;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Customers
{
    public interface IIdentityService : IService
    {
        Task<bool> RetryAutoLogin();
        Task<ProfileModel> Login(string userName);
        bool? OfflinePinLogin(string userName, string pinCode);
        bool? CheckApi();
        Task<bool> CheckWebAccess();
        Task<string> BindIDMSIdToCustomer(string idmsToken);
    }
}
