/*
 * Converts devices between the local app model and the API model, and keeps each of a device's
 * three photo slots (main, technical, imminent danger) consistent. Each slot is a triple of local
 * file name, is-new flag and server photo id, which the set and delete methods write together.
 * When going to the API, the device's properties, findings, risks, recommendations and
 * maintenances are picked out of shared lists by device id; coming back, only the device's own
 * fields are restored. A slot whose photo id is known but whose local file name is blank counts as
 * still downloading.
 */
using System.Collections.Generic;
using System.Linq;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Synchronization.Photo;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DeviceExtensions
  {
    /// <summary>
    /// The five lists may hold rows for many devices; each is filtered to rows whose DeviceId
    /// equals this device's Id and materialized with ToList. Converting N devices therefore scans
    /// every list N times.
    /// </summary>
    public static DeviceModel ToApiModel(this Device device,
      IEnumerable<DevicePropertyValue> properties,
      IEnumerable<DeviceFinding> findings,
      IEnumerable<DeviceRisque> risks,
      IEnumerable<DeviceRecommandation> recommendations,
      IEnumerable<DeviceMaintenance> maintenances)
    {
      return new DeviceModel
      {
        Id = device.Id,
        Comment = device.Comment,
        DeviceParentId = device.DeviceParentId,
        DeviceTypeCode = device.DeviceTypeCode,
        ImminentDangerObservation = device.ImminentDangerObservation,
        ImminentDangerRisk = device.ImminentDangerRisk,
        ImminentDangerReco = device.ImminentDangerReco,
        ImminentDangerPhotoId = device.ImminentDangerPhotoId,
        IsImminentDanger = device.IsImminentDanger,
        Name = device.Name,
        Ordre = device.Ordre,
        ObsolescenceCode = device.ObsolescenceCode,
        PhotoId = device.PhotoId,
        TechnicalPhotoId = device.TechnicalPhotoId,
        Quantite = device.Quantite,
        VisualStateCode = device.VisualStateCode,

        SyncDeviceId = device.SyncDeviceId,
        SyncParentDeviceId = device.SyncParentDeviceId,

        DevicePropertyValues = properties.Where(r => r.DeviceId == device.Id).Select(r => new DevicePropertyValueModel
        {
          PropertyDefCode = r.PropertyDefCode,
          Value = r.Value
        }).ToList(),

        Constats = findings.Where(e => e.DeviceId == device.Id).Select(e => e.ToApiModel()).ToList(),

        Risques = risks.Where(e => e.DeviceId == device.Id).Select(e => e.ToApiModel()).ToList(),

        Recommandations = recommendations.Where(e => e.DeviceId == device.Id).Select(e => e.ToApiModel()).ToList(),

        Maintenances = maintenances.Where(e => e.DeviceId == device.Id).Select(e => e.ToApiModel()).ToList(),

        ProductRefCode = device.ProductRefCode,
        NextRecommendedMaintenanceCode = device.NextRecommendedMaintenanceCode,
        NextRecommendedMaintenanceValue = device.NextRecommendedMaintenanceValue,
      };
    }

    /// <summary>
    /// The Id is left unset and DeviceParentId is null, while the sync ids are copied as they are;
    /// DiagnosticId comes from the caller. Child collections are not converted here.
    /// </summary>
    public static Device ToAppModel(this DeviceModel deviceModel, int diagnosticId)
    {
      return new Device
      {
        DiagnosticId = diagnosticId,

        Comment = deviceModel.Comment,
        DeviceParentId = null,
        DeviceTypeCode = deviceModel.DeviceTypeCode,
        ImminentDangerObservation = deviceModel.ImminentDangerObservation,
        ImminentDangerRisk = deviceModel.ImminentDangerRisk,
        ImminentDangerReco = deviceModel.ImminentDangerReco,
        ImminentDangerPhotoId = deviceModel.ImminentDangerPhotoId,
        IsImminentDanger = deviceModel.IsImminentDanger,
        Name = deviceModel.Name,
        ObsolescenceCode = deviceModel.ObsolescenceCode,
        Ordre = deviceModel.Ordre,
        PhotoId = deviceModel.PhotoId,
        Quantite = deviceModel.Quantite,
        VisualStateCode = deviceModel.VisualStateCode,
        SyncDeviceId = deviceModel.SyncDeviceId,
        SyncParentDeviceId = deviceModel.SyncParentDeviceId,
        
        TechnicalPhotoId = deviceModel.TechnicalPhotoId,

        ProductRefCode = deviceModel.ProductRefCode,
        NextRecommendedMaintenanceValue = deviceModel.NextRecommendedMaintenanceValue,
        NextRecommendedMaintenanceCode = deviceModel.NextRecommendedMaintenanceCode,

        };
    }

    #region "Image Path"

    /// <summary>
    /// Writes all three parts of the main photo slot at once; the defaults mark the photo as new
    /// and without a server photo id.
    /// </summary>
    public static void SetImageFilePath(this Device device, string imageFilePath, int? photoId = null, bool isNewPhoto = true)
    {
      device.LocalImageName = imageFilePath;
      device.LocalImageIsNew = isNewPhoto;
      device.PhotoId = photoId;
    }

    public static void SetTechnicalImageFilePath(this Device device, string imageFilePath, int? photoId = null, bool isNewPhoto = true)
    {
      device.TechnicalImageName = imageFilePath;
      device.TechnicalImageIsNew = isNewPhoto;
      device.TechnicalPhotoId = photoId;
    }

    public static void SetImminentDangerImageFilePath(this Device device, string imageFilePath, int? photoId = null, bool isNewPhoto = true)
    {
      device.ImminentDangerImageName = imageFilePath;
      device.ImminentDangerImageIsNew = isNewPhoto;
      device.ImminentDangerPhotoId = photoId;
    }

    /// <summary>
    /// Clears the main photo slot entirely: no file, not new, no server id. The two other Delete
    /// methods do the same for their own slots.
    /// </summary>
    public static void DeleteImage(this Device device)
    {
      device.LocalImageName = null;
      device.LocalImageIsNew = false;
      device.PhotoId = null;
    }

    public static void DeleteTechnicalImage(this Device device)
    {
      device.TechnicalImageName = null;
      device.TechnicalImageIsNew = false;
      device.TechnicalPhotoId = null;
    }

    public static void DeleteImminentDangerImage(this Device device)
    {
      device.ImminentDangerImageName = null;
      device.ImminentDangerImageIsNew = false;
      device.ImminentDangerPhotoId = null;
    }

    /// <summary>
    /// A photo id of 0 is treated like null; e.g. 0 gives null, while 42 stays 42.
    /// </summary>
    public static void SetPhotoId(this Device device, int? photoId)
    {
      device.PhotoId = photoId == null || photoId == 0 ? null : photoId;
    }

    public static void SetTechnicalPhotoId(this Device device, int? photoId)
    {
      device.TechnicalPhotoId = photoId == null || photoId == 0 ? null : photoId;
    }

    public static void SetImminentDangerPhotoId(this Device device, int? photoId)
    {
      device.ImminentDangerPhotoId = photoId == null || photoId == 0 ? null : photoId;
    }

    /// <summary>
    /// True if any of the three slots is still waiting for its file.
    /// </summary>
    public static bool HasAnyPhotoBeingDownloaded(this Device device)
    {
      return device.HasAPhotoBeingDownloaded(SyncPhotoType.Device)
             || device.HasAPhotoBeingDownloaded(SyncPhotoType.Technical)
             || device.HasAPhotoBeingDownloaded(SyncPhotoType.Danger);
    }

    /// <summary>
    /// A slot counts as downloading when its server photo id is set but no local file name is
    /// recorded; e.g. PhotoId 42 with an empty LocalImageName gives true, and it turns false once
    /// SetImageFilePath stores a name.
    /// </summary>
    public static bool HasAPhotoBeingDownloaded(this Device device, SyncPhotoType photoType)
    {
      switch (photoType)
      {
        case SyncPhotoType.Device:
          return device.PhotoId != null && string.IsNullOrWhiteSpace(device.LocalImageName);

        case SyncPhotoType.Technical:
          return device.TechnicalPhotoId != null && string.IsNullOrWhiteSpace(device.TechnicalImageName);

        case SyncPhotoType.Danger:
          return device.ImminentDangerPhotoId != null && string.IsNullOrWhiteSpace(device.ImminentDangerImageName);
      }

      // Any other SyncPhotoType value gives false.
      return false;
    }

    #endregion
  }
}
