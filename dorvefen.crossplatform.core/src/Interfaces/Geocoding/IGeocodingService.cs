/*
 * Declares a single asynchronous call that returns placemarks and takes no location argument.
 */
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Geocoding;

namespace dorvefen.crossplatform.core.Interfaces.Geocoding
{
    public interface IGeocodingService : IService
    {
        Task<PlacemarksResult> GetPlacemarksAsync();
    }
}
