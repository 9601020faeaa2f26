namespace dorvefen.crossplatform.core.Geocoding
{
    /// <summary>
    /// Ok is 0, the default: a result that no failure has marked.
    /// </summary>
    public enum GeocodingStatus
    {
        Ok = 0,
        NoInternet,
        NoLocationRetrieved,
        FeatureNotSupported,
        FeatureNotEnabled,
        PermissionException,
        Exception
    }
}
