/*
 * Maps a site diagnostic to and from the API's DiagnosticModel and manages its site photo slot of
 * file name, is-new flag and SitePhotoId.
 */
using dorvefen.crossplatform.core.Api;
using dorvefen.crossplatform.core.Sites;
using System.Collections.Generic;

namespace dorvefen.crossplatform.core.extensions.InstalledBase
{
  public static class DiagnosticExtensions
  {
    /// <summary>
    /// The report attachment id, the audit type and the already converted device models are passed
    /// in rather than read from the diagnostic; the audit type is sent as ProfilType.
    /// </summary>
    public static DiagnosticModel ToApiModel(this Diagnostic diagnostic, int? pdfReportAttachementId, int diagnosticAuditType, List<DeviceModel> devicesModel)
    {
      return new DiagnosticModel
      {
        AttachementId = pdfReportAttachementId,
        ContactEmail = diagnostic.ContactEmail,
        ContactName = diagnostic.ContactName,
        ContactPhone = diagnostic.ContactPhone,
        Devices = devicesModel,
        SitePhotoId = diagnostic.SitePhotoId,
        ProfilType = diagnosticAuditType,
        WorkorderContactName = diagnostic.WorkorderContactName,
        DiagnosticState = diagnostic.DiagnosticState
      };
    }

    /// <summary>
    /// Coming back, the devices and the attachment id are not mapped; the audit type and site id
    /// come from the caller.
    /// </summary>
    public static Diagnostic ToAppModel(this DiagnosticModel diagnosticModel, int diagnosticAuditType,
      int siteId)
    {
      return new Diagnostic
      {
        AuditType = diagnosticAuditType,
        SiteId = siteId,
        ContactEmail = diagnosticModel.ContactEmail,
        ContactName = diagnosticModel.ContactName,
        ContactPhone = diagnosticModel.ContactPhone,
        WorkorderContactName = diagnosticModel.WorkorderContactName,
        SitePhotoId = diagnosticModel.SitePhotoId,
        DiagnosticState = diagnosticModel.DiagnosticState
      };


    }

    #region "ImagePath"

    public static void DeleteImage(this Diagnostic diagnostic)
    {
      diagnostic.LocalImageName = null;
      diagnostic.LocalImageIsNew = false;
      diagnostic.SitePhotoId = null;
    }

    /// <summary>
    /// Defaults mark the site photo as new and without a server id.
    /// </summary>
    public static void SetImageFilePath(this Diagnostic diagnostic, string imageFilePath, int? photoId = null, bool isNewPhoto = true)
    {
      diagnostic.LocalImageName = imageFilePath;
      diagnostic.LocalImageIsNew = isNewPhoto;
      diagnostic.SitePhotoId = photoId;
    }

    public static void SetPhotoId(this Diagnostic diagnostic, int? photoId)
    {
      // A site photo id of 0 is stored as null.
      diagnostic.SitePhotoId = photoId == null || photoId == 0 ? null : photoId;
    }

    #endregion
  }
}
