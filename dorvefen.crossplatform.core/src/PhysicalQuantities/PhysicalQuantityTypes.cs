/*
 * Lists kinds of physical quantity and serves as the nullable type in the conversion and suffix
 * calls. Values follow declaration order from zero, so inserting a member shifts every later
 * value.
 */
namespace dorvefen.crossplatform.core.PhysicalQuantities
{
    public enum PhysicalQuantityTypes
    {
        Temperature,
        Length,
        Volume,
        Pressure,
        Flow,
        Mass,
        Time,
        Voltage,
        Intensity,
        ElectricCharge,
        Frequency,
        Power,
        Energy,
        ElectricalResistance,
        AngularVelocity,
        ApparentPower,
        ReactivePower,
        Percent,
        Speed,
        Angle,
        Force,
        SoundLevel
    }
}
