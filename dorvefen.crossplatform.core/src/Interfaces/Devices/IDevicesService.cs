/*
 * Declares Device storage queries over the generic SQL contract, mostly scoped by diagnostic id:
 * listing, counting, building a tree, finding devices with new photos, navigating children and
 * deleting.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.Devices;

namespace dorvefen.crossplatform.core.Interfaces.Devices
{
    public interface IDevicesService : IBaseSqlServiceInterface<Device>
    { 
        List<Device> GetByDiagnostic(int diagnosticId);
        Task<int> CountByDiagnosticId(int diagnosticId);
        Task<List<Device>> GetByDiagnosticAsync(int diagnosticId);
        List<Device> GetDevicesWithNewPhotoByDiagnostic(int diagnosticId);
        /// <summary>
        /// Takes a substation id and returns nothing, so its only visible effect is on stored
        /// devices.
        /// </summary>
        void SetWorstTXRChildren(int substationId);
        IList<Device> GetChildren(int parentDeviceId);
        int GetChildrenMaxRank(int parentDeviceId);
        List<Device> GetByDiagnostics(List<int> diagnosticIds);
        /// <summary>
        /// The tree comes back as a dictionary that maps int keys to TreeViewDevice nodes.
        /// </summary>
        Task<IDictionary<int, TreeViewDevice>> GetDevicesTree(int diagnosticId);
        IList<Device> GetByIds(IEnumerable<int> deviceIds);
        Task DeleteByDiagnostic(int diagnosticId);
    }
}
