// Stand-in for Xamarin.Essentials' Geolocation, Geocoding, Location and Placemark, and the feature exceptions.
// The position is the setting DORVEFEN_LOCATION ("lat;lon", or "unsupported" or "disabled" for a device
// without GPS or with it off; a denied LocationWhenInUse permission refuses it); the address is DORVEFEN_PLACEMARK, either
// "street;postal code;city;area;country" or the path of a file holding such lines, one placemark a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Medium
    }

    public class FeatureNotSupportedException : Exception
    {
        public FeatureNotSupportedException(string message = null) : base(message) { }
    }

    public class FeatureNotEnabledException : Exception
    {
        public FeatureNotEnabledException(string message = null) : base(message) { }
    }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message = null) : base(message) { }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }
    }

    public class Placemark
    {
        public Location Location { get; set; }

        public string Thoroughfare { get; set; }

        public string PostalCode { get; set; }

        public string Locality { get; set; }

        public string AdminArea { get; set; }

        public string CountryName { get; set; }
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
        }
    }

    public static class Geolocation
    {
        /// <summary>The position set in DORVEFEN_LOCATION; null when there is none.</summary>
        public static async Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            var setting = Environment.GetEnvironmentVariable("DORVEFEN_LOCATION") ?? string.Empty;
            if (setting == "unsupported")
            {
                throw new FeatureNotSupportedException();
            }
            if (setting == "disabled")
            {
                throw new FeatureNotEnabledException();
            }
            if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
            {
                throw new PermissionException("LocationWhenInUse");
            }

            var parts = setting.Split(';');
            if (parts.Length == 2
                && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var latitude)
                && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var longitude))
            {
                return new Location(latitude, longitude);
            }

            return null;
        }
    }

    public static class Geocoding
    {
        /// <summary>The placemarks set in DORVEFEN_PLACEMARK, each at the given location.</summary>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(Location location)
        {
            var setting = Environment.GetEnvironmentVariable("DORVEFEN_PLACEMARK");
            if (string.IsNullOrEmpty(setting))
            {
                return Task.FromResult(Enumerable.Empty<Placemark>());
            }

            var lines = File.Exists(setting) ? File.ReadAllLines(setting) : new[] { setting };
            var placemarks = lines.Where(l => !string.IsNullOrWhiteSpace(l)).Select(l => l.Split(';')).Select(p => new Placemark
            {
                Location = location,
                Thoroughfare = p.ElementAtOrDefault(0),
                PostalCode = p.ElementAtOrDefault(1),
                Locality = p.ElementAtOrDefault(2),
                AdminArea = p.ElementAtOrDefault(3),
                CountryName = p.ElementAtOrDefault(4)
            }).ToList();
            return Task.FromResult<IEnumerable<Placemark>>(placemarks);
        }
    }
}
