/*
 * Declares one asynchronous call that takes no parameters and returns the current user as a
 * UserModel.
 */
using dorvefen.crossplatform.core.Api;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Customers
{
    public interface IUsersService : IService
    {
        /// <summary>
        /// Get Users
        /// </summary>
        Task<UserModel> GetUser();
    }
}
