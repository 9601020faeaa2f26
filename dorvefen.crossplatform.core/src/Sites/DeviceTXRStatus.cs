namespace dorvefen.crossplatform.core.Sites
{
    /// <summary>
    /// ComputeDeviceTXRStatus returns ints that match these values.
    /// </summary>
    public enum DeviceTXRStatus
    {
        /// <summary>
        /// Zero, which is also the default value.
        /// </summary>
        Default = 0,
        FullyFilled = 1,
        MediumFilled = 2,
        LowFilled = 3,
        Error = 4,
        /// <summary>
        /// Taken from the children (sites, sub-sites, substations); below every computed status.
        /// </summary>
        ToCompute = -1
    }
}
