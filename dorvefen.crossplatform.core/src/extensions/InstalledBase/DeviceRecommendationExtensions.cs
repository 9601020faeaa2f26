/*
 * Maps device recommendations, including their linked maintenance code, to and from the API's
 * RecommandationModel.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DeviceRecommendationExtensions
  {
    public static RecommandationModel ToApiModel(this DeviceRecommandation deviceRecommendation)
    {
      return new RecommandationModel
      {
        RecommandationCode = deviceRecommendation.RecommandationCode,
        PhotoId = deviceRecommendation.PhotoId,
        CustomKey = deviceRecommendation.CustomKey,
        CustomValue = deviceRecommendation.CustomValue,
        RecommandationType = deviceRecommendation.RecommandationType,
        MaintenanceCode = deviceRecommendation.MaintenanceCode
      };
    }

    /// <summary>
    /// Checked is always set to true, because ToApiModel sends no Checked value that could be read
    /// back; the device id comes from the caller.
    /// </summary>
    public static DeviceRecommandation ToAppModel(this RecommandationModel recommandationModel, int deviceId)
    {
      return new DeviceRecommandation
      {
        DeviceId = deviceId,
        PhotoId = recommandationModel.PhotoId,
        RecommandationCode = recommandationModel.RecommandationCode,
        CustomKey = recommandationModel.CustomKey,
        CustomValue = recommandationModel.CustomValue,
        RecommandationType = recommandationModel.RecommandationType,
        Checked = true,
        MaintenanceCode = recommandationModel.MaintenanceCode
      };
    }
  }
}
