/*
 * Copies a device maintenance entry field by field to the API's MaintenanceModel and back.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DeviceMaintenanceExtension
  {
    public static MaintenanceModel ToApiModel(this DeviceMaintenance deviceMaintenance)
    {
      return new MaintenanceModel
      {
        MaintenanceCode = deviceMaintenance.MaintenanceCode,
        ConstatCode = deviceMaintenance.ConstatCode,
        Date = deviceMaintenance.Date,
        Frequence = deviceMaintenance.Frequence,
        Commentaire = deviceMaintenance.Commentaire,
        Auteur = deviceMaintenance.Auteur,
      };
    }

    /// <summary>
    /// The API model carries no device id, so the caller passes the id of the device the entry
    /// belongs to; every other field is copied unchanged.
    /// </summary>
    public static DeviceMaintenance ToAppModel(this MaintenanceModel maintenanceModel, int deviceId)
    {
      return new DeviceMaintenance
      {
        DeviceId = deviceId,
        MaintenanceCode = maintenanceModel.MaintenanceCode,
        ConstatCode = maintenanceModel.ConstatCode,
        Date = maintenanceModel.Date,
        Frequence = maintenanceModel.Frequence,
        Commentaire = maintenanceModel.Commentaire,
        Auteur = maintenanceModel.Auteur,
      };
    }
  }
}
