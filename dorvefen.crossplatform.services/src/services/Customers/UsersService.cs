using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Interfaces.Customers;
using dorvefen.crossplatform.core.Interfaces.Rest;

namespace dorvefen.services.Customers
{
    /// <summary>
    /// Reads the signed-in user's information from the back office Users API.
    /// </summary>
    public class UsersService : IUsersService
    {
        /// <summary>
        /// The rest service
        /// </summary>
        private readonly IHttpRestService restService;
        /// <summary>
        /// API_NAME
        /// </summary>
        private const string ApiName = "api/Users";

        /// <summary>
        /// Initializes a new instance of the <see cref="UsersService" /> class.
        /// </summary>
        /// <param name="restService">The rest service.</param>
        public UsersService(IHttpRestService restService)
        {
            this.restService = restService;
        }

        /// <summary>
        /// Get connected user's informations
        /// </summary>
        /// <returns>User</returns>
        public Task<UserModel> GetUser()
        {
            // The second argument is passed as true; its meaning depends on the rest service.
            return restService.Get<UserModel>(ApiName, true);
        }
    }
}
