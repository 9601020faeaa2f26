/*
 * Maps device risks, including the personal risk field and linked maintenance code, to and from
 * the API's RisqueModel.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DeviceRiskExtensions
  {
    public static RisqueModel ToApiModel(this DeviceRisque deviceRisk)
    {
      return new RisqueModel
      {
        RisqueCode = deviceRisk.RisqueCode,
        PhotoId = deviceRisk.PhotoId,
        CustomKey = deviceRisk.CustomKey,
        CustomValue = deviceRisk.CustomValue,
        RisqueType = deviceRisk.RisqueType,
        PersonalRisk = deviceRisk.PersonalRisk,
        MaintenanceCode = deviceRisk.MaintenanceCode
      };
    }

    /// <summary>
    /// As with recommendations, Checked is always true on the way back and the device id is
    /// supplied by the caller.
    /// </summary>
    public static DeviceRisque ToAppModel(this RisqueModel riskModel, int deviceId)
    {
      return new DeviceRisque
      {
        DeviceId = deviceId,
        PhotoId = riskModel.PhotoId,
        RisqueCode = riskModel.RisqueCode,
        CustomKey = riskModel.CustomKey,
        CustomValue = riskModel.CustomValue,
        RisqueType = riskModel.RisqueType,
        Checked = true,
        PersonalRisk = riskModel.PersonalRisk,
        MaintenanceCode = riskModel.MaintenanceCode
      };
    }
  }
}
