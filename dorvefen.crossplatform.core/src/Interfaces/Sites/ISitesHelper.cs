/*
 * Declares site-level workflows: saving a maintenance, uploading a site and getting a status, and
 * creating a temporary site by int id. It also covers deletion, download by sync id with progress,
 * and creating, copying and deleting devices.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Sites;
using System;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Application;

namespace dorvefen.crossplatform.core.Interfaces.Sites
{
    public interface ISitesHelper : IService
    {
        Task SaveMaintenance(DeviceMaintenance currentMaintenance);
        Task<UploadSiteStatus> UploadSite(Site site);
        int CreateTemporarySite();
        Task<bool> DeleteSite(Site site);
        Task<bool> DownloadSiteBySyncId(int syncSiteId, IProgress<SyncProgress> progress);
        Task<Device> CreateDevice(Device parentDevice, string deviceTypeCode, string name, int order, bool isComposite = false);
        /// <summary>
        /// The copy is attached to newDiagId, and parentId is optional.
        /// </summary>
        Task<Device> CopyDevice(Site site, Device deviceToCopy, int newDiagId, int? parentId = null);
        Task<bool> DeleteDevice(int id);
    }
}
