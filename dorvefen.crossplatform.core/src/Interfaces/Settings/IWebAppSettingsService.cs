/*
 * Declares a single download call for web app settings that reports success as a bool.
 */
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Api;

namespace dorvefen.crossplatform.core.Interfaces.Settings
{
    public interface IWebAppSettingsService : IService
    {
        Task<bool> Download();
    }
}
