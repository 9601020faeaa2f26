/*
 * Contract for a device detail tab: a title and icon, a detail parameter to set, an asynchronous
 * save and a clean-up call.
 */
using dorvefen.crossplatform.viewmodels.Devices.Parameters;
using MvvmCross.ViewModels;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.viewmodels.Devices
{
    public interface IDeviceViewModel : IMvxViewModel
    {
        string TabTitle { get; }
        string IconName { get; }
        void SetParameter(DeviceDetailParameter parameter);
        Task Save(bool canInheritProperties);
        void Clean();
    }
}
