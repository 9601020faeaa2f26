/*
 * Gets the device's current location through Xamarin.Essentials and looks up placemarks for it.
 * Every outcome is reported as a status on a PlacemarksResult instead of an exception. It checks
 * for internet access first, then requests a medium-accuracy location with a 10-second timeout,
 * then reverse-geocodes that location. Each known Essentials exception is tracked and mapped to
 * its own status, and any other exception is mapped to Exception.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Geocoding;
using dorvefen.crossplatform.core.Interfaces.Geocoding;
using Xamarin.Essentials;

namespace dorvefen.crossplatform.sharedservices.Geocoding
{
    public class GeocodingService : IGeocodingService
    {
        public async Task<PlacemarksResult> GetPlacemarksAsync()
        {
            var result = new PlacemarksResult();
            try
            {
                // Without internet access it returns before any location request is made.
                if (Connectivity.NetworkAccess != NetworkAccess.Internet)
                {
                    result.Status = GeocodingStatus.NoInternet;
                    return result;
                }

                var request = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
                var location = await Geolocation.GetLocationAsync(request);

                if (location != null)
                {
                    var placemarks = await GetPlacemarksAsync(location);
                    // On success Status is not set here, so it keeps whatever default
                    // PlacemarksResult gives it.
                    result.Placemarks = placemarks;
                }
                else
                {
                    // A null location is reported as a status, not as an exception.
                    result.Status = GeocodingStatus.NoLocationRetrieved;
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                Error.Track(Error.Create(fnsEx));

                result.Status = GeocodingStatus.FeatureNotSupported;
            }
            catch (FeatureNotEnabledException fneEx)
            {
                Error.Track(Error.Create(fneEx));

                result.Status = GeocodingStatus.FeatureNotEnabled;
            }
            catch (PermissionException pEx)
            {
                Error.Track(Error.Create(pEx));

                result.Status = GeocodingStatus.PermissionException;
            }
            catch (Exception ex)
            {
                Error.Track(Error.Create(ex));

                result.Status = GeocodingStatus.Exception;
            }

            return result;
        }

        private async Task<System.Collections.Generic.IEnumerable<Placemark>> GetPlacemarksAsync(Location location)
        {
            var placemarks = await Xamarin.Essentials.Geocoding.GetPlacemarksAsync(location);
            // A null result from Essentials becomes an empty sequence, so callers can enumerate
            // Placemarks without checking for null.
            return placemarks ?? Enumerable.Empty<Placemark>();
        }
    }
}
