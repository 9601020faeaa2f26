/*
 * Single-method contract for running a scan and getting back a ScanResult.
 */
using System.Threading.Tasks;

namespace MvvmCross.Plugin.QrCode
{
    public interface IMvxQrCode
    {
        Task<ScanResult> Scan(string topText, string bottomText, string cameraUnsupportedMessage);
    }
}
