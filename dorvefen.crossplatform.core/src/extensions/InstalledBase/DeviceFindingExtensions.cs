/*
 * Maps device findings to and from the API's ConstatModel and manages a finding's single photo
 * slot of file name, is-new flag and photo id.
 */
using System;
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DeviceFindingExtensions
  {
    /// <summary>
    /// A finding is custom when its CustomKey holds non-blank text; null, empty or whitespace keys
    /// mean it is not custom.
    /// </summary>
    public static bool IsCustom(this BaseDeviceFinding baseFinding)
    {
      return !String.IsNullOrWhiteSpace(baseFinding.CustomKey);
    }

    public static ConstatModel ToApiModel(this DeviceFinding deviceConstat)
    {
      return new ConstatModel
      {
        Checked = deviceConstat.Checked,
        ConstatCode = deviceConstat.ConstatCode,
        PhotoId = deviceConstat.PhotoId,
        CustomKey = deviceConstat.CustomKey,
        CustomValue = deviceConstat.CustomValue,
        ConstatType = deviceConstat.ConstatType,
        Comment = deviceConstat.Comment
      };
    }

    /// <summary>
    /// The API model carries no device id, so the caller supplies the id of the owning device.
    /// </summary>
    public static DeviceFinding ToAppModel(this ConstatModel constatModel, int deviceId)
    {
      return new DeviceFinding
      {
        DeviceId = deviceId,
        Checked = constatModel.Checked,
        PhotoId = constatModel.PhotoId,
        ConstatCode = constatModel.ConstatCode,
        CustomKey = constatModel.CustomKey,
        CustomValue = constatModel.CustomValue,
        ConstatType = constatModel.ConstatType,
        Comment = constatModel.Comment
      };
    }

    public static void DeleteImage(this DeviceFinding deviceConstat)
    {
      deviceConstat.LocalImageName = null;
      deviceConstat.LocalImageIsNew = false;
      deviceConstat.PhotoId = null;
    }

    /// <summary>
    /// Unlike the Device version, all three arguments are required here.
    /// </summary>
    public static void SetImageFilePath(this DeviceFinding deviceConstat, string imageFilePath, int? photoId, bool isNewImage)
    {
      deviceConstat.LocalImageName = imageFilePath;
      deviceConstat.PhotoId = photoId;
      deviceConstat.LocalImageIsNew = isNewImage;
    }

    public static void SetPhotoId(this DeviceFinding deviceConstat, int? photoId)
    {
      // A photo id of 0 is stored as null.
      deviceConstat.PhotoId = photoId == null || photoId == 0 ? null : photoId;
    }
  }
}
