/*
 * Value that pairs Xamarin.Essentials placemarks with a GeocodingStatus; a default instance has
 * null Placemarks.
 */
using Xamarin.Essentials;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.Geocoding
{
    public struct PlacemarksResult
    {

        public IEnumerable<Placemark> Placemarks { get; set; }

        public GeocodingStatus Status { get; set; }

    }
}
